/*
 * Shows the folders and files under one storage path of a gallery as a grid, marks entries already
 * in the gallery's selection, and lets the user rename items, view their details and filter files
 * by text and date range. A constructor loads the current level through the device file service,
 * filling one bound collection with folders first and then the newest files in pages of
 * Resources.FilesLoadSize. Scrolling to the last item pulls the next page through LoadMoreFiles,
 * using LoadItemCount as the offset into AllFiles. Rename and info requests arrive through
 * MessagingCenter, are handled only when their Index equals this page's, and are unsubscribed when
 * the page disappears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using FormsPopup;
using Xamarin.Forms;
using FlowListView = DLToolkit.Forms.Controls.FlowListView;
using XForms.DAL;
using XForms.Model;
using XForms.Classes;
using Utils = XForms.Classes.Utils;

namespace XForms {
    public partial class FolderSettingPageLevel : PopupPage {
        /// <summary>
        /// Path segments from the root down to the shown folder. This same list object is handed to
        /// the file service and to every item built here, so removing an entry in pathListAdjust
        /// changes it for all of them.
        /// </summary>
        public List<string> PathList { get; set; }

        /// <summary>
        /// Bound to the view through BindingContext = this; it is changed only inside main-thread
        /// callbacks.
        /// </summary>
        public ObservableCollection<FileOrFolderSetting> FileOrFolderSettings { get; set; }
        private string _GalleryId;
        private string _GalleryName;
        /// <summary>
        /// Depth of this page. Selections and messages are matched against it, and pathListAdjust
        /// compares it with the PathList length.
        /// </summary>
        private int Index;
        /// <summary>
        /// Number of file items added so far, with folders not counted. It is the Skip offset for
        /// the next page.
        /// </summary>
        private int LoadItemCount;
        /// <summary>
        /// Size of AllFiles after the month or search filter. Paging stops once LoadItemCount
        /// reaches it.
        /// </summary>
        private int TotalFilesCount;
        /// <summary>
        /// Every file at this level after filtering; pages are sliced from it newest first.
        /// </summary>
        private List<FileVo> AllFiles;

        /// <summary>
        /// True while a page is being built, so OnItemAppearing does not start a second one.
        /// </summary>
        private bool _IsBusy;
        /// <summary>
        /// Set by OnDisappearing. Loops that are already queued check it and stop adding items.
        /// </summary>
        private bool _disappearing;
        private bool _loadcomplete;
        private bool refreshing;
        public string ItemWidth { get; set; }
        private string _ItemWidth;
        /// <summary>
        /// Year and month filter set only by the month constructor; zero for either one turns the
        /// filter off.
        /// </summary>
        private int _CurrentYear;
        private int _CurrentMonth;
        /// <summary>
        /// When true, the loads pass the search text and date range to the file service.
        /// </summary>
        private bool filter = false;
        /// <summary>
        /// Queues Load on the thread pool, so the constructor returns before any items exist. It
        /// then subscribes the rename and info handlers.
        /// </summary>
        public FolderSettingPageLevel(string GalleryId, string GalleryName, List<string> _PathList, int _Index) {
            _GalleryId = GalleryId;
            _GalleryName = GalleryName;
            PathList = _PathList;
            Index = _Index;
            FileOrFolderSettings = new ObservableCollection<FileOrFolderSetting>();
            // Runs before InitializeComponent, which builds the page's controls from XAML.
            FlowListView.Init();
            InitializeComponent();
            BindingContext = this;
            // Adds to the label text from XAML. For gallery "Photos", label "Path" and PathList
            // ["DCIM","Camera"] the result is "Photos- Path DCIM->Camera".
            breadcrumbs.Text = _GalleryName + "- " + breadcrumbs.Text + " " + String.Join("->", PathList);
            LoadData();


            refreshDevice();
        }
        /// <summary>
        /// The bool value is never read; it only selects this overload. Here the breadcrumb and
        /// LoadDataTask are queued to the main thread, so the whole load runs on the UI thread
        /// without a progress dialog being shown.
        /// </summary>
        public FolderSettingPageLevel(string GalleryId, string GalleryName, List<string> _PathList, int _Index, bool task) {
            _GalleryId = GalleryId;
            _GalleryName = GalleryName;
            PathList = _PathList;
            Index = _Index;
            FileOrFolderSettings = new ObservableCollection<FileOrFolderSetting>();
            FlowListView.Init();
            InitializeComponent();
            BindingContext = this;
            ItemWidth = "80";

            Device.BeginInvokeOnMainThread(() => {
                breadcrumbs.Text = _GalleryName + "- " + breadcrumbs.Text + " " + String.Join("->", PathList);
                LoadDataTask();
            });

            refreshDevice();
        }
        /// <summary>
        /// Shows only files whose LastModified falls in the given year and month. It does not call
        /// refreshDevice, so rename and info messages are not handled by this page.
        /// </summary>
        public FolderSettingPageLevel(string GalleryId, string GalleryName, List<string> _PathList, int _Index, int year, int month) {
            _GalleryId = GalleryId;
            _GalleryName = GalleryName;
            PathList = _PathList;
            Index = _Index;
            _CurrentYear = year;
            _CurrentMonth = month;
            FileOrFolderSettings = new ObservableCollection<FileOrFolderSetting>();
            FlowListView.Init();
            InitializeComponent();
            BindingContext = this;
            // Appends the month name from Utils.GetMonth and the year to the breadcrumb.
            breadcrumbs.Text = _GalleryName + "- " + breadcrumbs.Text + " " + String.Join("->", PathList)+" - "+ Utils.GetMonth(month)+", "+year;
            LoadData();
        }

        /// <summary>
        /// Drops the last segment when the list has exactly Index entries. For Index 2, ["A","B"]
        /// becomes ["A"]. A second call changes nothing, because the count no longer equals Index.
        /// </summary>
        private void pathListAdjust() {
            if (PathList.Count > 0 && PathList.Count == Index)
                PathList.RemoveAt(PathList.Count - 1);
        }
        async void onScrolled() {
        }


        /// <summary>
        /// Infinite scroll: the next page is requested when the item that appears is the last one
        /// in the list's items source.
        /// </summary>
        async void OnItemAppearing(object sender, ItemVisibilityEventArgs e) {
            var item = e.Item;

            // Obtain the selectable items in the FlowListView
            var items = (sender as FlowListView).ItemsSource as IList;

            if (!_IsBusy && items != null && item == items[Math.Max(items.Count - 1, 0)]) {
                // Nothing happens once every file is loaded.
                if (refreshing || LoadItemCount >= TotalFilesCount)
                    return;

                // LoadMoreFiles has no await, so this await ends as soon as its work is queued to
                // the main thread. The dialog may therefore be hidden here before that queued
                // block runs; the block hides it again.
                await Task.Run(() => LoadMoreFiles());
                DependencyService.Get<IProgressInterface>()
                                 .hideDialog();
            }
        }

        private async void LoadFiles() {
            await Task.Run(() => Load());
        }

        /// <summary>
        /// Called without awaiting by the constructor and the search handlers. It resets ItemWidth
        /// before each reload so new items get width 80.
        /// </summary>
        private async void LoadData() {
            ItemWidth = "80";

            await Task.Run(() => Load());
        }

        protected override void OnAppearing() {
            Task.Run(async () => {
            });
            // handlers given up when it disappeared come back (a month's page has none)
            if (_disappearing && _CurrentMonth == 0)
                refreshDevice();
            // Cleared after the check above so that a later disappearance is detected again.
            _disappearing = false;

        }


        /// <summary>
        /// Adds the next page of files. For example, if FilesLoadSize were 50, LoadItemCount 50 and
        /// TotalFilesCount 120, it adds files 51–100 by date. The next call adds 101–120. After
        /// that the count check fails and only _IsBusy is reset.
        /// </summary>
        private async Task LoadMoreFiles() {
            _IsBusy = true;
            var PG = DependencyService.Get<IProgressInterface>();
            _loadcomplete = false;
            if (TotalFilesCount > LoadItemCount) {
                PG.showDialog("Test", "Please wait...Loading more....", LoadItemCount, TotalFilesCount);
                List<FileOrFolderSetting> lst = new List<FileOrFolderSetting>();
                refreshing = false;
                var fileinstance = DependencyService.Get<IFileInterface>();


                GalleryVo gallery = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName);
                var startLoadItemCount = LoadItemCount;

                // The slice is taken when this block runs on the main thread, using LoadItemCount
                // at that moment.
                Device.BeginInvokeOnMainThread(() => {
                    foreach (var f in AllFiles.OrderByDescending(x => x.LastModified).Skip(LoadItemCount).Take(XForms.Classes.Resources.FilesLoadSize)) {


                        // Stops part way through a page. LoadItemCount counts only the items
                        // actually added, so a later page would start at the right place.
                        if (_disappearing) {
                            break;
                        }


                        // An entry is selected when the gallery's SelectedFiles holds a non-folder
                        // with the same Id at the same Index.
                        bool isSelected = gallery.SelectedFiles.Any(x => x.Id == f.Id && x.isFolder == false && x.Index == Index);
                        var FileOrFolderSetting = new FileOrFolderSetting {
                            GalleryId = _GalleryId,
                            GalleryName = _GalleryName,
                            Index = Index,
                            Folder = false,
                            Selected = isSelected,
                            Name = f.Name,
                            Id = f.Id,
                            ImgUrl = PathList.Last().ToUpper() == ".SKY_THUMB" && Index == 1 ? f.Id : Utils.GetThumbImageUrlFromPath(f.Id),
                            PathList = PathList,
                            ItemWidth = ItemWidth,
                            ItemHeight = "120",
                            ImageHeight = Utils.IsImageDefaultFromPath(f.Id) ? "30" : "80",
                        };
                        FileOrFolderSettings.Add(FileOrFolderSetting);
                        LoadItemCount++;
                    }


                    // Cleared inside the queued block, so _IsBusy stays true until the page has
                    // actually been added.
                    _loadcomplete = true;
                    _IsBusy = false;

                    PG.hideDialog();
                });
            } else
                _IsBusy = false;
        }
        /// <summary>
        /// Same steps as Load, but synchronous. It neither shows a progress dialog nor resets
        /// LoadItemCount, so it relies on the count still being zero from construction.
        /// </summary>
        private void LoadDataTask() {
            var ds = new DataService();


            var fileinstance = DependencyService.Get<IFileInterface>();
            var PG = DependencyService.Get<IProgressInterface>();

            //Load folder
            var folders = fileinstance.GetDirectories(PathList);

            //Count files.
            if (_CurrentYear != 0 && _CurrentMonth != 0) {
                // The month filter is applied in memory to the full file list.
                AllFiles = fileinstance.GetFilesList(PathList, 1, XForms.Classes.Resources.DeviceStorageType.SD).Where(x => x.LastModified.Year == _CurrentYear && x.LastModified.Month == _CurrentMonth).ToList();
            } else {
                AllFiles = fileinstance.GetFilesList(PathList, 1, XForms.Classes.Resources.DeviceStorageType.SD);
                // Search uses the trimmed entry text, or an empty string when there is none, plus
                // the two date pickers.
                if (filter) {
                    AllFiles = fileinstance.GetFilesList(PathList, 1, XForms.Classes.Resources.DeviceStorageType.SD, searchEntry.Text != null ? searchEntry.Text.Trim() : string.Empty, dtFrom.Date, dtTo.Date);
                } else {
                    AllFiles = fileinstance.GetFilesList(PathList, 1, XForms.Classes.Resources.DeviceStorageType.SD);
                }
            }


            //Load SelectedFiles
            GalleryVo gallery = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName);

            TotalFilesCount = AllFiles.Count();
            var startLoadItemCount = LoadItemCount;


            _IsBusy = true;
            // The main thread runs queued callbacks in order, so this Clear happens before the
            // folder and file adds queued after it.
            Device.BeginInvokeOnMainThread(() => {
                FileOrFolderSettings.Clear();
            });


            // Each folder is queued on its own. They are queued before the files, so folders
            // appear first.
            foreach (var folder in folders) {
                bool isSelected = gallery.SelectedFiles.Any(x => x.Id == folder && x.isFolder == true && x.Index == Index);
                var FileOrFolderSetting = new FileOrFolderSetting {
                    GalleryId = _GalleryId,
                    GalleryName = _GalleryName,
                    Index = Index,
                    Folder = true,
                    Selected = isSelected,
                    Name = Utils.GetNameFromPath(folder),
                    Id = folder,
                    ImgUrl = "Gallery.png",
                    PathList = PathList,
                    ItemWidth = ItemWidth,
                    ItemHeight = "140",
                    ImageHeight = "80"

                };

                Device.BeginInvokeOnMainThread(() => {
                    FileOrFolderSettings.Add(FileOrFolderSetting);
                });
            }


            refreshing = false;
            var msg = string.Empty;

            Device.BeginInvokeOnMainThread(() => {
                // First page: the newest FilesLoadSize files.
                foreach (var f in AllFiles.OrderByDescending(x => x.LastModified).Take(XForms.Classes.Resources.FilesLoadSize)) {


                    // Empties the list and skips the rest of the page if the page has already
                    // disappeared.
                    if (_disappearing) {
                        FileOrFolderSettings.Clear();
                        return;
                    }


                    bool isSelected = gallery.SelectedFiles.Any(x => x.Id == f.Id && x.isFolder == false && x.Index == Index);
                    var FileOrFolderSetting = new FileOrFolderSetting {
                        GalleryId = _GalleryId,
                        GalleryName = _GalleryName,
                        Index = Index,
                        Folder = false,
                        Selected = isSelected,
                        Name = f.Name,
                        Id = f.Id,
                        ImgUrl = PathList.Last().ToUpper() == ".SKY_THUMB" && Index == 1 ? f.Id : Utils.GetThumbImageUrlFromPath(f.Id),
                        PathList = PathList,
                        ItemWidth = ItemWidth,
                        ItemHeight = "120",
                        ImageHeight = Utils.IsImageDefaultFromPath(f.Id) ? "30" : "80",
                    };
                    FileOrFolderSettings.Add(FileOrFolderSetting);
                    LoadItemCount++;
                }
            });

            // Runs as soon as the work is queued, ahead of the queued adds, so _IsBusy is false
            // before the first page is visible.
            PG.hideDialog();
            _IsBusy = false;
            // Forces a full collection after building the item objects.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

        }

        /// <summary>
        /// Thread-pool version of the level load. It resets LoadItemCount to zero and shows a
        /// progress dialog, so a search or reload restarts paging from the newest file.
        /// </summary>
        private async Task Load() {
            var ds = new DataService();


            var fileinstance = DependencyService.Get<IFileInterface>();
            var PG = DependencyService.Get<IProgressInterface>();

            //Load folder
            var folders = fileinstance.GetDirectories(PathList);

            //Count files.
            if (_CurrentYear != 0 && _CurrentMonth != 0) {
                AllFiles = fileinstance.GetFilesList(PathList, 1, XForms.Classes.Resources.DeviceStorageType.SD).Where(x => x.LastModified.Year == _CurrentYear && x.LastModified.Month == _CurrentMonth).ToList();
            } else {
                AllFiles = fileinstance.GetFilesList(PathList, 1, XForms.Classes.Resources.DeviceStorageType.SD);
                if (filter) {
                    AllFiles = fileinstance.GetFilesList(PathList, 1, XForms.Classes.Resources.DeviceStorageType.SD, searchEntry.Text != null ? searchEntry.Text.Trim() : string.Empty, dtFrom.Date, dtTo.Date);
                } else {
                    AllFiles = fileinstance.GetFilesList(PathList, 1, XForms.Classes.Resources.DeviceStorageType.SD);
                }
            }


            //Load SelectedFiles
            GalleryVo gallery = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName);

            TotalFilesCount = AllFiles.Count();
            // Without this reset, a reload would Skip past files still counted from the previous
            // load when paging.
            LoadItemCount = 0;
            PG.showDialog("Test", "Please wait...Loading your page....", LoadItemCount, TotalFilesCount);



            _IsBusy = true;
            // Clearing is queued before the folder and file adds, in the same order as in
            // LoadDataTask.
            Device.BeginInvokeOnMainThread(() => {
                FileOrFolderSettings.Clear();
            });


            foreach (var folder in folders) {
                bool isSelected = gallery.SelectedFiles.Any(x => x.Id == folder && x.isFolder == true && x.Index == Index);
                var FileOrFolderSetting = new FileOrFolderSetting {
                    GalleryId = _GalleryId,
                    GalleryName = _GalleryName,
                    Index = Index,
                    Folder = true,
                    Selected = isSelected,
                    Name = Utils.GetNameFromPath(folder),
                    Id = folder,
                    ImgUrl = "Gallery.png",
                    PathList = PathList,
                    ItemWidth = ItemWidth,
                    ItemHeight = "140",
                    ImageHeight = "80"

                };

                Device.BeginInvokeOnMainThread(() => {
                    FileOrFolderSettings.Add(FileOrFolderSetting);
                });
            }


            refreshing = false;
            var msg = string.Empty;

            Device.BeginInvokeOnMainThread(() => {
                // Reads AllFiles on the main thread; a later reload replaces the list itself
                // rather than changing it in place.
                foreach (var f in AllFiles.OrderByDescending(x => x.LastModified).Take(XForms.Classes.Resources.FilesLoadSize)) {


                    if (_disappearing) {
                        // The collection is left empty if the page went away mid-load.
                        FileOrFolderSettings.Clear();
                        return;
                    }


                    bool isSelected = gallery.SelectedFiles.Any(x => x.Id == f.Id && x.isFolder == false && x.Index == Index);
                    var FileOrFolderSetting = new FileOrFolderSetting {
                        GalleryId = _GalleryId,
                        GalleryName = _GalleryName,
                        Index = Index,
                        Folder = false,
                        Selected = isSelected,
                        Name = f.Name,
                        Id = f.Id,
                        ImgUrl = PathList.Last().ToUpper() == ".SKY_THUMB" && Index == 1 ? f.Id : Utils.GetThumbImageUrlFromPath(f.Id),
                        PathList = PathList,
                        ItemWidth = ItemWidth,
                        ItemHeight = "120",
                        ImageHeight = Utils.IsImageDefaultFromPath(f.Id) ? "30" : "80",
                    };
                    FileOrFolderSettings.Add(FileOrFolderSetting);
                    LoadItemCount++;
                }
            });

            PG.hideDialog();
            _IsBusy = false;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

        }


        /// <summary>
        /// Subscribes this page to the rename and info messages. Several level pages can be
        /// subscribed at once, so each handler acts only when the message's Index equals this
        /// page's.
        /// </summary>
        private void refreshDevice() {
            var PG = DependencyService.Get<IProgressInterface>();

            MessagingCenter.Subscribe<FileOrFolderSetting, FileOrFolderSetting>(this, "popRenameDeviceMgr", (sender, arg) => {
                if (arg.Index == Index) {
                    fName.Text = arg.Name;
                    folderNameEntry_.Text = arg.Name;
                    // Stores the flag as text ("True" or "False"). The rename handler compares it
                    // with true.ToString() and false.ToString().
                    isFolder.Text = arg.Folder.ToString();
                    Device.BeginInvokeOnMainThread(() => {
                        popup2.Show();
                    });
                }
            });

            MessagingCenter.Subscribe<FileOrFolderSetting, FileOrFolderSetting>(this, "popinfoDeviceMgr", (sender, arg) => {
                var fileinstance = DependencyService.Get<IFileInterface>();
                FileVo info;
                if (arg.Folder) {
                    // The info lookup runs before the Index check, so every subscribed page
                    // queries the file service.
                    info = fileinstance.GetDirectoryInfo(arg.Id);
                } else {
                    info = fileinstance.GetFileInfo(arg.Id);
                }


                if (arg.Index == Index) {
                    info_Name.Text = info.Name;
                    // Folders show no size; files show it with a " bytes" suffix.
                    info_Size.Text = arg.Folder ? "" : info.Size + " bytes";
                    info_Lastmodified.Text = info.LastModified.ToString();
                    info_Path.Text = info.Id;
                    Device.BeginInvokeOnMainThread(() => {
                        popup3.Show();
                    });
                }
            });
            App.isFolderLevelManagerRegistered = true;
        }


        /// <summary>
        /// Validation runs in this order: empty name, then an existing folder or file with the new
        /// name, then the rename itself. Any failure writes a message and returns with the popup
        /// still open. fName holds the old name, which is used to find the item to update.
        /// </summary>
        private void popRenameOk_OnClicked(object sender, EventArgs e) {
            pathListAdjust();
            var fileinstance = DependencyService.Get<IFileInterface>();
            if (String.IsNullOrEmpty(folderNameEntry_.Text)) {
                messageLabel_.Text = "Name is empty.";
                return;
            } else if (isFolder.Text == true.ToString() && fileinstance.IsFolderExists(folderNameEntry_.Text.Trim(), PathList, XForms.Classes.Resources.DeviceStorageType.SD, "")) {
                messageLabel_.Text = "Same folder name.";
                return;
            } else if (isFolder.Text == false.ToString() && fileinstance.IsFileExists(folderNameEntry_.Text.Trim(), PathList, XForms.Classes.Resources.DeviceStorageType.SD, "")) {
                messageLabel_.Text = "Same file name.";
                return;
            } else if (isFolder.Text == true.ToString() && fileinstance.RenameFolder(fName.Text, folderNameEntry_.Text.Trim(), PathList, XForms.Classes.Resources.DeviceStorageType.SD, "")) {
                Device.BeginInvokeOnMainThread(() => {
                    popup2.Hide();
                });
                FileVo info = fileinstance.GetDirectoryInfo(folderNameEntry_.Text.Trim(), PathList, "");
                // The item is found by its old name and kind; its Id is replaced with the path the
                // file service reports for the new name.
                var renamedItem = FileOrFolderSettings.FirstOrDefault(x => x.Name == fName.Text && x.Folder == true);
                if (renamedItem != null) {
                    renamedItem.Id = info.Id;
                    renamedItem.Name = folderNameEntry_.Text.Trim();
                }
            } else if (isFolder.Text == false.ToString() && fileinstance.RenameFile(fName.Text, folderNameEntry_.Text.Trim(), PathList, XForms.Classes.Resources.DeviceStorageType.SD, "")) {
                Device.BeginInvokeOnMainThread(() => {
                    popup2.Hide();
                });
                FileVo info = fileinstance.GetFileInfo(folderNameEntry_.Text.Trim(), PathList);
                var renamedItem = FileOrFolderSettings.FirstOrDefault(x => x.Name == fName.Text && x.Folder == false);
                if (renamedItem != null) {
                    renamedItem.Id = info.Id;
                    renamedItem.Name = folderNameEntry_.Text.Trim();
                }
            } else {
                messageLabel_.Text = "Rename failed.";
                return;
            }
            // Reached only after a successful rename.
            Device.BeginInvokeOnMainThread(() => {
                popup2.Hide();
            });
        }

        private void popRenameCancel_OnClicked(object sender, EventArgs e) {
            Device.BeginInvokeOnMainThread(() => {
                popup2.Hide();
            });
        }
        private void popInfo_OnClicked(object sender, EventArgs e) {
            Device.BeginInvokeOnMainThread(() => {
                popup3.Hide();
            });
        }

        /// <summary>
        /// Adds prepared items on the main thread and counts them in LoadItemCount. If the page has
        /// disappeared, it instead empties the collection and sets it to null.
        /// </summary>
        private void refreshScreen(List<FileOrFolderSetting> lst, int startLoadItemCount) {

            if (_disappearing) {
                FileOrFolderSettings.Clear();
                FileOrFolderSettings = null;
                return;
            }

            Device.BeginInvokeOnMainThread(() => {
                foreach (var f in lst) {
                    FileOrFolderSettings.Add(f);
                    LoadItemCount++;
                }
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            });


        }
        /// <summary>
        /// Gets thumbnail bytes for an item from the file service, using its path and name.
        /// </summary>
        byte[] FetchImage(FileOrFolderSetting item) {

            return DependencyService.Get<IFileInterface>().GetThumbnailBytes(item.Id, item.Name);

        }


        /// <summary>
        /// Widens the first two items to 300. With fewer than two items the indexer throws.
        /// </summary>
        void Button_OnClicked(object sender, EventArgs e) {

            FileOrFolderSettings[0].ItemWidth = "300";
            FileOrFolderSettings[1].ItemWidth = "300";
        }

        /// <summary>
        /// Marks only items already loaded; files on pages not yet fetched stay unmarked.
        /// </summary>
        private void selectAll_OnClicked(object sender, EventArgs e) {
            foreach (FileOrFolderSetting f in FileOrFolderSettings) {
                f.Selected = true;
            }
        }
        /// <summary>
        /// Clears the search and reloads the whole level.
        /// </summary>
        private void clearSearch_OnClicked(object sender, EventArgs e) {
            filter = false;
            clearFilter.IsVisible = false;
            LoadData();
        }
        private void popSearchCancel_OnClicked(object sender, EventArgs e) {
            Device.BeginInvokeOnMainThread(() => {
                popup4.Hide();
            });
        }

        private void popsearch_OnClicked(object sender, EventArgs e) {
            Device.BeginInvokeOnMainThread(() => {
                popup4.Show();
            });
        }
        private void popSearchOk_OnClicked(object sender, EventArgs e) {
            filter = true;
            clearFilter.IsVisible = true;
            // Load reads the search text and dates when it runs on the thread pool, after this
            // handler has returned.
            LoadData();
            Device.BeginInvokeOnMainThread(() => {
                popup4.Hide();
            });
        }

        private void refresh_OnClicked(object sender, EventArgs e) {
            refresh();
        }
        /// <summary>
        /// Asks LocalService to refresh using the current resource data, then unmarks every loaded
        /// item.
        /// </summary>
        private void refresh() {
            LocalService.RefreshDeviceMgr(LocalService.GetResourceVo());
            foreach (FileOrFolderSetting f in FileOrFolderSettings) {
                f.Selected = false;
            }
        }

        protected override void OnDisappearing() {

            // Set first, so that loops already queued stop before the handlers are removed.
            _disappearing = true;
            MessagingCenter.Unsubscribe<FileOrFolderSetting, FileOrFolderSetting>(this, "popRenameDeviceMgr");
            MessagingCenter.Unsubscribe<FileOrFolderSetting, FileOrFolderSetting>(this, "popinfoDeviceMgr");
            base.OnDisappearing();
            GC.Collect();
        }
    }
}
