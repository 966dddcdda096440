/*
 * Bootstraps the application: the constructor prepares local storage through the platform file
 * service, sets up the data store on first run, merges the resource settings into the static
 * ResourceVo, and then shows the master-detail main page. Static fields such as ResourceVo,
 * mainpage, MasterDetail, NavPage and Current hold shared state that pages like GalleryList read.
 * Login state is kept in Application.Properties under IsLoggedIn and RememberMe, which AuthProcess
 * and the ILoginManager members write.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Net;
using Android.Runtime;
using Cloud;
using Cloud.Classes;
using Xamarin.Forms;
using XForms.Classes;
using static XForms.Classes.Resources;
using XForms.DAL;
using XForms.Model;
using XLabs;
using XLabs.Ioc;
using XLabs.Platform.Services.Media;
using GalleryVo = XForms.GalleryVo;

namespace XForms
{
    [Preserve(AllMembers = true)]
    public partial class App : Application, ILoginManager
    {
        private static ILoginManager loginManager;
        public static MainPage mainpage;
        public static NavigationPage NavPage;
        public static App Current;
        public static ResourceVo ResourceVo;
        public static bool IsUserLoggedIn { get; set; }
        public static bool isFolderManagerRegistered;
        public static bool isFolderLevelManagerRegistered;
        public static int ViewCount;
        DataService DAL;
        public App()
        {
			InitializeComponent();
            var FI = DependencyService.Get<IFileInterface>();
            var PG = DependencyService.Get<IProgressInterface>();
            DAL = new DataService();

		    // A missing SyncTask entry is taken to mean the database has never been set up, so
		    // SetUp runs only when that entry is absent.
		    if (DAL.GetTask("SyncTask") == null)
		    {
		        DAL.SetUp();
		    }

            FI.IsFolderExists(".Sky_thumb", new List<string>(), DeviceStorageType.SD);

            var vo = LocalService.GetResourceVo();
            var databaseVo = DAL.GetResource();
	        // Locally stored settings win, except Galleries, which are always replaced by the
	        // database copy; with no local settings the database copy is used whole.
	        if (vo == null)
	            vo = databaseVo;
	        else
	        {
                vo.Galleries = databaseVo.Galleries;
	        }

            // Settings are written to Properties as JSON and read straight back, so the static
            // ResourceVo is built from the serialized form; the selection lists are then reset to
            // empty.
            Application.Current.Properties["ResourceVo"] = vo.SerializeToJson();

            if (Application.Current.Properties.ContainsKey("ResourceVo"))
            {
                ResourceVo = ((string) Application.Current.Properties["ResourceVo"]).DeserializeFromJson<ResourceVo>();
                ResourceVo.SelectedFiles = new List<FileVo>();
                ResourceVo.SelectedCloudFiles = new List<FileVo>();
            }
            FI.CreateFolder("Recycle Bin", new List<string>(), DeviceStorageType.SD);
            FI.CreateFolder("My Working Folder", new List<string>(), DeviceStorageType.SD);
			// AuthProcess contains no await, so it runs to completion here and builds the main
			// page before Current is assigned on the next line.
			AuthProcess();
            Current = this;
        }

        /// <summary>
        /// Shows a non-cancelable dialog while image counting and thumbnail setup run on a
        /// background thread, then hides it; as async void, callers cannot await it.
        /// </summary>
        async void PreProcessThumbs()
        {
            var FI = DependencyService.Get<IFileInterface>();
            var PG = DependencyService.Get<IProgressInterface>();
            PG.showDialogNoCancelable("Test","Environment Setup.... ");
            await Task.Run(() =>
            {
                FI.getStorageImagesCount();
                FI.InitialThumb();
            });
            PG.hideDialog();
        }

        async void PreProcess()
        {
            await Task.Run(() => Classes.Resources.PreProcess());
        }
        public static MasterDetailPage MasterDetail { get; private set; }
        async void AuthProcess()
        {
            bool isLoggedIn = false;
            if (Properties.ContainsKey("IsLoggedIn"))
                isLoggedIn = (bool)Properties["IsLoggedIn"];

            bool rememberMe = false;
            if (Properties.ContainsKey("RememberMe"))
                rememberMe = (bool)Properties["RememberMe"];


                // The user is marked logged in and the main page is shown whatever the two flags
                // read above contain.
                IsUserLoggedIn = true;
                Properties["IsLoggedIn"] = true;

                ShowMainPage();
        }
        protected override void OnStart()
        {
            base.OnStart();
		}

        protected override void OnSleep()
        {
            base.OnSleep();

        }

        protected override void OnResume()
        {
            base.OnResume();
       }

        public void ShowMainPage()
        {
            try
            {
                // If MainPage construction throws, the message is shown and MainPage and
                // MasterDetail keep their previous values.
                mainpage = new MainPage(this);
                MainPage = mainpage;
                MasterDetail = mainpage;
            }
            catch (Exception ex)
            {
                DependencyService.Get<IFileInterface>().ShowMessage(ex.Message);
            }
        }

        public void RememberMe(bool val)
        {
            Properties["RememberMe"] = val;
        }

        /// <summary>
        /// Only the persisted flags are cleared; IsUserLoggedIn and the current page are left as
        /// they are.
        /// </summary>
        public void Logout()
        {
            Properties["IsLoggedIn"] = false;
            Properties["RememberMe"] = false;
        }
    }
}
