/*
 * Connects a Google account to one gallery and creates that gallery's cloud folder, running the
 * same in-web-view OAuth authorization-code flow as CloudSettingAccountPage. The first navigation
 * (the logout page) starts the authorization request. The loopback redirect, once its state
 * matches, yields tokens and the user's email. The gallery matching both the name and the id given
 * to the constructor then receives the account, gets a folder created through CloudService, and
 * has its records updated via DataService and LocalService. A MessagingCenter notice goes out, and
 * FolderSettingPage replaces this page. Only a successful folder creation moves on by itself;
 * otherwise Cancel pops the page.
 */
using IdentityModel.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using XForms.Classes;
using XForms.DAL;
using XForms.ViewModels;

namespace XForms
{
    public partial class NewCloudSettingAccountPage : ContentPage
    {
        private const string client_id = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        private const string client_secret = "YOUR_CLIENT_SECRET";
        private const string redirect_uri = "http://127.0.0.1:9004";
        readonly string grant_type = "authorization_code";
        AuthorizeResponse _authResponse;
        /// <summary>
        /// The state value issued by StartFlow. It stays null until then, so HasExpectedState
        /// rejects earlier redirects.
        /// </summary>
        string _currentCSRFToken;
        Token _Token;
        int count;
        /// <summary>
        /// Initial stays true until the first Navigated event, which is the only one (count == 1)
        /// that starts the flow.
        /// </summary>
        bool Initial = true;  

        string _GalleryName;
        string _GalleryId;
        /// <summary>
        /// Created once in the constructor and used to persist the gallery's info and cloud account
        /// after the folder exists.
        /// </summary>
        DataService dataservice;

