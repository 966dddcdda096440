// Stand-in for Google Play Services (Android.Gms.*): sign-in asks the screen for an account e-mail and gets a server
// auth code from the Google replacement at XFORMS_GOOGLE; API client; Drive scopes; ads that never load (no ad network).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common.Apis;
using Android.Host;
using Android.OS;

namespace Android.Gms.Common.Apis
{
    public class Api : Java.Lang.Object
    {
        public Api(string name) { Name = name; }
        public string Name { get; }
    }

    public class Scope : Java.Lang.Object
    {
        public Scope(string scopeUri) { ScopeUri = scopeUri; }
        public string ScopeUri { get; }
        public override string ToString() => ScopeUri;
    }

    public class GoogleApiClient : Java.Lang.Object
    {
        public interface IConnectionCallbacks
        {
            void OnConnected(Bundle connectionHint);
            void OnConnectionSuspended(int cause);
        }

        public interface IOnConnectionFailedListener
        {
            void OnConnectionFailed(Android.Gms.Common.ConnectionResult result);
        }

        internal Context Context;
        internal readonly List<Scope> Scopes = new List<Scope>();
        internal GoogleSignInOptions SignInOptions;
        readonly List<IConnectionCallbacks> callbacks = new List<IConnectionCallbacks>();
        public bool IsConnected { get; private set; }

        // Play Services are present on the stand-in, so connecting succeeds.
        public void Connect()
        {
            if (IsConnected) return;
            IsConnected = true;
            foreach (var c in callbacks.ToList()) Host.Host.Loop?.Post(() => c.OnConnected(null));
        }

        public void Disconnect() => IsConnected = false;

        public class Builder
        {
            readonly GoogleApiClient client = new GoogleApiClient();
            public Builder(Context context) { client.Context = context; }
            public Builder AddApi(Api api) => this;
            public Builder AddApi(Api api, Java.Lang.Object options) { if (options is GoogleSignInOptions o) client.SignInOptions = o; return this; }
            public Builder AddScope(Scope scope) { client.Scopes.Add(scope); return this; }
            public Builder AddConnectionCallbacks(IConnectionCallbacks listener) { client.callbacks.Add(listener); return this; }
            /// <summary>
            /// The listener is dropped, so a connection failure is never reported, while Play
            /// Services calls it with a ConnectionResult when a connect fails.
            /// </summary>
            public Builder AddOnConnectionFailedListener(IOnConnectionFailedListener listener) => this;
            public GoogleApiClient Build() => client;
        }
    }
}

namespace Android.Gms.Common
{
    public class ConnectionResult : Java.Lang.Object
    {
        public const int Success = 0, SignInRequired = 4, NetworkError = 7;
        public ConnectionResult(int errorCode) { ErrorCode = errorCode; }
        public int ErrorCode { get; }
        /// <summary>
        /// This is always false here, unlike Play Services, where errors such as SignInRequired can
        /// carry a resolution.
        /// </summary>
        public bool HasResolution => false;
        public bool IsSuccess => ErrorCode == Success;
        /// <summary>
        /// Always throws in this stub, while Play Services starts the activity that resolves the
        /// error and reports back through the request code.
        /// </summary>
        public void StartResolutionForResult(Activity activity, int requestCode) => throw new IntentSender.SendIntentException("no resolution for error " + ErrorCode);
    }

    public static class GooglePlayServicesUtil
    {
        public static Dialog GetErrorDialog(int errorCode, Activity activity, int requestCode) =>
            new AlertDialog.Builder(activity).SetTitle("Google Play services").SetMessage("Google Play services error " + errorCode).SetPositiveButton("OK", null).Create();
    }
}

namespace Android.Gms.Drive
{
    public static class DriveClass
    {
        public static readonly Scope ScopeFile = new Scope("https://www.googleapis.com/auth/drive.file");
        public static readonly Scope ScopeAppfolder = new Scope("https://www.googleapis.com/auth/drive.appdata");
    }
}

namespace Android.Gms.Auth.Api.SignIn
{
    public class GoogleSignInOptions : Java.Lang.Object
    {
        internal readonly List<Scope> Scopes = new List<Scope>();
        internal string ServerClientId;
        internal bool Email;
        public static GoogleSignInOptions DefaultSignIn { get; } = new GoogleSignInOptions();

        public class Builder
        {
            readonly GoogleSignInOptions o = new GoogleSignInOptions();
            public Builder(GoogleSignInOptions options) { o.Scopes.AddRange(options.Scopes); o.ServerClientId = options.ServerClientId; o.Email = options.Email; }
            public Builder RequestScopes(Scope scope, params Scope[] scopes) { o.Scopes.Add(scope); o.Scopes.AddRange(scopes); return this; }
            public Builder RequestServerAuthCode(string serverClientId) => RequestServerAuthCode(serverClientId, false);
            /// <summary>
            /// forceCodeForRefreshToken is ignored here, while Play Services uses it to ask for a
            /// code that yields a new refresh token.
            /// </summary>
            public Builder RequestServerAuthCode(string serverClientId, bool forceCodeForRefreshToken) { o.ServerClientId = serverClientId; return this; }
            public Builder RequestEmail() { o.Email = true; return this; }
            public GoogleSignInOptions Build() => o;
        }
    }

