/*
 * Home page that shows device storage use and a credit balance, and opens the app's browsing pages
 * from its buttons. Every button handler reads the stored resource record and shows popup1 when
 * credit is used up, unless credit was last spent today. Otherwise it claims the shared _IsBusy
 * flag under syncLock, builds the target page, calls useCredit and pushes the page on App.NavPage,
 * clearing the flag in finally. useCredit saves the record and sends "CreditUpdate", which the
 * constructor's subscription answers by rereading the record and refreshing the Credit label.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static XForms.Classes.Resources;
using XForms.Controls.UsbManager;
using FormsPopup;

namespace XForms
{
    [Android.Runtime.Preserve(AllMembers = true)]
    public partial class DefaultPage : FormsPopup.PopupPage
    {
        public NavigationPage navigationPage { get; set; }
        /// <summary>
        /// Backing field for IsLoading; set only through the property so change notification fires.
        /// </summary>
        private bool _IsLoading;
        /// <summary>
        /// True while a button handler is building or pushing a page, so a second tap is ignored
        /// instead of pushing two pages; read and written only inside lock(syncLock).
        /// </summary>
        private bool _IsBusy;
        public bool IsLoading
        {
            get { return _IsLoading; }
            // Raises change notification because the page is its own BindingContext, so XAML
            // bindings on IsLoading refresh.
            set { _IsLoading = value; OnPropertyChanged("IsLoading"); }
        }


        /// <summary>
        /// Guards _IsBusy so the check and the set happen as one step.
        /// </summary>
        object syncLock = new object();

        public DefaultPage()
		{
			InitializeComponent();
			// Makes the page itself the binding source for its XAML.
			this.BindingContext = this;

            DeviceInformation di = DependencyService.Get<IFileInterface>().DeviceInfo();
            // 1073741824 is 1024^3, so byte counts become GiB before the percentage is taken.
            double usedStorage = (di.TotalExternalStorage - di.FreeExternalStorage) / 1073741824L;
            double total = di.TotalExternalStorage / 1073741824L;
            // Example: 12 GiB used of 32 gives 37.5; "##.##" then prints "37.5", and a whole 100
            // prints "100". If total is 0 the double division gives NaN rather than throwing.
            double usedPercent = (usedStorage / total) * 100;
            fm.Text = "device storage(sd) " + usedPercent.ToString("##.##") + "% used of " + total + " GB";

            var resourceVo = XForms.Classes.LocalService.GetResourceVo();
            // Shows the balance with a leading "+", e.g. credit 5 shows "+5".
            Credit.Text = "+" + resourceVo.Credit.ToString();
            // Rereads the record from LocalService instead of using the message, so the label
            // matches whatever useCredit saved.
            MessagingCenter.Subscribe<string>(this, "CreditUpdate", (sender) =>
            {
                resourceVo = XForms.Classes.LocalService.GetResourceVo();
                Credit.Text = "+" + resourceVo.Credit.ToString();
            });
        }

        /// <summary>
        /// Charges at most once per calendar day: with positive credit and a LastUsed date other
        /// than today it subtracts 3, clamped at 0, and stamps today. Example: credit 5 becomes 2
        /// on the first use of a day, later uses that day change nothing, and the next day 2
        /// becomes 0. Credit of 0 or less is reset to 0. It always saves and broadcasts
        /// "CreditUpdate".
        /// </summary>
        private void useCredit()
        {
            var resourceVo = XForms.Classes.LocalService.GetResourceVo();
            if(resourceVo.Credit > 0)
            {
                var lastUsed = resourceVo.LastUsed;
                var today = DateTime.Today;
                if(!isToday(lastUsed))
                {
                    // The ternary keeps credit from going negative when fewer than 3 remain.
                    resourceVo.Credit = (resourceVo.Credit - 3) < 0 ? 0 : resourceVo.Credit - 3;
                    resourceVo.LastUsed = today;
                }
            }
            else
            {
                // Normalises a negative stored balance to 0.
                resourceVo.Credit = 0;
            }
            
            XForms.Classes.LocalService.SetResourceVo(resourceVo);
            // The empty string is only the sender value; the subscriber ignores it.
            MessagingCenter.Send<string>("", "CreditUpdate");            
        }

        private bool isToday(DateTime dt)
        {
            // Compares calendar dates in local time, so any time earlier today counts as today.
            return dt.Date == DateTime.Today;
        }

        /// <summary>
        /// Opens the "Recycle Bin" listing through FolderSettingPageLevelManager.
        /// </summary>
        private async void Trashcan_OnClicked(object sender, EventArgs e)
        {
            var resourceVo = XForms.Classes.LocalService.GetResourceVo();
            // Blocks only when credit is exhausted and was not last used today. Example: credit 3
            // used today drops to 0 with LastUsed today, so buttons keep working for the rest of
            // the day and the popup appears from the next day.
            if(resourceVo.Credit <=0 && !isToday(resourceVo.LastUsed))
            {
                popup1.Show();
            }
            else
            {
                lock (syncLock)
                {
                    // Returning here happens before try, so finally does not clear the flag owned
                    // by the handler already running.
                    if (_IsBusy) return;
                    _IsBusy = true;
                }
                try
                {
                    List<String> pathList = new List<string>();
                    pathList.Add("Recycle Bin");
                    
                    IProgressInterface PG = DependencyService.Get<IProgressInterface>();
                    PG.showDialog("Test", "Loading....");
                    // Declared dynamic so the lambda can assign it; PushAsync is then bound at run
                    // time.
                    var page = default(dynamic);
                    // Builds the page on a background thread while the progress dialog stays
                    // visible.
                    await Task.Run(() =>
                    {
                        page = new FolderSettingPageLevelManager(pathList, 2, DeviceStorageType.SD, "", true);
                    });
                    // Credit is charged only after the page was built successfully, and before it
                    // is pushed.
                    useCredit();
                    await App.NavPage.PushAsync(page, true);
                    // The dialog is hidden only after the push animation finishes.
                    PG.hideDialog();
                }
                finally
                {
                    // Runs whether construction or navigation threw, so the buttons never stay
                    // locked.
                    lock (syncLock)
                    {
                        _IsBusy = false;
                    }
                }
            }
         
        }

        /// <summary>
        /// Same flow as Trashcan_OnClicked, listing the folder path returned by FileIF.Downloads().
        /// </summary>
        private async void Download_OnClicked(object sender, EventArgs e)
        {
            var resourceVo = XForms.Classes.LocalService.GetResourceVo();
            if (resourceVo.Credit <= 0 && !isToday(resourceVo.LastUsed))
            {
                popup1.Show();
            }
            else
            {
                lock (syncLock)
                {
                    if (_IsBusy) return;
                    _IsBusy = true;
                }
                try
                {
                    IFileInterface FileIF = DependencyService.Get<IFileInterface>();
                    List<String> pathList = new List<string>();
                    pathList.Add(FileIF.Downloads());
                    IProgressInterface PG = DependencyService.Get<IProgressInterface>();
                    PG.showDialog("Test", "Loading....");
                    var page = default(dynamic);
                    await Task.Run(() =>
                    {
                        page = new FolderSettingPageLevelManager(pathList, 2, DeviceStorageType.SD, "", true);
                    });
                    useCredit();
                    await App.NavPage.PushAsync(page, true);
                    PG.hideDialog();

                }
                finally
                {
                    lock (syncLock)
                    {
                        _IsBusy = false;
                    }
                }

            }
        }
        /// <summary>
        /// Same flow, listing the folder path returned by FileIF.Dcim().
        /// </summary>
        private async void Gallery_OnClicked(object sender, EventArgs e)
        {
            var resourceVo = XForms.Classes.LocalService.GetResourceVo();
            if (resourceVo.Credit <= 0 && !isToday(resourceVo.LastUsed))
            {
                popup1.Show();
            }
            else
            {
                lock (syncLock)
                {
                    if (_IsBusy) return;
                    _IsBusy = true;
                }
                try
                {
                    IFileInterface FileIF = DependencyService.Get<IFileInterface>();
                    List<String> pathList = new List<string>();
                    pathList.Add(FileIF.Dcim());
                    IProgressInterface PG = DependencyService.Get<IProgressInterface>();
                    PG.showDialog("Test", "Loading....");
                    var page = default(dynamic);
                    await Task.Run(() =>
                    {

                        page = new FolderSettingPageLevelManager(pathList, 2, DeviceStorageType.SD, "", true);
                    });
                    useCredit();
                    await App.NavPage.PushAsync(page, true);
                    PG.hideDialog();
                }
                finally
                {
                    lock (syncLock)
                    {
                        _IsBusy = false;
                    }
                }

            }
        }
        /// <summary>
        /// Same flow, listing the folder path returned by FileIF.Pictures().
        /// </summary>
        private async void Pictures_OnClicked(object sender, EventArgs e)
        {
            var resourceVo = XForms.Classes.LocalService.GetResourceVo();
            if (resourceVo.Credit <= 0 && !isToday(resourceVo.LastUsed))
            {
                popup1.Show();
            }
            else
            {
                lock (syncLock)
                {
                    if (_IsBusy) return;
                    _IsBusy = true;
                }
                try
                {
                    IFileInterface FileIF = DependencyService.Get<IFileInterface>();
                    List<String> pathList = new List<string>();
                    pathList.Add(FileIF.Pictures());
                    IProgressInterface PG = DependencyService.Get<IProgressInterface>();
                    PG.showDialog("Test", "Loading....");
                    var page = default(dynamic);
                    await Task.Run(() =>
                    {
                        page = new FolderSettingPageLevelManager(pathList, 2, DeviceStorageType.SD, "", true);
                    });
                    useCredit();
                    await App.NavPage.PushAsync(page, true);
                    PG.hideDialog();
                }
                    finally
                {
                    lock (syncLock)
                    {
                        _IsBusy = false;
                    }
                }

            }
        }
        /// <summary>
        /// Same gate and busy handling, but builds a Search page instead of a folder listing.
        /// </summary>
        private async void document_search_OnClicked(object sender, EventArgs e)
        {
            var resourceVo = XForms.Classes.LocalService.GetResourceVo();
            if (resourceVo.Credit <= 0 && !isToday(resourceVo.LastUsed))
            {
                popup1.Show();
            }
            else
            {
                lock (syncLock)
                {
                    if (_IsBusy) return;
                    _IsBusy = true;
                }
                try
                {
                    IProgressInterface PG = DependencyService.Get<IProgressInterface>();
                    PG.showDialog("Test", "Loading....");
                    var page = default(dynamic);
                    await Task.Run(() =>
                    {
                        page = new Search();
                    });
                    useCredit();
                    await App.NavPage.PushAsync(page, true);
                    PG.hideDialog();
                }
                finally
                {
                    lock (syncLock)
                    {
                        _IsBusy = false;
                    }
                }
            }
        }

        /// <summary>
        /// Same flow, listing "My Working Folder".
        /// </summary>
        private async void MyFolder_OnClicked(object sender, EventArgs e)
        {
            var resourceVo = XForms.Classes.LocalService.GetResourceVo();
            if (resourceVo.Credit <= 0 && !isToday(resourceVo.LastUsed))
            {
                popup1.Show();
            }
            else
            {
                lock (syncLock)
                {
                    if (_IsBusy) return;
                    _IsBusy = true;
                }
                try
                {
                    IFileInterface FileIF = DependencyService.Get<IFileInterface>();
                    List<String> pathList = new List<string>();
                    pathList.Add("My Working Folder");
                    IProgressInterface PG = DependencyService.Get<IProgressInterface>();
                    PG.showDialog("Test", "Loading....");
                    var page = default(dynamic);
                    await Task.Run(() =>
                    {
                        page = new FolderSettingPageLevelManager(pathList, 2, DeviceStorageType.SD, "", true);
                    });
                    useCredit();
                    await App.NavPage.PushAsync(page, true);
                    PG.hideDialog();
                }
                finally
                {
                    lock (syncLock)
                    {
                        _IsBusy = false;
                    }
                }
            }
        }

        
        /// <summary>
        /// Builds GalleryListPage on the UI thread without a progress dialog, then charges credit
        /// and pushes.
        /// </summary>
        private async void CloudGallery_OnClicked(object sender, EventArgs e)
        {
            var resourceVo = XForms.Classes.LocalService.GetResourceVo();
            if (resourceVo.Credit <=0 && !isToday(resourceVo.LastUsed))
            {
                popup1.Show();
            }
            else
            {
                lock (syncLock)
                {
                    if (_IsBusy) return;
                    _IsBusy = true;
                }
                try
                {
                    GalleryListPage page = new GalleryListPage();
                    useCredit();
                    await App.NavPage.PushAsync(page, true);
                }
                finally
                {
                    lock (syncLock)
                    {
                        _IsBusy = false;
                    }
                }
            }

         
        }
        /// <summary>
        /// Same flow, but builds FolderSettingPageManager in a statically typed variable instead of
        /// a dynamic one.
        /// </summary>
        private async void FileManager_OnClicked(object sender, EventArgs e)
        {

            var resourceVo = XForms.Classes.LocalService.GetResourceVo();
            if (resourceVo.Credit <= 0 && !isToday(resourceVo.LastUsed))
            {
                popup1.Show();
            }
            else
            {
                lock (syncLock)
                {
                    if (_IsBusy) return;
                    _IsBusy = true;
                }
                try
                {
                    IProgressInterface PG = DependencyService.Get<IProgressInterface>();
                    PG.showDialog("Test", "Loading....");
                    FolderSettingPageManager page = null;
                    await Task.Run(() => {
                        page = new FolderSettingPageManager(DeviceStorageType.SD, true);
                    });

                    useCredit();
                    await App.NavPage.PushAsync(page, true);
                    PG.hideDialog();
                }
                finally
                {
                    lock (syncLock)
                    {
                        _IsBusy = false;
                    }
                }
            }
        }
       
        /// <summary>
        /// Builds UsbFolderManager directly on the UI thread with no progress dialog, then charges
        /// credit and pushes.
        /// </summary>
        private async void USBFlashCard_OnClicked(object sender, EventArgs e)
        {
            var resourceVo = XForms.Classes.LocalService.GetResourceVo();
            if (resourceVo.Credit <= 0 && !isToday(resourceVo.LastUsed))

            {
                popup1.Show();

            }
            else
            {
                lock (syncLock)
                {
                    if (_IsBusy) return;
                    _IsBusy = true;
                }
                try
                {
                    IProgressInterface PG = DependencyService.Get<IProgressInterface>();
                    UsbFolderManager page = new UsbFolderManager();


                    useCredit();
                    await App.NavPage.PushAsync(page, true);
                }
                finally
                {
                    lock (syncLock)
                    {
                        _IsBusy = false;
                    }
                }

            }
        }
        
        /// <summary>
        /// Dismisses the out-of-credit popup opened by the button handlers.
        /// </summary>
        private void popOk_OnClicked(object sender, EventArgs e)
        {
            // Queues the hide on the main thread.
            Device.BeginInvokeOnMainThread(() =>
                {
                    popup1.Hide();
                });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Clearing first means each reappearance leaves exactly one fresh banner instead of
            // adding another.
            stackLayout.Children.Clear();
            Ads.AdBanner ad = new Ads.AdBanner();
            ad.Size = Ads.AdBanner.Sizes.Standardbanner;

            stackLayout.Children.Add(ad);
        }
        protected override void OnDisappearing()
        {
            // Resets the loading state so a later return to the page does not start with it still
            // set.
            IsLoading = false;
            base.OnDisappearing();
            // Forces a collection once the page leaves the screen.
            GC.Collect();
        }
    }
}
