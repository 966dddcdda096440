/*
 * Builds a settings page for one folder of a gallery that lists its subfolders and its files
 * grouped by month, each shown with a selection state and a thumbnail. The constructor stores the
 * gallery and the path, binds the page to itself and starts Load on a pool thread through
 * Task.Run. Load reads directories and files through the IFileInterface dependency service and
 * marks items selected from the gallery's SelectedFiles. It queues every addition to the bound
 * ObservableCollection onto the main thread. Tapping an item either runs the folder's own command
 * or parses the month and year out of its Id and pushes a deeper page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Windows.Input;
using FFImageLoading.Forms;
using DebugHelper;
using XForms.DAL;
using XForms.Classes;
using XForms.Model;
using DLToolkit.Forms.Controls;
using static XForms.Classes.Resources;

namespace XForms
{
    public partial class FolderSettingPageLevelMain : ContentPage
    {
        public List<string> PathList { get; set; }
        public string ItemWidth { get; set; }
        string _GalleryId;
        string _GalleryName;
        /// <summary>
        /// Load passes this to the progress dialog as the starting progress value, alongside
        /// TotalFilesCount as the total.
        /// </summary>
        Int32 LoadItemCount = 0;
        Int32 TotalFilesCount = 0;
        /// <summary>
        /// Files of the current folder, filled by Load and grouped into months there.
        /// </summary>
        List<FileVo> AllFiles = null;
        /// <summary>
        /// Set to true for the duration of Load's item-building work.
        /// </summary>
        bool _IsBusy = false;
        /// <summary>
        /// Set by OnDisappearing once the page leaves the screen.
        /// </summary>
        bool _disappearing = false;
        bool _loadcomplete = false;
        bool _GeneralView = false;
        bool _DetailView = false;
        int _CurrentYear = 0;
        int _CurrentMonth = 0;
        string _ItemWidth = "100";
        /// <summary>
        /// Depth of this page, equal to the number of path segments; items created here get _Index
        /// + 1 as their own depth.
        /// </summary>
        int _Index = 0;


        /// <summary>
        /// Bound from XAML through BindingContext = this; it must only be changed on the main
        /// thread because the UI observes it.
        /// </summary>
        public ObservableCollection<FileOrFolderSetting> FileOrFolderSettings { get; set; }
        public FolderSettingPageLevelMain(string GalleryId, string GalleryName, List<string> _PathList)
        {
            // With PathList ["DCIM", "Camera"] this is 2, so listed children carry Index 3.
            _Index = _PathList.Count();
            _GalleryId = GalleryId;
            _GalleryName = GalleryName;
            PathList = _PathList;
            this.FileOrFolderSettings = new ObservableCollection<FileOrFolderSetting>();
            // DLToolkit's FlowListView needs Init before InitializeComponent builds any XAML that
            // uses it.
            FlowListView.Init();
            InitializeComponent();
            BindingContext = this;
            // Appends the path to the XAML's initial text, e.g. ["DCIM", "Camera"] yields
            // "<gallery>- <text>->DCIM->Camera".
            breadcrumbs.Text = _GalleryName + "- " + breadcrumbs.Text + "->" + string.Join("->",PathList); 
          
            // LoadData is async void and not awaited, so the constructor returns while folders and
            // months are still being read.
            LoadData();
           
        }

        private async void onScrolled()
        {

        }



        private async void LoadFiles()
        {
            await Task.Run(() => { return Load(); });

        }


        private async void LoadData()
        {
            await Task.Run(() => { return Load(); });
        }




        protected override void OnAppearing()
        {
        }
        /// <summary>
        /// Runs on a pool thread; every change to FileOrFolderSettings and the closing of the
        /// dialog is posted to the main thread, so items appear after this method has queued them.
        /// </summary>
        async Task Load()
        {
            IFileInterface FileInterface = DependencyService.Get<IFileInterface>();
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            string[] FolderList = FileInterface.GetDirectories(this.PathList);
            AllFiles = FileInterface.GetFilesList(this.PathList, 1, DeviceStorageType.SD);


            DataService Service = new DataService();
            ImageHelper IH = new ImageHelper();
            // Load needs a gallery with this exact name in App.ResourceVo.Galleries, because
            // GalleryVo is dereferenced below without a check.
            GalleryVo GalleryVo = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName);

            TotalFilesCount = AllFiles.Count();

            PG.showDialog("Test", "Please wait...Loading your page....", LoadItemCount, TotalFilesCount);

            _IsBusy = true;

            // With PathList ["DCIM", "Camera"] this is the external storage root followed by
            // "/DCIM/Camera"; it is only used to build the Id that is looked up in SelectedFiles.
            String CurrentRootPath = FileInterface.ExternalStorageDirectory() + "/" + string.Join("/", this.PathList.Select(x => x));

            foreach (String id in FolderList)
            {
                // A folder counts as selected only when a saved entry has the same Id, is a
                // folder, and was saved at this same depth, so the same folder chosen at another
                // depth is not matched.
                bool Selected = GalleryVo.SelectedFiles.Any(x => x.Id == id && x.isFolder && x.Index == _Index + 1);
                 
                FileOrFolderSetting FileOrFolderSetting = new FileOrFolderSetting
                {
                    GalleryId = _GalleryId,
                    GalleryName = _GalleryName,
                    Index = _Index + 1,
                    Folder = true,
                    Group = false,
                    Selected = Selected,
                    Name = Utils.GetNameFromPath(id),
                    Id = id,
                    ImgUrl = "Gallery.png",
                    thumbnail = null,
                    PathList = this.PathList,
                    ItemWidth = "100"
                };


                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        FileOrFolderSettings.Add(FileOrFolderSetting);
                    }
                );


            }



            // Groups by year and month of LastModified and sorts by year, newest first;
            // OrderByDescending is stable, so months within one year keep the order in which they
            // first appear in AllFiles.
            var MonthsGrouping = AllFiles.GroupBy(e => new { e.LastModified.Year, e.LastModified.Month }).OrderByDescending(g => g.Key.Year);


            foreach (var monthGroup in MonthsGrouping)
            {

                int year = monthGroup.Key.Year;
                int month = monthGroup.Key.Month;

                // The group key text is "month, year" with a space after the comma, and the same
                // format is parsed back in OpenMonthGroup.
                string groupId = CurrentRootPath + "/" + month + ", " + year;
                // Unlike folders, month groups are matched on Id and the group flag only, without
                // a depth check.
                bool Selected = GalleryVo.SelectedFiles.Any(x => x.Id == groupId && x.isGroup);



                FileOrFolderSetting FileOrFolderSetting = new FileOrFolderSetting
                {
                    GalleryId = _GalleryId,
                    GalleryName = _GalleryName,
                    Index = _Index + 1,
                    Selected = Selected,
                    Folder = false,
                    GroupName = month + ", " + year,
                    Group = true,
                    Name = Utils.GetMonth(month) + "," + year,
                    GId = FileInterface.GetDirectory(this.PathList, DeviceStorageType.SD,"") + "/" + month + ", " + year,
                    Id = FileInterface.GetDirectory(this.PathList, DeviceStorageType.SD, "") + "/" + month + ", " + year,
                    ImgUrl = "",
                    thumbnail = null,
                    PathList = this.PathList,
                    ItemWidth = this.ItemWidth
                };

                 // A stored group thumbnail is tried first; only when none exists are file
                 // thumbnails built.
                 FileOrFolderSetting.thumbnail= Service.GetGroupThumb(FileInterface.GetDirectory(this.PathList.Take(_Index).ToList(), DeviceStorageType.SD, ""), year, month);
                 if (FileOrFolderSetting.thumbnail==null)
                 {
                        // Uses at most the first nine files of the month, each reduced to a 100 by
                        // 100 thumbnail and also kept in the item's Images.
                        foreach (FileVo FileVo in monthGroup.Take(9))
                        {
                        FileVo.thumbnail = FileInterface.GetThumbnailBytes(FileVo.Path, 100, 100);
                        FileOrFolderSetting.Images.Add(FileVo);

                        }

                         // Merges the collected thumbnails with 3 as the second argument; if
                         // merging yields nothing, the item falls back to the bundled
                         // "Gallery.png" image.
                         FileOrFolderSetting.thumbnail = FileInterface.mergeMultiple(FileOrFolderSetting.Images.Select(x => x.thumbnail).ToList(), 3);

                            if (FileOrFolderSetting.thumbnail == null)
                          {
                           FileOrFolderSetting.ImgUrl = "Gallery.png";
                          }


                 }


                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        FileOrFolderSettings.Add(FileOrFolderSetting);
                    }
                );
            }


            // Queued after all the Add calls above, so the dialog is hidden once the queued items
            // have been added.
            Device.BeginInvokeOnMainThread(
                () =>
                {
                    PG.hideDialog();

                }
            );

            _IsBusy = false;
            // Requests a forced full collection after the thumbnail byte arrays have been built.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }

        /// <summary>
        /// The sender is the CachedImage whose BindingContext is the tapped FileOrFolderSetting; a
        /// folder runs its own ShowFolderCommand, anything else is treated as a month group.
        /// </summary>
        protected async void OnTapGestureRecognizerTappedForGroup(object sender, EventArgs args)
        {
            FileOrFolderSetting setting = (FileOrFolderSetting)((CachedImage)sender).BindingContext;
            string id = setting.Id;
            if (setting.Folder)
            {
                setting.ShowFolderCommand.Execute(null);
                return;
            }


            Device.BeginInvokeOnMainThread(
                async () =>
                {
                    await OpenMonthGroup(id);
                }
            );
        }

        /// <summary>
        /// Same routing as the image handler, but for taps on the item's Label.
        /// </summary>
        protected async void OnLabelTapGestureRecognizerTappedForGroup(object sender, EventArgs args)
        {
            FileOrFolderSetting setting = (FileOrFolderSetting)((Label)sender).BindingContext;
            string id = setting.Id;
            if (setting.Folder)
            {
                setting.ShowFolderCommand.Execute(null);
                return;
            }


            Device.BeginInvokeOnMainThread(
              async () =>
              {
                  await OpenMonthGroup(id);
              }
          );


        }

        /// <summary>
        /// Turns a month group's Id back into its month and year and opens the matching page.
        /// </summary>
        private async Task OpenMonthGroup(string id)
        {
            IFileInterface FileInterface = DependencyService.Get<IFileInterface>();
            string RootFolderPath = FileInterface.GetDirectory(this.PathList, DeviceStorageType.SD, "") + "/";
            // Removing the directory prefix leaves "month, year", because group Ids in Load are
            // built from the same GetDirectory call plus "/".
            id = id.Replace(RootFolderPath, "");

            // For "7, <year>" the first piece is "7"; the last piece has a leading space, which
            // Int32.Parse accepts by default. Text without a valid number there makes Parse throw.
            int month = Int32.Parse(id.Split(',').First());
            int year = Int32.Parse(id.Split(',').Last());

            // Navigation happens only when both parsed values are non-zero.
            if (month != 0 && year != 0)
            {
                // At depth 0 the top-level FolderSettingPage is opened. Otherwise
                // FolderSettingPageLevel gets the path, the next depth and the year and month;
                // Take(_Index) is the whole path as long as PathList has not been reassigned since
                // the constructor.
                if (_Index==0)
                  await App.NavPage.PushAsync(new FolderSettingPage(_GalleryId, _GalleryName), false);
                else
                    await App.NavPage.PushAsync(new FolderSettingPageLevel(_GalleryId, _GalleryName, this.PathList.Take(_Index).ToList(), _Index + 1, year, month), false);
            }


        }

        private async Task LoadYear(int value)
        {
            _CurrentYear = value;
            IFileInterface FileInterface = DependencyService.Get<IFileInterface>();
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            GalleryVo GalleryVo = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName);

            TotalFilesCount = AllFiles.Count();

            int startLoadItemCount = LoadItemCount;
            Device.BeginInvokeOnMainThread(
                () =>
                {
                    PG.showDialog("Test", "Please wait...Loading your page....", startLoadItemCount, TotalFilesCount);
                    FileOrFolderSettings.Clear();
                }
                );
            _IsBusy = true;




            var files = AllFiles.Where(x => x.CreationTime.Year == value);

            var MonthsGrouping = files.GroupBy(e => e.CreationTime.Month).Select(g => g);

            foreach (var monthGroup in MonthsGrouping)
            {
                int month = monthGroup.Key;


                FileOrFolderSetting FileOrFolderSetting = new FileOrFolderSetting
                {
                    GalleryId = _GalleryId,
                    GalleryName = _GalleryName,
                    Index = 3,
                    Selected = false,
                    Folder = false,
                    Group = true,
                    Name = Utils.GetMonth(month) + "," + _CurrentYear,
                    Id = month + ", " + _CurrentYear,
                    ImgUrl = "",
                    thumbnail = null,
                     PathList = this.PathList,
                    ItemWidth = this.ItemWidth
                };

                foreach (FileVo FileVo in monthGroup.Take(100))
                {

                    FileVo.thumbnail = FileInterface.GetThumbnailBytes(FileVo.Path, 100, 100);
                    FileOrFolderSetting.Images.Add(FileVo);

                }

                FileOrFolderSetting.thumbnail = FileInterface.mergeMultiple(FileOrFolderSetting.Images.Select(x => x.thumbnail).ToList(), 12);

                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        FileOrFolderSettings.Add(FileOrFolderSetting);
                    }
                );
            }



            Device.BeginInvokeOnMainThread(
             () =>
             {
                 PG.hideDialog();
             }
         );

            _IsBusy = false;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);


        }





        private void refreshScreen(List<FileOrFolderSetting> lst, int startLoadItemCount)
        {
            if (_disappearing)
            {
                FileOrFolderSettings.Clear();
                FileOrFolderSettings = null;
                return;
            }

       

            Device.BeginInvokeOnMainThread(
                () =>
                {

                    foreach (FileOrFolderSetting Item in lst)
                    {

                        FileOrFolderSettings.Add(Item);
                        LoadItemCount++;
                    }

                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                }

            );

        }


        private byte[] FetchImage(FileOrFolderSetting item)
        {

            return DependencyService.Get<IFileInterface>().GetThumbnailBytes(item.Id, item.Name);


        }

        /// <summary>
        /// Removes the first listed item; RemoveAt throws ArgumentOutOfRangeException when the list
        /// is empty.
        /// </summary>
        private void Button_OnClicked(object sender, EventArgs e)
        {
            FileOrFolderSettings.RemoveAt(0);
        }


        /// <summary>
        /// Back navigation is left entirely to the base page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }


        protected override void OnDisappearing()
        {
            // The flag is set before the base handler runs.
            _disappearing = true;

           base.OnDisappearing();


            // Requests a collection once the page has left the screen.
            GC.Collect();

        }
    }
}
