/*
 * Lists the galleries from App.ResourceVo as GalleryModel items in an observable collection bound
 * to the page, then fills in each gallery's cloud storage usage in the background. MessagingCenter
 * subscriptions keep the list in step with other pages: settings pages send UpdateGalleryList to
 * refresh a matching entry, and GalleryModel senders send RemoveGallery to drop one. The
 * constructor calls LoadData, which builds the items synchronously and starts LoadCloudInfo with
 * Task.Run. LoadCloudInfo queries each distinct cloud account off the UI thread and writes the
 * results to the models on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using Android.Text.Format;
using Cloud.Classes;
using Xamarin.Forms;
using XForms.Classes;
using Xamarin.Forms.Xaml;
using static XForms.Classes.Resources;
using XForms.Model;
using Uri = Android.Net.Uri;

namespace XForms
{
    public partial class GalleryList : ContentPage, System.ComponentModel.INotifyPropertyChanged
    {
        #region Properties
        public System.Collections.ObjectModel.ObservableCollection<GalleryModel> GalleryModels { get; set; }
        public NavigationPage navigationPage { get; set; }
        private bool _IsLoading;
        public bool IsLoading
        {
            get { return _IsLoading; }
            set
            {
                _IsLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }
        #endregion

        #region Variables
        private ICloudInterface CL = DependencyService.Get<ICloudInterface>();
        /// <summary>
        /// Guards removals from GalleryModels in the RemoveGallery handler.
        /// </summary>
        private readonly object syncLock = new object();
        #endregion

        public GalleryList()
        {
            // Created before LoadData fills it and before any message handler can reach it.
            GalleryModels = new System.Collections.ObjectModel.ObservableCollection<GalleryModel>();

        InitializeComponent();

            BindingContext = this;
            LoadData();
            // The match already requires equal Name and Id, so only FolderId actually changes;
            // messages for galleries not in the list are ignored.
            MessagingCenter.Subscribe<NewCloudSettingAccountPage, GalleryVo>(this, "UpdateGalleryList", (sender, arg) =>
            {
                var model = GalleryModels.FirstOrDefault(x => x.Name == arg.Name && x.Id == arg.GalleryId);
                if (model != null)
                {
                    model.Id = arg.GalleryId;
                    model.Name = arg.Name;
                    model.FolderId = arg.FolderId;
                }
            });
            // MessagingCenter keys subscriptions by sender type, so messages from this second
            // settings page need their own identical handler.
            MessagingCenter.Subscribe<CloudSettingAccountPage, GalleryVo>(this, "UpdateGalleryList", (sender, arg) =>
            {
                var model = GalleryModels.FirstOrDefault(x => x.Name == arg.Name && x.Id == arg.GalleryId);
                if (model != null)
                {
                    model.Id = arg.GalleryId;
                    model.Name = arg.Name;
                    model.FolderId = arg.FolderId;
                }
            });

            // Removal matches on both GalleryId and Name; any exception is swallowed, so a failed
            // removal leaves the list unchanged without notice.
            MessagingCenter.Subscribe<GalleryModel, GalleryVo>(this, "RemoveGallery", (sender, arg) =>
            {
                try
                {
                    lock (syncLock)
                    {
                        var model = GalleryModels.FirstOrDefault(x => x.Id == arg.GalleryId && x.Name == arg.Name);
                        if (model != null)
                            GalleryModels.Remove(model);
                    }
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Entries already present with the same Name and Id are skipped, so repeated calls add a
        /// gallery once; FolderId and Start are not set on entries added here.
        /// </summary>
        public void AddGalleryList(GalleryVo arg)
        {
            if (GalleryModels.FirstOrDefault(x => x.Name == arg.Name && x.Id == arg.GalleryId) != null)
                return;
            GalleryModels.Add(new GalleryModel
            {
                Name = arg.Name,
                Id = arg.GalleryId,
                ImgUrl = "cloudStorage.png"
            });
        }

        private async Task LoadCloudInfo()
        {
            var vo = App.ResourceVo;
            // Only galleries with a linked cloud account are queried, and an account shared by
            // several galleries is queried once.
            var cloudAccounts = vo.Galleries.Where(x => x.Cloud != null).Select(x => x.Cloud).Distinct().ToList();
            foreach (var cloudAccount in cloudAccounts)
            {
                // Each account is queried as a Google account using its stored tokens; the call
                // blocks the background thread started by LoadData, and missing totals are stored
                // as 0.
                var cloudInfo = new Cloud.Classes.CloudServicev2(new Cloud.Classes.CloudAccountVo
                {
                    accountType = Cloud.Classes.CloudAccountType.Google,
                    accountName = cloudAccount.accountName,
                    accountEmail = cloudAccount.accountEmail,
                    accountNote = cloudAccount.accountNote,
                    r_token = cloudAccount.r_token,
                    a_token = cloudAccount.a_token
                }).GetAccountInfo();
                cloudAccount.CloudBytesTotal = cloudInfo.CloudBytesTotal.HasValue?(double)cloudInfo.CloudBytesTotal.Value:0;
                cloudAccount.CloudBytesUsed = cloudInfo.CloudBytesUsed.HasValue?(double)cloudInfo.CloudBytesUsed.Value:0;
            }
            // Model properties drive the bound UI, so they are updated on the main thread.
            Device.BeginInvokeOnMainThread(() => {
            foreach (var model in GalleryModels)
            {
                // Models are paired with galleries by Name and galleries with accounts by email,
                // so a model without a gallery, or a gallery without Cloud, gets no usage text.
                var gallery = vo.Galleries.FirstOrDefault(x => x.Name == model.Name);
                var acc = cloudAccounts.FirstOrDefault(x => x.accountEmail == gallery?.Cloud?.accountEmail);
                if (acc != null)
                {
                    model.CloudBytesTotal = acc.CloudBytesTotal.HasValue?acc.CloudBytesTotal:0;
                    model.CloudBytesUsed = acc.CloudBytesUsed.HasValue ? acc.CloudBytesUsed : 0;
                    // Usage is a fraction, guarded against a zero total; e.g. 5368709120 bytes
                    // used of 16106127360 gives 0.3333, shown as "33.33% Used of 15 GB", because
                    // 1073741824 bytes make one GB.
                    model.CloudPercentUsage = acc.CloudBytesTotal > 0 ? model.CloudBytesUsed.Value/
                                              model.CloudBytesTotal.Value : 0;
                    model.AccountInfo = (model.CloudPercentUsage*100).ToString("##.##") + "% Used of " + (decimal)acc.CloudBytesTotal.Value / 1073741824 +" GB";
                }
            }
            });
        }
        private void LoadData()
        {
                foreach (var gallery in App.ResourceVo.Galleries)
                {
                    var galleryModel = new GalleryModel()
                    {
                        Name = gallery.Name,
                        Id = gallery.GalleryId,
                        FolderId = gallery.FolderId,
                        Start = gallery.Start,
                        ImgUrl = "cloudStorage.png"
                    };
                    GalleryModels.Add(galleryModel);
                }
                // Not awaited: the list shows at once and the usage text appears when the account
                // queries finish; exceptions from the task are not observed here.
                Task.Run(() => LoadCloudInfo());
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            IsLoading = false;
            base.OnDisappearing();

            // Forces a full garbage collection every time the page is hidden.
            GC.Collect();
        }

        /// <summary>
        /// Cancels all scheduled jobs through the platform file service.
        /// </summary>
        private async void CancelAllSchedule_OnClicked(object sender, EventArgs e)
        {
            var FI = DependencyService.Get<IFileInterface>();
            FI.CancelAllJobs();
        }

        private async void Button_OnClicked(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Casts the master-detail page set by App.ShowMainPage to MainPage, which throws if it is
        /// any other type.
        /// </summary>
        private async void Main_OnClicked(object sender, EventArgs e)
        {
            ((MainPage)App.MasterDetail).NavigateTo(@"Main");
        }
        private async void FileManager_OnClicked(object sender, EventArgs e)
        {
            var PG = DependencyService.Get<IProgressInterface>();
            // Pushes the SD folder manager onto the shared App.NavPage without animation, so
            // NavPage must be non-null at this point.
            await App.NavPage.PushAsync(new FolderSettingPageManager(DeviceStorageType.SD),false);
        }

        /// <summary>
        /// Because the class redeclares INotifyPropertyChanged, the interface maps to this new
        /// event, and bindings that listen through the interface receive the IsLoading changes
        /// raised below.
        /// </summary>
        public new event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected new virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the handler into a local before the null check keeps an unsubscribe between
            // the check and the call from causing a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
