/*
 * Shows one level of a device-storage folder tree (SD card, internal storage, flash drive or the
 * recycle bin) as a paged grid of folder and file tiles, and runs file operations on the shared
 * selection. Each constructor stores the path and storage type, sets the breadcrumb, starts
 * loading, subscribes to MessagingCenter and sets up the buttons. Load or LoadDataTask reads all
 * subfolders and files, then queues the folders and the newest FilesLoadSize files onto
 * FileOrFolderSettings on the main thread. OnItemAppearing pulls later batches through
 * LoadMoreFiles. Selection and cut/copy flags live in LocalService's ResourceVo, and messages keep
 * open pages in step.
 */
using DLToolkit.Forms.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XForms.Classes;
using static XForms.Classes.Resources;
using XForms.Model;
using XForms.ViewModel;
using FormsPopup;
using XForms.DAL;
using XLabs.Platform.Services.Media;

namespace XForms
{
    public partial class FolderSettingPageLevelManager : PopupPage
    {
        /// <summary>
        /// Number of file tiles (folders excluded) added so far. It is the Skip offset for the next
        /// batch, and every full load resets it to 0. With 45 files and a batch size of 20 it goes
        /// 20, 40, 45, and then OnItemAppearing stops asking for more.
        /// </summary>
        private int LoadItemCount = 0;
        /// <summary>
        /// Count of AllFiles from the last full load. Paging stops once LoadItemCount reaches it.
        /// </summary>
        private int TotalFilesCount = 0;
        /// <summary>
        /// Every file matched by the last full load, unsorted. Each batch sorts it by LastModified,
        /// newest first, and takes its slice of that order.
        /// </summary>
        private List<FileVo> AllFiles = null;
        /// <summary>
        /// True from the start of a load until its queued main-thread work finishes.
        /// OnItemAppearing ignores scrolling while it is set.
        /// </summary>
        private bool _IsBusy = false;
        /// <summary>
        /// Set by OnDisappearing and cleared at the start of LoadData and LoadDataTask. The
        /// tile-adding loops break when it is true, so a page that has closed stops filling its
        /// list.
        /// </summary>
        private bool _disappearing = false;
        private bool _loadcomplete = false;
        /// <summary>
        /// OnItemAppearing skips paging while this is true. refreshScreen sets it for the length of
        /// its main-thread append.
        /// </summary>
        private bool refreshing = false;
        private string _ItemWidth = string.Empty;
        /// <summary>
        /// Year and month filter, set only by the month constructor. When both are non-zero, a load
        /// keeps just the files whose LastModified falls in that year and month; 0 means no filter.
        /// </summary>
        private int _CurrentYear = 0;
        private int _CurrentMonth = 0;


        /// <summary>
        /// Folder names from the storage root down to the shown folder. pathListAdjust can trim its
        /// last entry, so it runs before the list is handed to IFileInterface.
        /// </summary>
        public List<string> PathList { get; set; }
        public string ItemWidth { get; set; }
        /// <summary>
        /// Tiles bound to the grid by the XAML: folders first, then files added in batches.
        /// </summary>
        public ObservableCollection<FileOrFolderSetting> FileOrFolderSettings { get; set; }

        /// <summary>
        /// Depth of this page in the folder navigation. It is compared with FileVo.Index when
        /// restoring selection, and with message arguments so that only the matching page opens the
        /// rename or info popup. pathListAdjust also compares it with PathList.Count.
        /// </summary>
        private int Index = 0;
        /// <summary>
        /// When true, loads pass the search text and the dtFrom-to-dtTo date range to GetFilesList.
        /// popSearchOk sets it and clearSearch clears it.
        /// </summary>
        private bool filter = false;
        /// <summary>
        /// Root of a flash drive. The flash-drive overloads of IFileInterface receive it alongside
        /// PathList.
        /// </summary>
        string driveRoot = string.Empty;
        DeviceStorageType _deviceStorageType = DeviceStorageType.SD;

