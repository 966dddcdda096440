/*
 * Shows the app's galleries as a bindable list and fills in each one's cloud storage usage in the
 * background. The constructor copies galleries from App.ResourceVo into GalleryModels, binds the
 * page to itself, then starts LoadCloudInfo on a worker task. That task queries each distinct
 * cloud account once, then writes on the main thread the total, the used fraction and a usage text onto the matching
 * models. UpdateGalleryList and RemoveGallery messages keep the list in step with the account
 * pages and gallery models, and AddGalleryList appends new entries. Button handlers open storage
 * browsers and gallery creation, or pass job commands to platform services.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using XForms.Model;
using XForms.Classes;
using XForms.Controls.UsbManager;

namespace XForms
{
    public partial class GalleryListPage : ContentPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Platform cloud service, resolved once through DependencyService when the page is
        /// created.
        /// </summary>
        private ICloudInterface CL = DependencyService.Get<ICloudInterface>();
        /// <summary>
        /// Source of the gallery list; because it is observable, adds and removes show up in the
        /// bound view.
        /// </summary>
        public ObservableCollection<GalleryModel> GalleryModels { get; set; }
        /// <summary>
        /// Lock held by the RemoveGallery handler while it finds and removes an entry.
        /// </summary>
        object syncLock = new object();
        bool _IsLoading;
        public NavigationPage navigationPage { get; set; }

        /// <summary>
        /// Setting this raises this class's own PropertyChanged event, declared below, so bindings
        /// to IsLoading refresh.
        /// </summary>
        public bool IsLoading
        {
            get { return _IsLoading; }
            set
            {
                _IsLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }
        /// <summary>
        /// The collection is created before InitializeComponent and BindingContext is set after it,
        /// so bindings resolve against a non-null list.
        /// </summary>
        public GalleryListPage()
        {
            GalleryModels = new ObservableCollection<GalleryModel>();

            InitializeComponent();

            BindingContext = this;

            // Runs before the subscriptions below, so a message sent while the list is first
            // filled is not handled here.
            LoadData();

            MessagingCenter.Subscribe<NewCloudSettingAccountPage, GalleryVo>(this, "UpdateGalleryList", (sender, arg) =>
            {
                // A match needs both the same name and the same id, so of the three assignments
                // only FolderId can actually change.
                var gallery = GalleryModels.FirstOrDefault(x => x.Name == arg.Name && x.Id == arg.GalleryId);
                if (gallery != null)
                {
                    gallery.Id = arg.GalleryId;
                    gallery.Name = arg.Name;
                    gallery.FolderId = arg.FolderId;
                }
            });

            MessagingCenter.Subscribe<CloudSettingAccountPage, GalleryVo>(this, "UpdateGalleryList", (sender, arg) =>
            {
                var gallery = GalleryModels.FirstOrDefault(x => x.Name == arg.Name && x.Id == arg.GalleryId);
                if (gallery != null)
                {
                    gallery.Id = arg.GalleryId;
                    gallery.Name = arg.Name;
                    gallery.FolderId = arg.FolderId;
                }
            });

            // Removal is keyed on id and name together; if nothing matches the list is left
            // unchanged, and any exception is caught and dropped.
            MessagingCenter.Subscribe<GalleryModel, GalleryVo>(this, "RemoveGallery", (sender, arg) =>
            {
                try
                {
                    lock (syncLock)
                    {
                        var gallery = GalleryModels.FirstOrDefault(x => x.Id == arg.GalleryId && x.Name == arg.Name);
                        if (gallery != null)
                            GalleryModels.Remove(gallery);
                    }
                }catch(Exception ex)
                {
                 
                }
              
            });
        }

        /// <summary>
        /// Appends only when no entry has both this name and this id, so the same gallery is never
        /// listed twice; the entry gets the default cloud image.
        /// </summary>
        public void AddGalleryList(GalleryVo arg)
        {
            var gallery = GalleryModels.FirstOrDefault(x => x.Name == arg.Name && x.Id == arg.GalleryId);
            if (gallery == null)
            {
                GalleryModels.Add(new GalleryModel { Name = arg.Name, Id = arg.GalleryId, ImgUrl = "cloudStorage.png" });
            }
        }

        private async Task LoadCloudInfo()
        {
            var resourceVo = App.ResourceVo;

            // Takes each gallery's cloud account and drops repeats with Distinct, so
            // GetAccountInfo runs once for each distinct account entry.
            var cloudAccounts = resourceVo.Galleries.Where(x => x.Cloud != null).Select(x => x.Cloud).Distinct().ToList();

            foreach (var cloud in cloudAccounts)
            {
               // The account info call is synchronous, and this method never awaits, so the queries
               // run on the worker task started in LoadData; the models are filled on the main thread.
               var cloudInfo = new Cloud.Classes.CloudServicev2(new Cloud.Classes.CloudAccountVo()
                {
                    accountType = Cloud.Classes.CloudAccountType.Google,
                    accountName = cloud.accountName,
                    accountEmail = cloud.accountEmail,
                    accountNote = cloud.accountNote,
                    r_token = cloud.r_token,
                    a_token = cloud.a_token
                }).GetAccountInfo();

               // Sizes that are missing are stored as 0, so the code below always finds a value.
               cloud.CloudBytesTotal = cloudInfo.CloudBytesTotal.HasValue ? (double)cloudInfo.CloudBytesTotal.Value : 0;
               cloud.CloudBytesUsed = cloudInfo.CloudBytesUsed.HasValue ? (double)cloudInfo.CloudBytesUsed.Value : 0;
            }


            Device.BeginInvokeOnMainThread(() => {
            foreach(var model in GalleryModels)
            {
                // Each model is matched back to its gallery by name alone, and then to a queried
                // account by email.
                var gallery = resourceVo.Galleries.FirstOrDefault(x => x.Name == model.Name);
                var account = cloudAccounts.FirstOrDefault(x => x.accountEmail == gallery?.Cloud?.accountEmail);
                if (account != null)
                {
                    model.CloudBytesTotal = account.CloudBytesTotal.HasValue ? account.CloudBytesTotal : 0;
                    model.CloudBytesUsed = account.CloudBytesUsed.HasValue ? account.CloudBytesUsed : 0;
                    // Gives a fraction, not a percentage: 5 GB used of 15 GB gives 0.3333.
                    model.CloudPercentUsage = account.CloudBytesTotal > 0 ? 
                        model.CloudBytesUsed.Value / model.CloudBytesTotal.Value : 0;  
                    // With the numbers above this reads "33.33% Used of 15 GB", since 16106127360
                    // bytes divided by 1024³ is 15.
                    model.AccountInfo = (model.CloudPercentUsage * 100).ToString("##.##") + "% Used of " +  (decimal)account.CloudBytesTotal.Value / (1024 * 1024 * 1024)  + " GB";
                }
            }
            });
          
        }
        private void LoadData()
        {
            // Every gallery starts with the default image and no usage figures; LoadCloudInfo
            // fills these in later.
            var galleries = App.ResourceVo.Galleries;
            foreach (var gallery in galleries)
            {
                var model = new GalleryModel
                {
                    Name = gallery.Name,
                    Id = gallery.GalleryId,
                    FolderId = gallery.FolderId,
                    Start = gallery.Start,
                    ImgUrl = "cloudStorage.png"
                };
                GalleryModels.Add(model);
            }

            // Not awaited, so the page appears at once and the usage figures arrive afterwards.
            Task.Run(() => LoadCloudInfo());
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Clears the loading flag before the page leaves and then forces a garbage collection.
            IsLoading = false;
            base.OnDisappearing();
            GC.Collect();
        }
        /// <summary>
        /// Hands cancellation of every scheduled job to the platform file service.
        /// </summary>
        async void CancelAllSchedule_OnClicked(object sender, EventArgs e)
        {
            var jobInterface = DependencyService.Get<IFileInterface>();
            jobInterface.CancelAllJobs();
        }
        async void Button_OnClicked(object sender, EventArgs e)
        {
            // Gives the new-gallery page a reference to this list page before pushing it onto the
            // app's navigation stack.
            var getNewGalleryName = new NewGalleryName(this);
            App.NavPage.PushAsync(getNewGalleryName);
        }

        async void Schedule_OnClicked(object sender, EventArgs e)
        {
            var jobInterface = DependencyService.Get<IFileInterface>();
            jobInterface.ScheduleJob();
        }

        async void FinishJob_OnClicked(object sender, EventArgs e)
        {
            var jobInterface = DependencyService.Get<IFileInterface>();
            jobInterface.FinishJob();
        }

        /// <summary>
        /// Casts App.MasterDetail to MainPage, so this throws if the master-detail page is of
        /// another type.
        /// </summary>
        async void Main_OnClicked(object sender, EventArgs e)
        {
            ((MainPage)App.MasterDetail).NavigateTo("Main");
        }

        async void FileManager_OnClicked(object sender, System.EventArgs e)
        {
            var service = DependencyService.Get<IProgressInterface>();
            // Opens the folder manager for SD storage without the push animation.
            FolderSettingPageManager page = new FolderSettingPageManager(Classes.Resources.DeviceStorageType.SD);
            await App.NavPage.PushAsync(page, false);
        }

        async void USBFlashCard_OnClicked(object sender, System.EventArgs e)
        {
            var service = DependencyService.Get<IProgressInterface>();
            // Opens the USB folder manager, also without animation.
            UsbFolderManager page = new UsbFolderManager();
            await App.NavPage.PushAsync(page, false);
        }

        async void google_OnClicked(object sender, System.EventArgs e)
        {
            // Calls the platform file service's ShowRoot method.
            var googleTest = DependencyService.Get<IFileInterface>();
            googleTest.ShowRoot();
        }

        void Load_Gallery(object sender, System.EventArgs e)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reads the handler into a local first, so a subscriber removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