        public NewCloudSettingAccountPage(string GalleryName , string GalleryId)
        {
            InitializeComponent();
            _GalleryName = GalleryName;
            _GalleryId = GalleryId;
            Title.Text =  GalleryName +" - "+ Title.Text;
            // The logout page clears any signed-in Google session, and its Navigated event
            // triggers StartFlow.
            wvLogin.Source = Cloud.Classes.GoogleHosts.Url("https://accounts.google.com/Logout");
            wvLogin.Navigated += WvLogin_Navigated;
            dataservice = new DataService();
        }
        async Task<Token> GetAccessToken(string code)
        {
            var requestPost = new StringContent("code=" + code + "&client_id="
                + client_id + "&client_secret=" + client_secret + "&redirect_uri="
                + redirect_uri + "&grant_type=authorization_code");

            requestPost.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
            var client = new HttpClient();
            var response_string = await (await client.PostAsync(Cloud.Classes.GoogleHosts.Url("https://accounts.google.com/o/oauth2/token"), requestPost)).Content.ReadAsStringAsync();
           return await ExtractAccessToken(response_string);

        }
        async Task<Token> ExtractAccessToken(string input)
        {
            // UTF-16 bytes from Encoding.Unicode are detected by the JSON reader. The method
            // awaits nothing, so its task completes synchronously.
            var ms = new MemoryStream(Encoding.Unicode.GetBytes(input));
            var serializer = new DataContractJsonSerializer(typeof(Token));
            return (Token)serializer.ReadObject(ms);
        }
        async void  WvLogin_Navigated(object sender, WebNavigatedEventArgs e)
        {
            count = count + 1;
            // if login window closed
            if (!Initial && e.Url.Contains("127.0.0.1:9004") && !(e.Url.Contains("www.googleapis.com/auth/drive")))
            {
                
                // Hidden as soon as the loopback redirect arrives, before the outcome is known.
                wvLogin.IsVisible = false;
                // On denial or a mismatched state nothing else happens here; the web view stays
                // hidden and the page remains until Cancel.
                if (!(e.Url.Contains("access_denied")) && HasExpectedState(e.Url))
                {
                    Uri address = new Uri(e.Url);
                    var resultset = Helper.ParseQueryString(address.Query);
                    // The authorization code from the redirect query is exchanged using the same
                    // redirect_uri that StartFlow sent.
                    var code = resultset["code"];
                    var requestPost = new StringContent("code=" + code + "&client_id="
                        + client_id + "&client_secret=" + client_secret + "&redirect_uri="
                        + redirect_uri + "&grant_type=authorization_code");

                    requestPost.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                    // The same client sends the token POST and then the userinfo GET.
                    var client = new HttpClient();
                    var response_string = await (await client.PostAsync(Cloud.Classes.GoogleHosts.Url("https://accounts.google.com/o/oauth2/token"), requestPost)).Content.ReadAsStringAsync();
                    _Token = await ExtractAccessToken(response_string);

                    // The access token goes in the query string, and the returned email becomes
                    // both the account name and the account email.
                    string info_url = Cloud.Classes.GoogleHosts.Url("https://www.googleapis.com/oauth2/v1/userinfo?access_token=" + _Token.AccessToken);
                    var userJson = await client.GetStringAsync(info_url);
                    var user = ExtractUser(userJson);
                    CloudAccountVo cloudaccountvo = new CloudAccountVo {
                        accountType = CloudAccountType.Google,
                        accountName = user.Email,
                        accountEmail = user.Email,
                        r_token = _Token.RefreshToken,
                        a_token = _Token.AccessToken
                    };


                    var resource = App.ResourceVo;
                    LocalService.GetResourceVo();
                    // The gallery must match both the name and the id passed to the constructor.
                    // If none does, the account built above is not stored anywhere.
                    var gallery = resource.Galleries.FirstOrDefault(x=> x.Name == _GalleryName && x.GalleryId == _GalleryId);
                    if(gallery!=null)
                    {
                        // Assigned before folder creation, so the in-memory gallery holds the
                        // account even when CreateGallery returns null.
                        gallery.Cloud = cloudaccountvo;
                        
                        CloudService cloud = new CloudService(cloudaccountvo);
                        // The gallery name is passed as both arguments. A null result leaves
                        // FolderId unset and keeps this page open.
                        var result = cloud.CreateGallery(gallery.Name , gallery.Name);
                        if(result!=null)
                        {
                            // The folder's Id is stored first, so the list message and both
                            // DataService updates all carry it.
                            gallery.FolderId = result.Id;
                            MessagingCenter.Send(this, "UpdateGalleryList", gallery);
                            dataservice.UpdateGalleryInfo(gallery, true);
                            dataservice.UpdateGalleryCloudAccount(gallery, cloudaccountvo);
                            LocalService.SetResource();
                            // Pop then push, so FolderSettingPage takes this page's place on the
                            // navigation stack for the same gallery.
                            await App.NavPage.PopAsync(true);
                            FolderSettingPage page = new FolderSettingPage(_GalleryId, _GalleryName);
                            await App.NavPage.PushAsync(page, true);
                        }

                      
                       

                        // Calls SetResource whether or not the folder was created, after
                        // gallery.Cloud has already been changed.
                        LocalService.SetResource();
                    }
                }

            }
            
            else if (count == 1) // View to the user
            {
                
                // Initial goes false only here, so redirect handling is possible only after the
                // authorization URL has loaded.
                Initial = false;
                // Requests an authorization code with the Drive and email scopes.
                StartFlow("code", "https://www.googleapis.com/auth/drive email");
            }
        }
        User ExtractUser(string input)
        {
            var ms = new MemoryStream(Encoding.Unicode.GetBytes(input));
            var serializer = new DataContractJsonSerializer(typeof(User));
            return (User)serializer.ReadObject(ms);
        }
        bool HasExpectedState(string url)
        {
            var resultset = Helper.ParseQueryString(new Uri(url).Query);
            // The null check comes first, so a redirect seen before StartFlow returns false
            // instead of throwing.
            return _currentCSRFToken != null && _currentCSRFToken.Equals(resultset["state"]);
        }
        async void ClearCache()
        {
            var urlSignout = Cloud.Classes.GoogleHosts.Url("https://accounts.google.com/Logout?continue=https://accounts.google.com/ServiceLogin?sacu=1&il=true&zx=icxpgruz0yao");
            HttpClient clientPostlogout = new HttpClient();
            await clientPostlogout.PostAsync(urlSignout, new StringContent(""));
        }
        public void StartFlow(string responseType, string scope)
        {
            var authorizeRequest = new IdentityModel.Client.RequestUrl(Cloud.Classes.GoogleHosts.Url("https://accounts.google.com/o/oauth2/auth"));

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("client_id" ,client_id);
            dic.Add("response_type" , responseType);
            dic.Add("scope" , scope);
            dic.Add("redirect_uri" , redirect_uri);
            // Format "N" gives 32 hex digits without hyphens. Each call replaces the value, so
            // only the latest request's redirect matches.
            _currentCSRFToken = Guid.NewGuid().ToString("N");
            dic.Add("state" , _currentCSRFToken);

            var url = authorizeRequest.Create(dic);
            wvLogin.Source = url;
            wvLogin.IsVisible = true;  
        }
        /// <summary>
        /// Pops without awaiting. This is the way out when consent is denied, the state mismatches,
        /// no gallery matches or the folder isn't created.
        /// </summary>
        private void OnCancelClicked(object sender, EventArgs e)
        {
            App.NavPage.PopAsync();
        }

    }
}