        /// <summary>
        /// Created in Initial and used by btnAdd_OnClicked to take or pick a picture.
        /// </summary>
        XForms.ViewModel.CameraViewModel cameraOps;
        /// <summary>
        /// Opens a level with no date filter and shows the loading dialog, which Load hides once
        /// its first batch is on screen. FlowListView.Init runs before InitializeComponent builds
        /// the XAML controls. BindingContext is this page, so the XAML binds to
        /// FileOrFolderSettings and ItemWidth.
        /// </summary>
        public FolderSettingPageLevelManager(
            List<string> _PathList, int _Index,
            DeviceStorageType deviceStorageType,
            string DriveRoot)
        {
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            PG.showDialog("Test", "Loading....");
            PathList = _PathList;
            driveRoot = DriveRoot;
            _deviceStorageType = deviceStorageType;
            FileOrFolderSettings = new ObservableCollection<FileOrFolderSetting>();
            Index = _Index;
            FlowListView.Init();

            this.InitializeComponent();

            this.BindingContext = this;

            // The plain prefix is replaced by the storage-type branches below. For PathList
            // ["DCIM","Camera"] on an SD card, the breadcrumb reads "Device Storage(SD card) -
            // DCIM->Camera". Any other storage type keeps "Device Storage - ".
            breadcrumbs.Text = "Device Storage - " + string.Join("->", PathList);
            if (_deviceStorageType == DeviceStorageType.SD)
            {
                breadcrumbs.Text = "Device Storage(SD card) - " + string.Join("->", PathList);
            }
            else if (_deviceStorageType == DeviceStorageType.Internal)
            {
                breadcrumbs.Text = "Device Storage(Internal) - " + string.Join("->", PathList);
            }
            else if (_deviceStorageType == DeviceStorageType.FlashDrive)
            {
                breadcrumbs.Text = "Device Storage(Flash Drive) - " + string.Join("->", PathList);
            }
            // LoadData returns at its first await while Load runs on a worker thread, so tiles
            // arrive after the constructor ends. refreshDevice and Initial run meanwhile on this
            // thread.
            LoadData();
            refreshDevice();
            Initial();
        }
        /// <summary>
        /// Variant chosen by the extra bool, whose value is not read. Fields are set here, but the
        /// breadcrumb, loading, subscriptions and button setup are queued to the main thread.
        /// Loading goes through LoadDataTask, which runs inside that queued action and shows no
        /// loading dialog.
        /// </summary>
        public FolderSettingPageLevelManager(List<string> _PathList, int _Index, DeviceStorageType deviceStorageType, string DriveRoot, bool task)
        {
            PathList = _PathList;
            driveRoot = DriveRoot;
            _deviceStorageType = deviceStorageType;
            FileOrFolderSettings = new ObservableCollection<FileOrFolderSetting>();
            Index = _Index;
            FlowListView.Init();

            this.InitializeComponent();

            this.BindingContext = this;

            Device.BeginInvokeOnMainThread(() =>
            {
                IProgressInterface PG = DependencyService.Get<IProgressInterface>();
                // The page is re-initialized when the initializer's ParentPage has no content yet.
                if (getPopupPageInitializer().ParentPage.Content == null)
                    ReInitialize();
                breadcrumbs.Text = "Device Storage - " + string.Join("->", PathList);
                if (_deviceStorageType == DeviceStorageType.SD)
                {
                    breadcrumbs.Text = "Device Storage(SD card) - " + string.Join("->", PathList);
                }
                else if (_deviceStorageType == DeviceStorageType.Internal)
                {
                    breadcrumbs.Text = "Device Storage(Internal) - " + string.Join("->", PathList);
                }
                else if (_deviceStorageType == DeviceStorageType.FlashDrive)
                {
                    breadcrumbs.Text = "Device Storage(Flash Drive) - " + string.Join("->", PathList);
                }
                LoadDataTask();
                refreshDevice();
                Initial();
            });
        }
        /// <summary>
        /// Opens a level filtered to one month. Year and month are stored before loading so that
        /// Load keeps only files last modified in that month.
        /// </summary>
        public FolderSettingPageLevelManager(List<string> _PathList, int _Index, DeviceStorageType deviceStorageType, int year, int month, string DriveRoot)
        {
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            PG.showDialog("Test", "Loading....");
            PathList = _PathList;
            driveRoot = DriveRoot;
            _deviceStorageType = deviceStorageType;
            Index = _Index;
            _CurrentYear = year;
            _CurrentMonth = month;
            FileOrFolderSettings = new ObservableCollection<FileOrFolderSetting>();
            FlowListView.Init();

            this.InitializeComponent();

            this.BindingContext = this;

            // Unlike the other constructors, the breadcrumb uses the enum name and " - "
            // separators, and ends with Utils.GetMonth's text for the month, a comma and the year.
            breadcrumbs.Text = "Device Storage " + deviceStorageType + " - " + string.Join(" - ", PathList) + " - " + XForms.Classes.Utils.GetMonth(month) + ", " + year;
            LoadData();
            refreshDevice();
            Initial();
        }
        /// <summary>
        /// Finishes setup after loading has started. On the recycle bin it clears the shared
        /// selection and leaves only the Empty button. It then shows the current cut and copy
        /// counts and creates the camera helper.
        /// </summary>
        void Initial()
        {
            // Matches a single-entry path regardless of case, so "Recycle Bin" and "recycle bin"
            // both count. trash_OnClicked and empty_OnClicked compare the exact text "Recycle
            // Bin".
            if (this.PathList.Count == 1 && this.PathList.FirstOrDefault().ToLower() == "recycle bin")
            {
                // refresh resets the shared selection and cut/copy flags, so the bin opens with
                // nothing selected.
                refresh();
                btnEmpty.IsEnabled = true;
                btnAdd.IsEnabled = false;
                btnZip.IsEnabled = false;
                btnShare.IsEnabled = false;
                btnMore.IsEnabled = false;
                btnEmpty.IsVisible = true;
                btnAdd.IsVisible = false;
                btnZip.IsVisible = false;
                btnShare.IsVisible = false;
                btnMore.IsVisible = false;
            }

            ResourceVo ResourceVo = LocalService.GetResourceVo();
            // Counts come from the shared ResourceVo, so a cut or copy made on another page shows
            // here. A count of 0 shows as empty text rather than "0".
            int cutCount = ResourceVo.SelectedFiles.Where(x => x.Cut).Count();
            int copyCount = ResourceVo.SelectedFiles.Where(x => x.Copied).Count();
            btnCut.Text = cutCount > 0 ? cutCount.ToString() : "";
            btnCopy.Text = copyCount > 0 ? copyCount.ToString() : "";

            cameraOps = new XForms.ViewModel.CameraViewModel();
        }
        /// <summary>
        /// Subscribes this page to messages sent by pages of this type, then sets
        /// App.isFolderLevelManagerRegistered. The sender type is FolderSettingPageLevelManager, so
        /// a message from any instance, this one included, reaches every subscribed instance.
        /// </summary>
        void refreshDevice()
        {
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            // After a move or delete, removes each tile whose Id matches a selected FileVo.
            // FirstOrDefault gives null for an Id not shown here, and Remove(null) then just
            // returns false.
            MessagingCenter.Subscribe<FolderSettingPageLevelManager, string>(this, "reload", (sender, arg) =>
            {
                foreach (FileVo f in LocalService.GetResourceVo().SelectedFiles)
                {
                    FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id));
                }
            });
            // Unchecks every tile here whenever any page calls refresh.
            MessagingCenter.Subscribe<FolderSettingPageLevelManager, string>(this, "refreshDeviceMgr", (sender, arg) =>
            {
                foreach (FileOrFolderSetting f in FileOrFolderSettings)
                {
                    f.Selected = false;
                }
            });
            // Recomputes the cut and copy badges from the shared ResourceVo after any page changes
            // the flags.
            MessagingCenter.Subscribe<FolderSettingPageLevelManager, string>(this, "setCutCopyCountDeviceMgr", (sender, arg) =>
            {
                ResourceVo ResourceVo = LocalService.GetResourceVo();
                int cutCount = ResourceVo.SelectedFiles.Where(x => x.Cut).Count();
                int copyCount = ResourceVo.SelectedFiles.Where(x => x.Copied).Count();
                btnCut.Text = cutCount > 0 ? cutCount.ToString() : "";
                btnCopy.Text = copyCount > 0 ? copyCount.ToString() : "";
            });
            // Rename requests come from a FileOrFolderSetting, and only the page whose Index
            // matches the tile's Index fills and opens popup2. isFolder.Text receives
            // bool.ToString, "True" or "False", which popRenameOk_OnClicked compares against.
            MessagingCenter.Subscribe<FileOrFolderSetting, FileOrFolderSetting>(this, "popRenameDeviceMgr", (sender, arg) =>
            {
                if (arg.Index == Index)
                {
                    fName.Text = Utils.GetNameFromPath(arg.Id);
                    folderNameEntry_.Text = fName.Text;
                    isFolder.Text = arg.Folder.ToString();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        popup2.Show();
                    });
                }
            });
            // Reads folder or file details before the Index check; then only the page at the
            // tile's level fills and opens popup3.
            MessagingCenter.Subscribe<FileOrFolderSetting, FileOrFolderSetting>(this, "popinfoDeviceMgr", (sender, arg) =>
            {
                IFileInterface FI = DependencyService.Get<IFileInterface>();
                FileVo directory;
                if (arg.Folder)
                {
                    directory = FI.GetDirectoryInfo(arg.Id);
                }
                else
                {
                    directory = FI.GetFileInfo(arg.Id);
                }
                if (arg.Index == Index)
                {
                    info_Name.Text = directory.Name;
                    // Folders show no size; files show their byte count followed by " bytes".
                    info_Size.Text = arg.Folder ? "" : directory.Size.ToString() + " bytes";
                    info_Lastmodified.Text = directory.LastModified.ToString();
                    info_Path.Text = directory.Id;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        popup3.Show();
                    });
                }
            });
            App.isFolderLevelManagerRegistered = true;
        }

        private async void onScrolled()
        {
           
        }

        /// <summary>
        /// Pages by watching the last tile in the grid. When it becomes visible and no load is
        /// pending, LoadMoreFiles runs on a worker thread to queue the next batch of files.
        /// </summary>
        private async void OnItemAppearing(object Sender, ItemVisibilityEventArgs e)
        {
            var item = e.Item;
            var lst = ((FlowListView)Sender).ItemsSource as IList;
            if (!this._IsBusy && lst != null)
            {
                if (e.Item == lst[Math.Max(lst.Count - 1, 0)])
                {
                    // Stops once every file of AllFiles has been added.
                    if (this.refreshing || LoadItemCount >= TotalFilesCount)
                        return;
                    await Task.Run(() => LoadMoreFiles());
                    // LoadMoreFiles only queues its batch, so this can run before the batch
                    // appears. The queued work hides the dialog again when it finishes.
                    IProgressInterface PG = DependencyService.Get<IProgressInterface>();
                    PG.hideDialog();
                }
            }
        }
        private async void LoadFiles()
        {
            await Task.Run(() => Load());
        }
        /// <summary>
        /// Synchronous counterpart of Load, used by the task constructor on the main thread. It
        /// builds the folder tiles and the first file batch the same way, with two differences: it
        /// also stops the folder loop when the page disappears, and it does not hide the progress
        /// dialog.
        /// </summary>
        private void LoadDataTask()
        {
            _disappearing = false;
            ItemWidth = "80";
            // Trim PathList first so the directory and file queries see this folder's path.
            pathListAdjust();
            DataService DS = new DataService();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            string[] directories;
            // Flash drives pass driveRoot with the path; other storage types pass PathList alone.
            if (_deviceStorageType == DeviceStorageType.FlashDrive)
            {
                directories = FI.GetDirectories(PathList, driveRoot);
            }
            else
            {
                directories = FI.GetDirectories(PathList);
            }
            // The month filter takes priority over the search filter: with both set, only the year
            // and month apply. This branch passes driveRoot for every storage type and filters in
            // memory by LastModified.
            if (_CurrentYear != 0 && _CurrentMonth != 0)
            {
                AllFiles = FI.GetFilesList(PathList, 1, _deviceStorageType, driveRoot).Where(x => x.LastModified.Year == _CurrentYear && x.LastModified.Month == _CurrentMonth).ToList();
            }
            else if (filter)
            {
                // Search mode passes the trimmed search text (empty when the entry is null) plus
                // the dates from dtFrom and dtTo.
                if (_deviceStorageType == DeviceStorageType.FlashDrive)
                {
                    AllFiles = FI.GetFilesList(PathList, 1, _deviceStorageType,
                           (searchEntry.Text != null ? searchEntry.Text.Trim() : string.Empty), dtFrom.Date, dtTo.Date, driveRoot);
                }
                else
                {
                    AllFiles = FI.GetFilesList(PathList, 1, _deviceStorageType,
                         (searchEntry.Text != null ? searchEntry.Text.Trim() : string.Empty), dtFrom.Date, dtTo.Date);
                }
            }
            else
            {
                if (_deviceStorageType == DeviceStorageType.FlashDrive)
                {
                    AllFiles = FI.GetFilesList(PathList, 1, _deviceStorageType, driveRoot);
                }
                else
                {
                    AllFiles = FI.GetFilesList(PathList, 1, _deviceStorageType);
                }

            }

            ResourceVo Resource = LocalService.GetResourceVo();
            // Reset paging so that the next batch starts again from the newest file.
            TotalFilesCount = AllFiles.Count();
            LoadItemCount = 0;
            _IsBusy = true;
            // The clear is queued on the main thread ahead of the tile adds below.
            Device.BeginInvokeOnMainThread(() =>
           {
               FileOrFolderSettings.Clear();
           });

            foreach (var d in directories)
            {
                // A folder shows as selected only if the shared selection holds the same path,
                // marked as a folder, at this page's Index.
                bool isSelected = Resource.SelectedFiles.Any(x => x.Id == d && x.isFolder && x.Index == Index);
                // Folder tiles use a fixed gallery icon, a height of 140 with an 80-high image,
                // and the name shortened by GetAbbrTitle.
                var FileOrFolderSetting = new FileOrFolderSetting
                {
                    Index = Index,
                    Folder = true,
                    Selected = isSelected,
                    Name = XForms.Classes.Utils.GetAbbrTitle(Utils.GetNameFromPath(d)),
                    Id = d,
                    ImgUrl = "Gallery.png",
                    PathList = PathList,
                    ItemWidth = ItemWidth,
                    ItemHeight = "140",
                    ImageHeight = "80",
                    FlashDriveRoot = driveRoot,
                    StorageType = _deviceStorageType
                };

                // Checked after the tile is built, so once the page disappears the current
                // folder's tile and all later ones are dropped.
                if (_disappearing)
                    break;

                Device.BeginInvokeOnMainThread(() =>
                {
                    FileOrFolderSettings.Add(FileOrFolderSetting);
                });
            }

            refreshing = false;
            var description = string.Empty;

            Device.BeginInvokeOnMainThread(() =>
           {


               // The first batch is the newest FilesLoadSize files by LastModified. Fewer are
               // added when AllFiles is smaller, and none when it is empty.
               foreach (var f in AllFiles.OrderByDescending(x => x.LastModified).Take(FilesLoadSize))
               {
                   if (_disappearing)
                       break;

                   bool isSelected = Resource.SelectedFiles.Any(x => x.Id == f.Id && !x.isFolder && x.Index == Index);

                   // Thumbnail rule: flash-drive files use the flash-drive thumbnail URL. At Index
                   // 1, inside a folder named ".SKY_THUMB" in any case, the file path itself is
                   // the image. Otherwise GetThumbImageUrlFromPath is used. ImageHeight drops to
                   // 30 when IsImageDefaultFromPath is true.
                   FileOrFolderSetting FileOrFolderSetting = new FileOrFolderSetting
                   {
                       Index = Index,
                       Folder = false,
                       Selected = isSelected,
                       Name = XForms.Classes.Utils.GetAbbrTitle(f.Name),
                       Id = f.Id,
                       ImgUrl = _deviceStorageType == DeviceStorageType.FlashDrive ? XForms.Classes.Utils.GetFlashdriveThumbImageUrlFromPath(f.Id) : Index == 1 && (PathList.Count() > 0 && PathList.Last().ToUpper() == ".SKY_THUMB") ? f.Id : XForms.Classes.Utils.GetThumbImageUrlFromPath(f.Id),
                       PathList = PathList,
                       ItemWidth = ItemWidth,
                       ItemHeight = "120",
                       ImageHeight = XForms.Classes.Utils.IsImageDefaultFromPath(f.Id) ? "30" : "80",
                       StorageType = _deviceStorageType
                   };
                   FileOrFolderSettings.Add(FileOrFolderSetting);
                   LoadItemCount++;
               }
               // Cleared only once the batch is on screen, which lets OnItemAppearing page again.
               _IsBusy = false;
               _loadcomplete = true;
           });
            // Forces a full collection of every generation once the load work is queued.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }
        /// <summary>
        /// Full-reload entry point used by the constructors and after file operations. It clears
        /// the disappearing flag, sets the tile width, and runs Load on a worker thread. Because it
        /// is async void, callers carry on without waiting for the tiles.
        /// </summary>
        private async void LoadData()
        {

            _disappearing = false;
            ItemWidth = "80";
            await Task.Run(() => Load());
        }
        protected override void OnAppearing()
        {
        }
        /// <summary>
        /// Queues the next batch of up to FilesLoadSize files, continuing the newest-first order
        /// from LoadItemCount. It contains no await, so it completes as soon as the work is posted
        /// to the main thread.
        /// </summary>
        private async Task LoadMoreFiles()
        {
            _IsBusy = true;
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            ResourceVo Resource = App.ResourceVo;
            _loadcomplete = false;
            // The dialog is shown and work queued only while files remain; OnItemAppearing has
            // already returned when the counts are equal.
            if (TotalFilesCount > LoadItemCount)
            {
                PG.showDialog("Test", "Loading more....");
                var files = new List<FileOrFolderSetting>();
                refreshing = false;
                IFileInterface FI = DependencyService.Get<IFileInterface>();
                var newloadItemCount = LoadItemCount;
                Device.BeginInvokeOnMainThread(() =>
               {


            // Skip receives LoadItemCount when the loop starts, before the loop raises it, so the
            // slice is fixed. With 45 files, a batch size of 20 and LoadItemCount at 20, this adds
            // files 21 to 40 and LoadItemCount ends at 40.
            foreach (var f in AllFiles.OrderByDescending(x => x.LastModified).Skip(LoadItemCount).Take(FilesLoadSize))
           {
           if (_disappearing)
               break;
                bool isSelected = Resource.SelectedFiles.Any(x => x.Id == f.Id && !x.isFolder && x.Index == Index);


           // Built with the same thumbnail and height rules as the first batch in Load.
           FileOrFolderSetting FileOrFolderSetting = new FileOrFolderSetting
           {
               Index = Index,
               Folder = false,
               Selected = isSelected,
               Name = XForms.Classes.Utils.GetAbbrTitle(f.Name),
               Id = f.Id,
               ImgUrl = _deviceStorageType == DeviceStorageType.FlashDrive ? XForms.Classes.Utils.GetFlashdriveThumbImageUrlFromPath(f.Id) : (PathList.Count() > 0 && PathList.Last().ToUpper() == ".SKY_THUMB" && Index == 1) ? f.Id : XForms.Classes.Utils.GetThumbImageUrlFromPath(f.Id),
               PathList = PathList,
               ItemWidth = ItemWidth,
               ItemHeight = "120",
               ImageHeight = XForms.Classes.Utils.IsImageDefaultFromPath(f.Id) ? "30" : "80",
               StorageType = _deviceStorageType
           };
                   FileOrFolderSettings.Add(FileOrFolderSetting);
                   LoadItemCount++;
           }
           _IsBusy = false;
           _loadcomplete = true;
           PG.hideDialog();
       });
            }
        }

        /// <summary>
        /// Reads the current folder's subfolders and files on the calling thread (a worker thread
        /// when started through LoadData). It then queues the UI changes: a clear, one add per
        /// folder, and one batch of up to FilesLoadSize newest files. It ends by hiding the
        /// progress dialog shown by the constructor or an action.
        /// </summary>
        private async Task Load()
        {
            pathListAdjust();
            DataService DS = new DataService();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            string[] directories;
            if (_deviceStorageType == DeviceStorageType.FlashDrive)
            {
                directories = FI.GetDirectories(PathList, driveRoot);
            }
            else
            {
                directories = FI.GetDirectories(PathList);
            }
            if (_CurrentYear != 0 && _CurrentMonth != 0)
            {
                AllFiles = FI.GetFilesList(PathList, 1, _deviceStorageType, driveRoot).Where(x => x.LastModified.Year == _CurrentYear && x.LastModified.Month == _CurrentMonth).ToList();
            }
            else if (filter)
            {
                if (_deviceStorageType == DeviceStorageType.FlashDrive)
                {
                    AllFiles = FI.GetFilesList(PathList, 1, _deviceStorageType,
                           (searchEntry.Text != null ? searchEntry.Text.Trim() : string.Empty), dtFrom.Date, dtTo.Date, driveRoot);
                }
                else
                {
                    AllFiles = FI.GetFilesList(PathList, 1, _deviceStorageType,
                         (searchEntry.Text != null ? searchEntry.Text.Trim() : string.Empty), dtFrom.Date, dtTo.Date);
                }
            }
            else
            {
                if (_deviceStorageType == DeviceStorageType.FlashDrive)
                {
                    AllFiles = FI.GetFilesList(PathList, 1, _deviceStorageType, driveRoot);
                }
                else
                {
                    AllFiles = FI.GetFilesList(PathList, 1, _deviceStorageType);
                }
            }
            ResourceVo Resource = LocalService.GetResourceVo();
            TotalFilesCount = AllFiles.Count();
            LoadItemCount = 0;
            _IsBusy = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                FileOrFolderSettings.Clear();
            });

            // Folder tiles are all queued without a disappearing check; only the file batch stops
            // early.
            foreach (var d in directories)
            {
                bool isSelected = Resource.SelectedFiles.Any(x => x.Id == d && x.isFolder && x.Index == Index);
                var FileOrFolderSetting = new FileOrFolderSetting
                {
                    Index = Index,
                    Folder = true,
                    Selected = isSelected,
                    Name = XForms.Classes.Utils.GetAbbrTitle(Utils.GetNameFromPath(d)),
                    Id = d,
                    ImgUrl = "Gallery.png",
                    PathList = PathList,
                    ItemWidth = ItemWidth,
                    ItemHeight = "140",
                    ImageHeight = "80",
                    FlashDriveRoot = driveRoot,
                    StorageType = _deviceStorageType
                };
                Device.BeginInvokeOnMainThread(() =>
                {
                    FileOrFolderSettings.Add(FileOrFolderSetting);
                });
            }
            refreshing = false;
            var description = string.Empty;

            Device.BeginInvokeOnMainThread(() =>
            {
                foreach (var f in AllFiles.OrderByDescending(x => x.LastModified).Take(FilesLoadSize))
                {
                    if (_disappearing)
                        break;

                    bool isSelected = Resource.SelectedFiles.Any(x => x.Id == f.Id && !x.isFolder && x.Index == Index);
                    FileOrFolderSetting FileOrFolderSetting;
                    // Produces the same tiles as LoadDataTask and LoadMoreFiles, with the
                    // flash-drive thumbnail choice written as two branches.
                    if (_deviceStorageType == DeviceStorageType.FlashDrive)
                    {
                        FileOrFolderSetting = new FileOrFolderSetting
                        {
                            Index = Index,
                            Folder = false,
                            Selected = isSelected,
                            Name = XForms.Classes.Utils.GetAbbrTitle(f.Name),
                            Id = f.Id,
                            ImgUrl = XForms.Classes.Utils.GetFlashdriveThumbImageUrlFromPath(f.Id),
                            PathList = PathList,
                            ItemWidth = ItemWidth,
                            ItemHeight = "120",
                            ImageHeight = XForms.Classes.Utils.IsImageDefaultFromPath(f.Id) ? "30" : "80",
                            StorageType = _deviceStorageType
                        };
                    }
                    else
                    {
                        FileOrFolderSetting = new FileOrFolderSetting
                        {
                            Index = Index,
                            Folder = false,
                            Selected = isSelected,
                            Name = XForms.Classes.Utils.GetAbbrTitle(f.Name),
                            Id = f.Id,
                            ImgUrl = Index == 1 && (PathList.Count() > 0 && PathList.Last().ToUpper() == ".SKY_THUMB") ? f.Id : XForms.Classes.Utils.GetThumbImageUrlFromPath(f.Id),
                            PathList = PathList,
                            ItemWidth = ItemWidth,
                            ItemHeight = "120",
                            ImageHeight = XForms.Classes.Utils.IsImageDefaultFromPath(f.Id) ? "30" : "80",
                            StorageType = _deviceStorageType
                        };
                    }
                    FileOrFolderSettings.Add(FileOrFolderSetting);
                    LoadItemCount++;
                }
                _IsBusy = false;
                _loadcomplete = true;
                // Hides the dialog once the first batch has been added.
                PG.hideDialog();
            });
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }
        /// <summary>
        /// Appends prepared tiles on the main thread and counts each toward LoadItemCount.
        /// refreshing stays true until the append ends, which keeps OnItemAppearing from paging
        /// meanwhile.
        /// </summary>
        private void refreshScreen(List<FileOrFolderSetting> lst, int startLoadItemCount)
        {
            refreshing = true;

            Device.BeginInvokeOnMainThread(() =>
            {
                foreach (FileOrFolderSetting ff in lst)
                {
                    FileOrFolderSettings.Add(ff);
                    LoadItemCount++;
                }
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                refreshing = false;
            });
        }

        /// <summary>
        /// Returns thumbnail bytes for a tile, looked up by its path and name through
        /// IFileInterface.
        /// </summary>
        private byte[] FetchImage(FileOrFolderSetting item)
        {
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            return FI.GetThumbnailBytes(item.Id, item.Name);
        }

        private void Button_OnClicked(object sender, EventArgs e)
        {
            this.FileOrFolderSettings[0].ItemWidth = "300";
            this.FileOrFolderSettings[1].ItemWidth = "300";
        }
        /// <summary>
        /// Marks every selected file and folder as cut and clears any copy flag, so the whole
        /// selection shares one mode for paste_OnClicked. The flags are saved back to LocalService,
        /// and the message lets the other pages update their badges.
        /// </summary>
        void cut_OnClicked(object sender, EventArgs e)
        {
            pathListAdjust();
            ResourceVo ResourceVo = LocalService.GetResourceVo();
            foreach (FileVo f in ResourceVo.SelectedFiles)
            {
                f.Copied = false;
                f.Cut = true;
            }
            int cutCount = ResourceVo.SelectedFiles.Where(x => x.Cut).Count();
            btnCut.Text = cutCount > 0 ? cutCount.ToString() : "";
            btnCopy.Text = "";

            LocalService.SetResourceVo(ResourceVo);
            MessagingCenter.Send<FolderSettingPageLevelManager, string>(this, "setCutCopyCountDeviceMgr", "setCutCopyCount");
        }

        /// <summary>
        /// Counterpart of cut_OnClicked: the whole selection becomes copied and the cut badge is
        /// cleared.
        /// </summary>
        void copy_OnClicked(object sender, EventArgs e)
        {
            pathListAdjust();
            ResourceVo ResourceVo = LocalService.GetResourceVo();
            foreach (FileVo f in ResourceVo.SelectedFiles)
            {
                f.Copied = true;
                f.Cut = false;
            }
            int copyCount = ResourceVo.SelectedFiles.Where(x => x.Copied).Count();
            btnCopy.Text = copyCount > 0 ? copyCount.ToString() : "";
            btnCut.Text = "";
            LocalService.SetResourceVo(ResourceVo);
            MessagingCenter.Send<FolderSettingPageLevelManager, string>(this, "setCutCopyCountDeviceMgr", "setCutCopyCount");
        }

        /// <summary>
        /// Pastes into this folder, with the first selected file deciding the mode for the whole
        /// selection. Cut moves everything and broadcasts reload so every page drops the moved
        /// tiles; Copied copies everything. Afterwards refresh clears the selection and flags, and
        /// LoadData rebuilds this folder.
        /// </summary>
        void paste_OnClicked(object sender, EventArgs e)
        {
            pathListAdjust();
            ResourceVo ResourceVo = LocalService.GetResourceVo();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            // Nothing is moved or copied unless at least one selected file is cut or copied;
            // refresh and the reload still run either way.
            if (ResourceVo.SelectedFiles.Where(x => x.Copied || x.Cut).Count() > 0)
            {
                FileVo first = ResourceVo.SelectedFiles.First();
                if (first.Cut)
                {
                    PG.showDialog("Test", "Processing....");
                    FI.Move(ResourceVo.SelectedFiles, PathList, _deviceStorageType, driveRoot);
                    MessagingCenter.Send<FolderSettingPageLevelManager, string>(this, "reload", "reload_cut");
                }
                else if (first.Copied)
                {
                    PG.showDialog("Test", "Processing....");
                    FI.Copy(ResourceVo.SelectedFiles, PathList, _deviceStorageType, driveRoot);
                }
                PG.hideDialog();
            }
            refresh();
            LoadData();
        }

        async void trash_OnClicked(object sender, EventArgs e)
        {
            pathListAdjust();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            ResourceVo ResourceVo = LocalService.GetResourceVo();
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            if (ResourceVo.SelectedFiles.Count == 0)
            {
                FI.ShowDialog("Alert", "no files selected.");
                return;
            }
            // Inside the recycle bin, deleting is permanent and unprompted; the true argument is
            // the one the action sheet below uses for permanent deletion.
            if (PathList.FirstOrDefault() == "Recycle Bin")
            {
                foreach (FileVo f in ResourceVo.SelectedFiles)
                {
                    if (f.isFolder)
                    {
                        if (FI.DeleteFolder(f.Id, true))
                        {
                            // A tile is removed only when the delete call reports success, so
                            // items that fail stay visible.
                            FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id && x.Folder));
                        }
                    }
                    else
                    {
                        if (FI.DeleteFile(f.Id, true))
                        {
                            FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id && !x.Folder));
                        }
                    }
                }
                refresh();
            }
            else
            {
                // Choosing Cancel or dismissing the sheet matches neither branch and changes
                // nothing.
                string action = await (App.NavPage.DisplayActionSheet("", "Cancel", "", "Move it to Recycle Bin", "Delete the files Permanently"));
                if (action == "Delete the files Permanently")
                {
                    foreach (FileVo f in ResourceVo.SelectedFiles)
                    {
                        if (f.isFolder)
                        {
                            if (FI.DeleteFolder(f.Id, true))
                            {
                                FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id && x.Folder));
                            }
                        }
                        else
                        {
                            if (FI.DeleteFile(f.Id, true))
                            {
                                FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id && !x.Folder));
                            }
                        }
                    }
                    // Other pages drop the same tiles through their reload subscription.
                    MessagingCenter.Send<FolderSettingPageLevelManager, string>(this, "reload", "reload_trash");
                    refresh();
                }
                else if (action == "Move it to Recycle Bin")
                {
                    // Passing false is the path chosen by "Move it to Recycle Bin".
                    foreach (FileVo f in ResourceVo.SelectedFiles)
                    {
                        if (f.isFolder)
                        {
                            if (FI.DeleteFolder(f.Id, false))
                            {
                                FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id && x.Folder));
                            }
                        }
                        else
                        {
                            if (FI.DeleteFile(f.Id, false))
                            {
                                FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id && !x.Folder));
                            }
                        }
                    }
                    MessagingCenter.Send<FolderSettingPageLevelManager, string>(this, "reload", "reload_trash");
                    refresh();
                }
            }
        }

        void refresh_OnClicked(object sender, EventArgs e)
        {
            refresh();
        }

        /// <summary>
        /// Clears the selection everywhere. LocalService.RefreshDeviceMgr resets the shared
        /// ResourceVo, the local tiles are unchecked, and the two messages make every subscribed
        /// page recompute its badges and uncheck its tiles. The badges here are blanked last, after
        /// the message handlers have run.
        /// </summary>
        void refresh()
        {
            LocalService.RefreshDeviceMgr(LocalService.GetResourceVo());
            foreach (FileOrFolderSetting f in FileOrFolderSettings)
            {
                f.Selected = false;
            }
            MessagingCenter.Send<FolderSettingPageLevelManager, string>(this, "setCutCopyCountDeviceMgr", "setCutCopyCount");
            MessagingCenter.Send<FolderSettingPageLevelManager, string>(this, "refreshDeviceMgr", "refresh");
            btnCopy.Text = "";
            btnCut.Text = "";
        }

        /// <summary>
        /// Empties the recycle bin, always addressed as the SD path "Recycle Bin" with an empty
        /// drive root, whatever this page's storage type. The list is reloaded only when this page
        /// shows the bin.
        /// </summary>
        void empty_OnClicked(object sender, EventArgs e)
        {
            pathListAdjust();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            List<String> _BinList = new List<string>();
            _BinList.Add("Recycle Bin");
            FI.EmptyFolder(_BinList, DeviceStorageType.SD, string.Empty);
            if (PathList.FirstOrDefault() == "Recycle Bin")
            {
                LoadData();
            }
        }

        async void btnShare_OnClicked(object sender, EventArgs e)
        {
            pathListAdjust();
            ResourceVo ResourceVo = LocalService.GetResourceVo();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            if (ResourceVo.SelectedFiles.Count == 0)
            {
                FI.ShowDialog("Alert", "no files selected.");
                return;
            }
            if (ResourceVo.SelectedFiles.Count > 0)
            {
                // Only files are shared; selected folders are left out.
                FI.Share("Share", ResourceVo.SelectedFiles.Where(x => !x.isFolder).Select(x => x.Id).ToList());
            }
        }

        /// <summary>
        /// Runs one of four actions on the selection. Create Gallery opens the image-merge popup.
        /// Create Thumbnail and Create PDF from Photos work on the selected images on a worker
        /// thread. Combine PDF joins the selected .pdf files on the calling thread. After a
        /// successful action the folder reloads and the shared selection is cleared.
        /// </summary>
        async void btnMore_OnClicked(object sender, EventArgs e)
        {
            pathListAdjust();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            ResourceVo ResourceVo = LocalService.GetResourceVo();
            if (ResourceVo.SelectedFiles.Count == 0)
            {
                FI.ShowDialog("Alert", "no files selected.");
                return;
            }
            string action = await (App.NavPage.DisplayActionSheet("", "Cancel", "", "Create Thumbnail", "Create Gallery", "Combine PDF", "Create PDF from Photos"));
            if (action == "Create Gallery")
            {
                // Clear the popup's previous validation message before it is shown.
                messageLabelcombinePhotos.Text = "";
                IEnumerable<FileVo> ImagesList = ResourceVo.SelectedFiles.Where(x => Utils.IsImage(x.Id));
                if (ImagesList.Count() > 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {

                        popup6.Show();
                    });
                }
                else
                {
                    FI.ShowDialog("Alert", "no Image files selected.");
                }
            }
            else if (action == "Create Thumbnail")
            {
                IEnumerable<FileVo> ImagesList = ResourceVo.SelectedFiles.Where(x => Utils.IsImage(x.Id));
                PG.showDialog("Test", "Processing....");
                // The image check runs inside the worker task, so a selection with no images still
                // shows the progress dialog before the alert.
                await Task.Run(() =>
                {
                    if (ImagesList.Count() > 0)
                    {
                        FileVo FileDir = FI.GetDirectoryInfo(PathList, driveRoot);
                        if (FI.CreateThumb(ImagesList.Select(x => x.Id).ToList(), FileDir))
                        {
                            FI.ShowDialog("Success", "Thumbnail created.");
                            LoadData();
                            ResourceVo.SelectedFiles.Clear();
                            LocalService.SetResourceVo(ResourceVo);
                        }
                        else
                        {
                            FI.ShowDialog("Error", "process failed, please try again.");
                        }
                    }
                    else
                    {
                        FI.ShowDialog("Alert", "no Image files selected.");
                    }
                });
                PG.hideDialog();
            }
            else if (action == "Create PDF from Photos")
            {
                IEnumerable<FileVo> ImagesList = ResourceVo.SelectedFiles.Where(x => Utils.IsImage(x.Id));
                PG.showDialog("Test", "Processing....");
                await Task.Run(() =>
                {
                    if (ImagesList.Count() > 0)
                    {
                        FileVo FileDir = FI.GetDirectoryInfo(PathList, driveRoot);
                        // The output name is the folder's Id, then "/Combined-", then the text of
                        // a random double, then ".pdf"; the random part varies the name between
                        // runs.
                        string newfilename = FileDir.Id + "/" + "Combined-" + new Random().NextDouble() + ".pdf";
                        if (FI.ConvertImagesToPdf(ImagesList.Select(x => x.Id).ToList(), newfilename))
                        {
                            FI.OpenFile(newfilename);
                            LoadData();
                            ResourceVo.SelectedFiles.Clear();
                            LocalService.SetResourceVo(ResourceVo);
                        }
                        else
                        {
                            FI.ShowDialog("Error", "process failed, please try again.");
                        }
                    }
                    else
                    {
                        FI.ShowDialog("Alert", "no Image files selected.");
                    }
                });
                PG.hideDialog();
            }
            else if (action == "Combine PDF")
            {
                PG.showDialog("Test", "Processing....");
                // PDFs are picked by the lowercased extension from GetExtension being ".pdf".
                IEnumerable<FileVo> PDFList = ResourceVo.SelectedFiles.Where(x => FI.GetExtension(x.Id).ToLower() == ".pdf");
                if (PDFList.Count() > 0)
                {
                    FileVo FileDir = FI.GetDirectoryInfo(PathList, driveRoot);
                    string newfilename = FileDir.Id + "/" + "CombinedPdf-" + new Random().NextDouble() + ".pdf";
                    if (FI.CombinePdf(PDFList.Select(x => x.Id).ToList(), newfilename))
                    {
                        FI.OpenFile(newfilename);
                        LoadData();
                        ResourceVo.SelectedFiles.Clear();
                        LocalService.SetResourceVo(ResourceVo);
                    }
                    else
                    {
                        FI.ShowDialog("Error", "process failed, please try again.");
                    }
                }
                else
                {
                    FI.ShowDialog("Alert", "no pdf files selected.");
                }
                PG.hideDialog();
            }
        }

        /// <summary>
        /// Zip selected opens popup5, where zipOk_OnClicked asks for a name and calls goZip.
        /// Extract selected unzips each selected non-folder .zip into this folder, then clears the
        /// selection and reloads.
        /// </summary>
        async void btnZip_OnClicked(object sender, EventArgs e)
        {
            pathListAdjust();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            ResourceVo ResourceVo = LocalService.GetResourceVo();
            if (ResourceVo.SelectedFiles.Count == 0)
            {
                FI.ShowDialog("Alert", "no files selected.");
                return;
            }
            string action = await (App.NavPage.DisplayActionSheet("", "Cancel", "", "Zip selected", "Extract selected"));
            if (action == "Zip selected")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    popup5.Show();
                });
            }
            if (action == "Extract selected")
            {
                List<string> FilesList = ResourceVo.SelectedFiles.Where(x => !x.isFolder && FI.GetExtension(x.Id).ToLower() == ".zip").Select(x => x.Id).ToList();
                if (FilesList.Count > 0)
                {
                    foreach (string filezip in FilesList)
                    {
                        FI.UnzipFile(filezip, FI.GetDirectory(PathList, _deviceStorageType, driveRoot));
                    }
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        popup5.Hide();
                    });
                    refresh();
                    LoadData();
                }
                else
                {
                    // Reached when the selection holds no .zip files.
                    await DisplayAlert("Alert", "No zip files selected", "OK");
                }
            }
        }
        /// <summary>
        /// Zips the selection into this folder under zipname. Plain files are added directly, and
        /// each selected folder contributes every file GetAllFilesFromDirectory returns for it. The
        /// popup is hidden and the folder reloaded even when nothing was selected.
        /// </summary>
        private void goZip(string zipname)
        {
            pathListAdjust();
            ResourceVo ResourceVo = LocalService.GetResourceVo();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            if (ResourceVo.SelectedFiles.Count() > 0)
            {
                List<string> FilesList = new List<string>();
                FilesList.AddRange(ResourceVo.SelectedFiles.Where(x => !x.isFolder).Select(x => x.Id));
                foreach (string folderId in ResourceVo.SelectedFiles.Where(x => x.isFolder).Select(x => x.Id))
                {
                    FilesList.AddRange(FI.GetAllFilesFromDirectory(folderId).Select(x => x.Id));
                }

                FI.ZipFile(FilesList.ToArray(), FI.GetDirectory(PathList, _deviceStorageType, driveRoot), zipname);
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                popup5.Hide();
            });
            refresh();
            LoadData();
        }
        /// <summary>
        /// Merges the selected images into one picture, ItemsPerRowEntry tiles per row, writes it
        /// as a .jpg in this folder and opens it.
        /// </summary>
        async private void popCombineOk_OnClicked(object sender, EventArgs e)
        {
            ResourceVo ResourceVo = LocalService.GetResourceVo();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            PG.showDialog("Test", "Processing....");
            IEnumerable<FileVo> ImagesList = ResourceVo.SelectedFiles.Where(x => Utils.IsImage(x.Id));
            if (string.IsNullOrEmpty(ItemsPerRowEntry.Text))
            {
                messageLabelcombinePhotos.Text = "items per row is Empty.";
                PG.hideDialog();
                return;
            }
            // Only a run of digits passes: "3" is accepted, while "3.5", "-2" and " 3" are
            // rejected with a message.
            if (!Regex.IsMatch(ItemsPerRowEntry.Text, @"^\d+$"))
            {
                messageLabelcombinePhotos.Text = "items per row should be a number.";
                PG.hideDialog();
                return;
            }

            await Task.Run(() =>
            {
                if (ImagesList.Count() > 0)
                {
                    foreach (FileVo f in ImagesList)
                    {
                        // Each image is read through GetThumbnailBytes with 1300 and 800, and the
                        // bytes are stored on its FileVo for mergeMultiple.
                        f.byteArray = FI.GetThumbnailBytes(f.Id, 1300, 800);
                    }

                    byte[] mergedImage = FI.mergeMultiple(ImagesList.Select(x => x.byteArray).ToList(), Convert.ToInt32(ItemsPerRowEntry.Text));

                    if (mergedImage != null)
                    {
                        FileVo FileDir = FI.GetDirectoryInfo(PathList, driveRoot);
                        String newfilename = FileDir.Id + "/" + "Combined-" + new Random().NextDouble() + ".jpg";
                        if (FI.WriteImage(newfilename, mergedImage))
                        {
                            FI.OpenFile(newfilename);
                            LoadData();
                            ResourceVo.SelectedFiles.Clear();
                            LocalService.SetResourceVo(ResourceVo);
                        }
                        else
                        {
                            // return leaves only the worker lambda, so popup6 is still hidden
                            // below after a failure.
                            FI.ShowDialog("Error", "process failed, please try again.");
                            PG.hideDialog();
                            return;
                        }
                    }
                    else
                    {
                        FI.ShowDialog("Error", "process failed, please try again.");
                        PG.hideDialog();
                        return;
                    }
                }
                else
                {
                    FI.ShowDialog("Alert", "no Image files selected.");
                }
                PG.hideDialog();
            });
            // Runs after the worker finishes, whatever its outcome.
            Device.BeginInvokeOnMainThread(() =>
            {
                popup6.Hide();
            });
        }

        async private void popCombineCancel_OnClicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup6.Hide();

            });
        }

        /// <summary>
        /// Create Folder opens popup1, which popOk_OnClicked confirms. Take Picture moves the
        /// captured photo into this folder, and Select Picture copies the picked file here. Both
        /// picture paths reload the folder on success.
        /// </summary>
        async void btnAdd_OnClicked(object sender, EventArgs e)
        {
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            ResourceVo ResourceVo = LocalService.GetResourceVo();
            pathListAdjust();
            string action = await (App.NavPage.DisplayActionSheet("", "Cancel", "", "Create Folder", "Take Picture", "Select Picture"));
            if (action == "Create Folder")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    popup1.Show();
                });
            }
            if (action == "Take Picture")
            {
                MediaFile photo = await cameraOps.TakePicture();
                if (photo != null)
                {
                    FI.MoveFile(photo.Path, PathList, _deviceStorageType, driveRoot);
                    FI.ShowMessage("done sucessfully");
                    LoadData();
                }
            }
            if (action == "Select Picture")
            {
                await cameraOps.SelectPicture();
                string file = cameraOps.PhotoPath;
                // An empty PhotoPath means nothing was picked, so nothing is copied.
                if (string.IsNullOrEmpty(file))
                {
                    return;
                }
                if (FI.CopyFile(file, PathList, _deviceStorageType, driveRoot))
                {
                    FI.ShowMessage("done sucessfully");
                    LoadData();
                }
                else
                {
                    FI.ShowMessage("process failed");
                }

            }
        }

        private void popCancel_OnClicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup1.Hide();

            });
        }
        /// <summary>
        /// Drops the last PathList entry when the list holds exactly Index entries. With Index 2,
        /// ["DCIM","Camera"] becomes ["DCIM"]; with Index 3 it is left as is, and an empty list is
        /// never touched. Calling it again has no further effect, and most actions and loads call
        /// it first.
        /// </summary>
        private void pathListAdjust()
        {
            if ((PathList.Count() > 0) && PathList.Count() == Index)
                PathList.RemoveAt(PathList.Count() - 1);
        }
        /// <summary>
        /// Creates the folder named in folderNameEntry in this folder after two checks reported in
        /// messageLabel: the name is not empty, and no folder with the trimmed name exists here. On
        /// success the popup closes and the list reloads.
        /// </summary>
        private void popOk_OnClicked(object sender, EventArgs e)
        {
            pathListAdjust();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            if (string.IsNullOrEmpty(folderNameEntry.Text))
            {
                messageLabel.Text = "Name is empty.";
                return;
            }
            if (FI.IsFolderExists(folderNameEntry.Text.Trim(), PathList, _deviceStorageType, driveRoot))
            {
                messageLabel.Text = "Folder name exists in current directory.";
                return;
            }
            if (FI.CreateFolder(folderNameEntry.Text, PathList, _deviceStorageType, driveRoot))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    popup1.Hide();
                });
                LoadData();
            }
            else
            {
                messageLabel.Text = "Folder create failed.";
            }
        }


        /// <summary>
        /// Renames the item set up by the popRenameDeviceMgr handler, where fName holds the old
        /// name and isFolder holds "True" or "False". After the name checks, a successful rename
        /// updates the matching tile's Id and Name in place rather than reloading.
        /// </summary>
        void popRenameOk_OnClicked(object sender, EventArgs e)
        {
            pathListAdjust();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            if (string.IsNullOrEmpty(folderNameEntry_.Text))
            {
                messageLabel_.Text = "Name is empty.";
                return;
            }
            if ((isFolder.Text == "True") && FI.IsFolderExists(folderNameEntry_.Text.Trim(), PathList, _deviceStorageType, driveRoot))
            {
                messageLabel_.Text = "Same folder name.";
                return;
            }
            if ((isFolder.Text == "False") && FI.IsFileExists(folderNameEntry_.Text.Trim(), PathList, _deviceStorageType, driveRoot))
            {
                messageLabel_.Text = "Same file name.";
                return;
            }
            if ((isFolder.Text == "True") && FI.RenameFolder(fName.Text, folderNameEntry_.Text.Trim(), PathList, _deviceStorageType, driveRoot))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    popup2.Hide();
                });
                FileVo newfile = FI.GetDirectoryInfo(folderNameEntry_.Text.Trim(), PathList, driveRoot);
                // The tile is found by its old name and kind; if none matches, the list keeps the
                // old entry until the next reload.
                FileOrFolderSetting finfo = FileOrFolderSettings.FirstOrDefault(x => Utils.GetNameFromPath(x.Id) == fName.Text && x.Folder);
                if (finfo != null)
                {
                    finfo.Id = newfile.Id;
                    finfo.Name = folderNameEntry_.Text.Trim();
                }
            }
            else if ((isFolder.Text == "False") && FI.RenameFile(fName.Text, folderNameEntry_.Text.Trim(), PathList, _deviceStorageType, driveRoot))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    popup2.Hide();
                });
                FileVo newfile = FI.GetFileInfo(folderNameEntry_.Text.Trim(), PathList, driveRoot);
                FileOrFolderSetting finfo = FileOrFolderSettings.FirstOrDefault(x => Utils.GetNameFromPath(x.Id) == fName.Text && !x.Folder);
                if (finfo != null)
                {
                    finfo.Id = newfile.Id;
                    finfo.Name = folderNameEntry_.Text.Trim();
                }
            }
            else
            {
                messageLabel_.Text = "Rename failed.";
                return;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                popup2.Hide();
            });
        }

        private void popRenameCancel_OnClicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup2.Hide();
            });
        }
        private void popInfo_OnClicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup3.Hide();
            });
        }
        private void Popup3_Tapped(object sender, PopupTappedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup3.Hide();
            });
        }
        private void popsearch_OnClicked(object sender, EventArgs e)
        {

            Device.BeginInvokeOnMainThread(() =>
            {
                popup4.Show();
            });
        }

        /// <summary>
        /// Shows a progress dialog while every tile is checked. selectAllFiles only queues the work
        /// to the main thread, so the dialog can close before the tiles update.
        /// </summary>
        async void selectAll_OnClicked(object sender, EventArgs e)
        {
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            PG.showDialog("Test", "Selecting All....");
            await Task.Run(() => selectAllFiles());
            PG.hideDialog();
        }
        /// <summary>
        /// Only the tiles' Selected flags are set here.
        /// </summary>
        private async void selectAllFiles()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
            foreach (FileOrFolderSetting ff in FileOrFolderSettings)
            {
                ff.Selected = true;
            }
            });
        }
        /// <summary>
        /// Turns the search on and reloads using searchEntry and the date range.
        /// </summary>
        private void popSearchOk_OnClicked(object sender, EventArgs e)
        {
            filter = true;
            clearFilter.IsVisible = true;
            LoadData();
            Device.BeginInvokeOnMainThread(() =>
            {
                popup4.Hide();
            });
        }

        private void popSearchCancel_OnClicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup4.Hide();
            });
        }

        /// <summary>
        /// Turns the search off and reloads the unfiltered folder.
        /// </summary>
        private void clearSearch_OnClicked(object sender, EventArgs e)
        {
            filter = false;
            clearFilter.IsVisible = false;
            LoadData();
        }

        private void zipCancel_OnClicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup5.Hide();
            });
        }

        /// <summary>
        /// Checks the zip name, then zips the selection. "photos " becomes "photos.zip". A null or
        /// empty entry is refused, as is a name already used by a file in this folder.
        /// </summary>
        private void zipOk_OnClicked(object sender, EventArgs e)
        {
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            String zipname = (zipNameEntry.Text ?? string.Empty).Trim() + ".zip";
            if (string.IsNullOrEmpty(zipNameEntry.Text))
            {
                messageLabelzip.Text = "Name is empty.";
                return;
            }
            if (FI.IsFileExists(zipname, PathList, _deviceStorageType, driveRoot))
            {
                messageLabelzip.Text = "Same file name exists.";
                return;
            }

            goZip(zipname);
        }
        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Flags the page as leaving so that any running load stops adding tiles, then forces a
        /// collection.
        /// </summary>
        protected override void OnDisappearing()
        {
            _disappearing = true;
            base.OnDisappearing();
            GC.Collect();
        }
    }
}