    public class GoogleSignInAccount : Java.Lang.Object, IParcelable
    {
        internal GoogleSignInAccount(string email, string code) { Email = email; ServerAuthCode = code; }
        public string Email { get; }
        /// <summary>
        /// Taken from the part of the e-mail before '@', not from the account's profile name as
        /// Play Services gives it.
        /// </summary>
        public string DisplayName => Email?.Split('@')[0];
        public string ServerAuthCode { get; }
    }

    public class GoogleSignInResult : Java.Lang.Object
    {
        internal GoogleSignInResult(GoogleSignInAccount account) { SignInAccount = account; }
        public bool IsSuccess => SignInAccount != null;
        public GoogleSignInAccount SignInAccount { get; }
    }
}

namespace Android.Gms.Auth.Api
{
    public interface IGoogleSignInApi
    {
        Intent GetSignInIntent(GoogleApiClient client);
        GoogleSignInResult GetSignInResultFromIntent(Intent data);
        Task SignOut(GoogleApiClient client);
    }

    public static class Auth
    {
        public static readonly Common.Apis.Api GOOGLE_SIGN_IN_API = new Common.Apis.Api("Auth.GOOGLE_SIGN_IN_API");
        public static readonly IGoogleSignInApi GoogleSignInApi = new SignInApi();

        class SignInApi : IGoogleSignInApi
        {
            public Intent GetSignInIntent(GoogleApiClient client)
            {
                var o = client.SignInOptions ?? GoogleSignInOptions.DefaultSignIn;
                return new Intent(client.Context, typeof(SignInActivity)).PutExtra("client_id", o.ServerClientId ?? "")
                    .PutExtra("scope", string.Join(" ", o.Scopes.Concat(client.Scopes).Select(s => s.ScopeUri).Concat(o.Email ? new[] { "email" } : new string[0]).Distinct()));
            }
            public GoogleSignInResult GetSignInResultFromIntent(Intent data) => new GoogleSignInResult(data?.GetParcelableExtra(SignInActivity.AccountExtra) as GoogleSignInAccount);
            /// <summary>
            /// Does nothing in this stub, while Play Services clears the account the app is signed
            /// in with.
            /// </summary>
            public Task SignOut(GoogleApiClient client) => Task.CompletedTask;
        }
    }

    // The sign-in screen: an e-mail from the screen; the replacement's authorize endpoint answers with a redirect holding the code.
    class SignInActivity : Activity
    {
        internal const string AccountExtra = "googleSignInAccount";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Screen.Ask("Google sign-in: account e-mail (empty cancels)", email =>
            {
                if (string.IsNullOrWhiteSpace(email)) { SetResult(Result.Canceled); Finish(); }
                else SignIn(email.Trim());
            });
        }

        async void SignIn(string email)
        {
            var data = new Intent();
            try { data.PutExtra(AccountExtra, new GoogleSignInAccount(email, await Task.Run(() => Code(email)))); }
            catch (Exception e) { Screen.Print("Google sign-in failed: " + e.Message); }
            SetResult(Result.Ok, data);
            Finish();
        }

        string Code(string email)
        {
            var b = System.Environment.GetEnvironmentVariable("XFORMS_GOOGLE");
            if (string.IsNullOrEmpty(b)) throw new InvalidOperationException("XFORMS_GOOGLE is not set");
            var url = b.TrimEnd('/') + "/accounts.google.com/o/oauth2/auth?response_type=code&client_id=" + Uri.EscapeDataString(Intent.GetStringExtra("client_id"))
                + "&redirect_uri=" + Uri.EscapeDataString("http://127.0.0.1/signin") + "&scope=" + Uri.EscapeDataString(Intent.GetStringExtra("scope"))
                + "&state=x&login_hint=" + Uri.EscapeDataString(email);
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) })
            using (var r = http.GetAsync(url).GetAwaiter().GetResult())
            {
                var q = System.Web.HttpUtility.ParseQueryString(r.Headers.Location?.Query ?? "");
                return q["code"] ?? throw new InvalidOperationException("no code: " + (q["error"] ?? (int)r.StatusCode + " " + r.ReasonPhrase));
            }
        }
    }
}

namespace Android.Gms.Ads
{
    public class AdRequest : Java.Lang.Object
    {
        public const int ErrorCodeInternalError = 0, ErrorCodeNetworkError = 2, ErrorCodeNoFill = 3;
        public class Builder
        {
            public Builder AddTestDevice(string deviceId) => this;
            public AdRequest Build() => new AdRequest();
        }
    }

    public class AdListener : Java.Lang.Object
    {
        public virtual void OnAdLoaded() { }
        public virtual void OnAdFailedToLoad(int errorCode) { }
        public virtual void OnAdOpened() { }
        public virtual void OnAdClosed() { }
    }

    // No ad network here: a load fails with a network error and nothing is ever shown.
    public class InterstitialAd : Java.Lang.Object
    {
        public InterstitialAd(Context context) { }
        public string AdUnitId { get; set; }
        public AdListener AdListener { get; set; }
        public bool IsLoaded => false;
        public void LoadAd(AdRequest request) { var l = AdListener; Host.Host.Loop?.Post(() => l?.OnAdFailedToLoad(AdRequest.ErrorCodeNetworkError)); }
        public void Show() => Screen.Log.Add("Interstitial ad " + AdUnitId + ": not loaded");
    }
}
