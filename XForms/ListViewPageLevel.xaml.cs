/*
 * Shows one folder of a cloud-backed gallery as a grid of FileOrFolder items held in an observable
 * collection bound to the page. Each constructor stores the folder context and then queues work on
 * the main thread that initializes the cloud interface for the matching gallery, fills the list
 * with LoadTask and registers MessagingCenter handlers. Subfolders are listed in full, while files
 * come newest first in pages of CloudFilesLoadSize, and scrolling to the last item pulls the next
 * page through LoadMoreFiles. Selection lives in App.ResourceVo.SelectedCloudFiles, which other
 * page instances share. The toolbar handlers delete, cut, copy, paste, upload, clear revisions or
 * filter against that list, then reset counters and reload.
 */
using DLToolkit.Forms.Controls;
using Google.Apis.Drive.v3.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using XLabs.Platform.Services.Media;
using XForms.Classes;
using Xamarin.Forms.Xaml;
using XForms.ViewModel;
using FormsPopup;
using XForms.Model;
namespace XForms
{
    public partial class ListViewPageLevel : PopupPage
    {
        #region Property 
        /// <summary>
        /// Gallery identity and folder context; the gallery is always looked up by both name and
        /// id, except in LoadMoreFiles, which matches on name alone.
        /// </summary>
        private string _GalleryId;
        private string _GalleryName;
        private int _Index;
        private string _FolderId;
        /// <summary>
        /// Number of non-folder files added to FileOrFolders so far; each full load resets it to 0
        /// and it is the Skip offset for the next page.
        /// </summary>
        private int LoadItemCount;
        /// <summary>
        /// Count of every entry in lst, folders included, taken at load time; paging stops once
        /// LoadItemCount reaches it.
        /// </summary>
        private int TotalFilesCount;
        /// <summary>
        /// The most recent listing returned by the cloud; LoadMoreFiles and clearSearch_OnClicked
        /// reuse it without fetching again.
        /// </summary>
        List<Google.Apis.Drive.v3.Data.File> lst;
        XForms.Classes.CloudService _CloudService;
        /// <summary>
        /// Backing field for IsLoading; OnItemAppearing and LoadMoreFiles write it directly, so
        /// those writes raise no property change.
        /// </summary>
        private bool _IsLoading;
        /// <summary>
        /// True while a search filter is applied; OnItemAppearing checks it so paging does not
        /// append unfiltered files to a filtered view.
        /// </summary>
        private bool filter;
        /// <summary>
        /// When true, the listing comes from GetFilesInRoot instead of the contents of _FolderId.
        /// </summary>
        private bool _isRoot;
        /// <summary>
        /// Copied into every item; when it is false and _Index is 0, a synthetic Root entry is
        /// placed first in the list.
        /// </summary>
        private bool _FromRoot;
        public bool IsLoading { get { return _IsLoading; } set { _IsLoading = value; OnPropertyChanged(nameof(IsLoading)); } }
        public List<string> PathList { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<FileOrFolder> FileOrFolders { get; set; }
        /// <summary>
        /// Resolved once per page; CL.Initial must run with the gallery's cloud account before any
        /// listing or upload call.
        /// </summary>
        private ICloudInterface CL = DependencyService.Get<ICloudInterface>();
        private bool _Load;
        /// <summary>
        /// Checked inside the main-thread fill loops of LoadTask and reload so they stop adding
        /// items once the page has gone away; it is reset to false before each fill is queued.
        /// </summary>
        private bool _disappearing;
        /// <summary>
        /// Created inside the queued constructor work, so btnAdd_OnClicked depends on that work
        /// having run.
        /// </summary>
        private CameraViewModel cameraOps;
        #endregion
        #region Contructor
        /// <summary>
        /// Opens a subfolder by id; path holds the breadcrumb segments. A gallery with this name
        /// and id must exist in App.ResourceVo, because gv.Cloud is read without a null check.
        /// </summary>
        public ListViewPageLevel(string GalleryName, string GalleryId, int Index, string FolderId, List<string> path)
        {

            _GalleryId = GalleryId;
            _GalleryName = GalleryName;
            _FolderId = FolderId;
            _Index = Index;
            PathList = path;
            FileOrFolders = new System.Collections.ObjectModel.ObservableCollection<FileOrFolder>();
            InitializeComponent();
            BindingContext = this;
            // Queued instead of run inline, so this block runs after the constructor returns and
            // the XAML elements exist. LoadTask then runs synchronously on the main thread, cloud
            // listing call included.
            Device.BeginInvokeOnMainThread(() =>
            {
                cameraOps = new CameraViewModel();
                // For a gallery named Photos and a path of A and B, the text becomes "Photos-
                // A/B".
                breadcrumbs.Text = _GalleryName + "- " + String.Join("/", PathList);
                GalleryVo gv = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
                CL.Initial(gv.Cloud);
                LoadTask();
                refreshDevice();
            });
        }
        /// <summary>
        /// Same as the constructor above, but also records FromRoot, which decides whether the Root
        /// entry is added.
        /// </summary>
        public ListViewPageLevel(string GalleryName, string GalleryId, int Index, string FolderId, List<string> path, bool FromRoot)
        {

            _GalleryId = GalleryId;
            _GalleryName = GalleryName;
            _FromRoot = FromRoot;
            _FolderId = FolderId;
            _Index = Index;
            PathList = path;
            FileOrFolders = new System.Collections.ObjectModel.ObservableCollection<FileOrFolder>();
            InitializeComponent();
            BindingContext = this;
            Device.BeginInvokeOnMainThread(() =>
            {
                cameraOps = new CameraViewModel();
                breadcrumbs.Text = _GalleryName + "- " + String.Join("/", PathList);
                GalleryVo gv = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
                // Replaces the text set two lines above, so the breadcrumb shows the account email
                // instead of the gallery name, for example "someone- A/B".
                breadcrumbs.Text = gv.Cloud.accountEmail + "- " + String.Join("/", PathList);
                CL.Initial(gv.Cloud);
                LoadTask();
                refreshDevice();

            });
        }

        /// <summary>
        /// Opens the top of the gallery with folder id "root" and an empty path. _FromRoot is only
        /// taken from isRoot when Index is -1; for any other index it stays false.
        /// </summary>
        public ListViewPageLevel(string GalleryName, string GalleryId, int Index, bool isRoot)
        {
            _GalleryId = GalleryId;
            _GalleryName = GalleryName;
            _Index = Index;
            _isRoot = isRoot;
            _FolderId = "root";
            if (_Index == -1)
            {
                _FromRoot = _isRoot;
            }
            PathList = new List<string>();
            FileOrFolders = new System.Collections.ObjectModel.ObservableCollection<FileOrFolder>();
            InitializeComponent();
            BindingContext = this;
            Device.BeginInvokeOnMainThread(() =>
            {
                cameraOps = new CameraViewModel();
                GalleryVo gv = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
                CL.Initial(gv.Cloud);
                breadcrumbs.Text = gv.Cloud.accountEmail;
                LoadTask();
                refreshDevice();
            });
        }
        #endregion
        #region refreshDevice
        /// <summary>
        /// Sets the cut and copy counters once, then registers this instance for the page-level
        /// messages. Each subscription expects ListViewPageLevel as sender, so a message sent by
        /// any instance of this page reaches every instance still subscribed.
        /// </summary>
        private void refreshDevice()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ResourceVo vo = App.ResourceVo;
                // Counts entries flagged Cut or Copied; with three Cut entries btnCut shows "3",
                // and a zero count leaves the text empty instead of "0".
                int cutCount = vo.SelectedCloudFiles != null ? vo.SelectedCloudFiles.Where(x => x.Cut).Count() : 0;
                int copyCount = vo.SelectedCloudFiles != null ? vo.SelectedCloudFiles.Where(x => x.Copied).Count() : 0;
                btnCut.Text = cutCount != 0 ? cutCount.ToString() : "";
                btnCopy.Text = copyCount != 0 ? copyCount.ToString() : "";
            });
            MessagingCenter.Subscribe<ListViewPageLevel, string>(this, "reloadCloud", (sender, arg) =>
             {
                 // The selection is copied here, synchronously inside Send, before hopping to the
                 // main thread. trash_OnClicked clears SelectedCloudFiles right after sending, so
                 // without the copy the queued removal would find nothing.
                 List<FileVo> removed = App.ResourceVo.SelectedCloudFiles.ToList();
                 Device.BeginInvokeOnMainThread(() =>
                 {
                     foreach (FileVo f in removed)
                     {
                         // An id that is not in this page's list gives null, and removing null
                         // does nothing, so pages showing other folders are left as they are.
                         FileOrFolders.Remove(FileOrFolders.FirstOrDefault(x => x.Id == f.Id));
                     }

                 });
             });
            MessagingCenter.Subscribe<ListViewPageLevel, string>(this, "refreshCloudMgr", (sender, arg) =>
            {
                // Unchecks every item shown on this page; refresh() broadcasts this message so all
                // open instances drop their checks together.
                foreach (FileOrFolder m in FileOrFolders)
                {
                    m.Selected = false;
                }
            });
            MessagingCenter.Subscribe<ListViewPageLevel, string>(this, "setCutCopyCountCloudMgr", (sender, arg) =>
            {
                ResourceVo vo = App.ResourceVo;
                // Unlike the first count in this method, this handler reads SelectedCloudFiles
                // without a null check, so the list must exist by the time the message is sent.
                int cutCount = vo.SelectedCloudFiles.Where(x => x.Cut).Count();
                int copyCount = vo.SelectedCloudFiles.Where(x => x.Copied).Count();
                btnCut.Text = cutCount != 0 ? cutCount.ToString() : "";
                btnCopy.Text = copyCount != 0 ? copyCount.ToString() : "";
            });

            // Here the sender is an item rather than a page; the item itself arrives as arg and
            // its image URL is shown in popup2.
            MessagingCenter.Subscribe<FileOrFolder, FileOrFolder>(this, "previewFile", (sender, arg) =>
            {
                imgPreview.Source = arg.ImgUrl;
                popup2.Show();
            });
            MessagingCenter.Subscribe<ListViewPageLevel, string>(this, "closePreviewFile", (sender, arg) =>
            {
                popup2.Hide();
            });

        }
        #endregion
        #region LoadData
        /// <summary>
        /// Runs Load on a pool thread and does not wait for it; Load posts its list changes back to
        /// the main thread itself.
        /// </summary>
        private async void LoadDataTask()
        {
            await Task.Run(() => Load());
        }
        protected override void OnAppearing()
        {
            _Load = true;
        }

        #endregion
        #region Loadmore
        /// <summary>
        /// Triggers paging when the item that has just become visible is the last one in the grid's
        /// ItemsSource.
        /// </summary>
        async void OnItemAppearing(object Sender, ItemVisibilityEventArgs e)
        {
            var item = e.Item as FileOrFolder;

            // if there is already a refresh going on or not
            var grid = Sender as FlowListView;

            var items = grid.ItemsSource as System.Collections.IList;

            if (!_IsLoading && !filter && items != null)
            {
                // Math.Max keeps the index at 0 rather than -1; with 25 items the check compares
                // against items[24].
                if (e.Item == items[Math.Max(items.Count - 1, 0)])
                {
                    if (LoadItemCount >= TotalFilesCount)
                    {
                        return;
                    }
                    // Set before the await so later appearing events from the same scroll do not
                    // start a second page load.
                    _IsLoading = true;
                    await Task.Run(() => LoadMoreFiles());
                }
            }
        }
        /// <summary>
        /// Appends the next page of files. The query sorts non-folder files by ModifiedTime
        /// descending, skips LoadItemCount of them and takes CloudFilesLoadSize. With a page size
        /// of 20 and LoadItemCount at 20, it adds files 21 to 40. Skip's count is fixed when the
        /// query is built, so the increments posted below do not shift this page.
        /// </summary>
        async Task LoadMoreFiles()
        {
            _IsLoading = true;
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            if (TotalFilesCount > LoadItemCount)
            {
                ResourceVo vo = App.ResourceVo;
                PG.showDialog("Test", "Loading more....", LoadItemCount, TotalFilesCount);
                IFileInterface FI = DependencyService.Get<IFileInterface>();
                ICloudInterface CI = DependencyService.Get<ICloudInterface>();
                GalleryVo gv = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName);
                int i = LoadItemCount;
                foreach (Google.Apis.Drive.v3.Data.File f in lst.Where(x => x.MimeType != "application/vnd.google-apps.folder").OrderByDescending(x => x.ModifiedTime).Skip(LoadItemCount).Take(XForms.Classes.Resources.CloudFilesLoadSize))
                {
                    bool isExists = vo.SelectedCloudFiles.Any(x => x.Id == f.Id);
                    // Unlike the first page, items loaded here keep the thumbnail link for zip
                    // files as well and do not get the zip icon.
                    FileOrFolder FileOrFolder = new FileOrFolder
                    {
                        Index = _Index,
                        Folder = false,
                        FullName = f.Name,
                        Name = Utils.GetAbbrTitle(f.Name),
                        Id = f.Id,
                        fileSize = f.Size,
                        LastModified = f.ModifiedTime,
                        ImgUrl = f.ThumbnailLink,
                        GalleryID = _GalleryId,
                        GalleryName = _GalleryName,
                        ItemWidth = "68",
                        ItemHeight = "100",
                        PathList = PathList,
                        Selected = isExists,
                        FromRoot = _FromRoot,
                    };
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        FileOrFolders.Add(FileOrFolder);
                        // The counter only advances when the queued add runs, so it tracks what is
                        // actually in the collection.
                        LoadItemCount++;
                    });

                }
                PG.hideDialog();
            }
            // Queued after the adds posted above, so the loading flag is cleared behind them.
            Device.BeginInvokeOnMainThread(() => _IsLoading = false);
        }
        /// <summary>
        /// Performs a full synchronous load. It clears the list, resolves the gallery, creates a
        /// folder named after the gallery when no folder id is known, fetches the listing and
        /// rebuilds the list on the main thread. Constructors and trash_OnClicked call it directly,
        /// so the cloud calls run on the calling thread.
        /// </summary>
        private void LoadTask()
        {
            IsLoading = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                FileOrFolders.Clear();

            });
            ResourceVo vo = App.ResourceVo;
            GalleryVo gv = vo.Galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            if (gv != null)
            {
                if (string.IsNullOrEmpty(_FolderId) == true && gv != null)
                {
                    // With an empty _FolderId, a folder named after the gallery is created and its
                    // id is used as the current folder from then on.
                    CloudService cl = new CloudService(gv.Cloud);

                    Google.Apis.Drive.v3.Data.File dir = cl.CreateGallery(gv.Name, gv.Name);
                    _FolderId = dir.Id;
                }
                if (_isRoot)
                    lst = CL.GetFilesInRoot();
                else
                    lst = CL.GetFiles("", _FolderId, FileType.ALL);
                // Paging counters and the disappearing flag are reset before the fill is queued,
                // so a page that disappears afterwards can still stop it.
                TotalFilesCount = lst.Count();
                LoadItemCount = 0;
                _disappearing = false;
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The Root entry uses Index -2 and an empty path, which separates it from real
                    // folders that carry this page's index.
                    if (_Index == 0 && _FromRoot == false)
                    {
                        // Returns from the whole fill, so nothing is added and IsLoading stays
                        // true.
                        if (_disappearing)
                            return;
                        FileOrFolder root = new FileOrFolder { Index = -2, Folder = true, FullName = "Root", Name = "Root", ImgUrl = "Root.png", GalleryID = _GalleryId, GalleryName = _GalleryName, ItemWidth = "68", ItemHeight = "100", PathList = new System.Collections.Generic.List<string>(), Selected = false, FromRoot = _FromRoot };

                        FileOrFolders.Add(root);
                    }
                    // Every folder is added at once; only plain files are paged.
                    foreach (Google.Apis.Drive.v3.Data.File f in lst.Where(x => x.MimeType == "application/vnd.google-apps.folder"))
                    {
                        if (_disappearing)
                            break;
                        // Marks items that are already in the shared selection, so checks survive
                        // a reload.
                        bool isExists = vo.SelectedCloudFiles.Any(x => x.Id == f.Id);
                        FileOrFolder FileOrFolder = new FileOrFolder
                        {
                            Index = _Index,
                            Folder = true,
                            FullName = f.Name,
                            Name = Utils.GetAbbrTitle(f.Name),
                            Id = f.Id,
                            fileSize = f.Size,
                            LastModified = f.ModifiedTime,
                            ImgUrl = "Gallery.png",
                            GalleryID = _GalleryId,
                            GalleryName = _GalleryName,
                            ItemWidth = "68",
                            ItemHeight = "100",
                            PathList = PathList,
                            Selected = isExists,
                            FromRoot = _FromRoot

                        };


                        FileOrFolders.Add(FileOrFolder);
                    }

                    // Only the first page of files is added here, newest first. Any name ending in
                    // .zip, in any letter case, gets the zip.png icon instead of a thumbnail.
                    foreach (Google.Apis.Drive.v3.Data.File f in lst.Where(x => x.MimeType != "application/vnd.google-apps.folder").OrderByDescending(x => x.ModifiedTime).Take(XForms.Classes.Resources.CloudFilesLoadSize))
                    {
                        if (_disappearing)
                            break;
                        bool isExists = vo.SelectedCloudFiles.Any(x => x.Id == f.Id);
                        FileOrFolder FileOrFolder = new FileOrFolder
                        {
                            Index = _Index,
                            Folder = false,
                            FullName = f.Name,
                            Name = Utils.GetAbbrTitle(f.Name),
                            Id = f.Id,
                            fileSize = f.Size,
                            LastModified = f.ModifiedTime,
                            ImgUrl = Path.GetExtension(f.Name).ToUpper() == ".ZIP" ? "zip.png" : f.ThumbnailLink,
                            GalleryID = _GalleryId,
                            GalleryName = _GalleryName,
                            ItemWidth = "68",
                            ItemHeight = "100",
                            PathList = PathList,
                            Selected = isExists,
                            FromRoot = _FromRoot
                        };
                        FileOrFolders.Add(FileOrFolder);
                        LoadItemCount++;
                    }
                    IsLoading = false;
                    PG.hideDialog();
                });
            }
        }
        /// <summary>
        /// Repeats LoadTask's listing and fill without creating a missing gallery folder, so
        /// _FolderId must already be set unless _isRoot is true. btnMore_OnClicked calls it after
        /// clearing revisions.
        /// </summary>
        private void reload()
        {

            IsLoading = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                FileOrFolders.Clear();

            });
            ResourceVo vo = App.ResourceVo;
            GalleryVo gv = vo.Galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            if (gv != null)
            {
                if (_isRoot)
                    lst = CL.GetFilesInRoot();
                else
                    lst = CL.GetFiles("", _FolderId, FileType.ALL);
                TotalFilesCount = lst.Count();
                LoadItemCount = 0;
                _disappearing = false;
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (_Index == 0 && _FromRoot == false)
                    {
                        if (_disappearing)
                            return;
                        FileOrFolder root = new FileOrFolder { Index = -2, Folder = true, FullName = "Root", Name = "Root", ImgUrl = "Root.png", GalleryID = _GalleryId, GalleryName = _GalleryName, ItemWidth = "68", ItemHeight = "100", PathList = new System.Collections.Generic.List<string>(), Selected = false, FromRoot = _FromRoot };

                        FileOrFolders.Add(root);
                    }
                    foreach (Google.Apis.Drive.v3.Data.File f in lst.Where(x => x.MimeType == "application/vnd.google-apps.folder"))
                    {
                        if (_disappearing)
                            break;
                        bool isExists = vo.SelectedCloudFiles.Any(x => x.Id == f.Id);
                        FileOrFolder FileOrFolder = new FileOrFolder
                        {
                            Index = _Index,
                            Folder = true,
                            FullName = f.Name,
                            Name = Utils.GetAbbrTitle(f.Name),
                            Id = f.Id,
                            fileSize = f.Size,
                            LastModified = f.ModifiedTime,
                            ImgUrl = "Gallery.png",
                            GalleryID = _GalleryId,
                            GalleryName = _GalleryName,
                            ItemWidth = "68",
                            ItemHeight = "100",
                            PathList = PathList,
                            Selected = isExists,
                            FromRoot = _FromRoot

                        };
                        FileOrFolders.Add(FileOrFolder);
                    }
                    foreach (Google.Apis.Drive.v3.Data.File f in lst.Where(x => x.MimeType != "application/vnd.google-apps.folder").OrderByDescending(x => x.ModifiedTime).Take(XForms.Classes.Resources.CloudFilesLoadSize))
                    {
                        if (_disappearing)
                            break;
                        bool isExists = vo.SelectedCloudFiles.Any(x => x.Id == f.Id);
                        FileOrFolder FileOrFolder = new FileOrFolder
                        {
                            Index = _Index,
                            Folder = false,
                            FullName = f.Name,
                            Name = Utils.GetAbbrTitle(f.Name),
                            Id = f.Id,
                            fileSize = f.Size,
                            LastModified = f.ModifiedTime,
                            ImgUrl = Path.GetExtension(f.Name).ToUpper() == ".ZIP" ? "zip.png" : f.ThumbnailLink,
                            GalleryID = _GalleryId,
                            GalleryName = _GalleryName,
                            ItemWidth = "68",
                            ItemHeight = "100",
                            PathList = PathList,
                            Selected = isExists,
                            FromRoot = _FromRoot
                        };
                        FileOrFolders.Add(FileOrFolder);
                        LoadItemCount++;
                    }
                    IsLoading = false;
                    PG.hideDialog();
                });
            }
        }
        /// <summary>
        /// Does the same listing as LoadTask but shows the progress dialog first and never checks
        /// _disappearing. It runs on a pool thread through LoadDataTask, so the cloud call stays
        /// off the main thread and only the list changes are posted back.
        /// </summary>
        private async Task Load()
        {
            IsLoading = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                FileOrFolders.Clear();

            });
            ResourceVo vo = App.ResourceVo;
            GalleryVo gv = vo.Galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            PG.showDialog("Test", "Loading....");
            if (gv != null)
            {

                if (_isRoot)
                    lst = CL.GetFilesInRoot();
                else
                    lst = CL.GetFiles("", _FolderId, FileType.ALL);
                TotalFilesCount = lst.Count();
                LoadItemCount = 0;

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (_Index == 0 && _FromRoot == false)
                    {
                        FileOrFolder root = new FileOrFolder { Index = -2, Folder = true, FullName = "Root", Name = "Root", ImgUrl = "Root.png", GalleryID = _GalleryId, GalleryName = _GalleryName, ItemWidth = "68", ItemHeight = "100", PathList = new System.Collections.Generic.List<string>(), Selected = false, FromRoot = _FromRoot };

                        FileOrFolders.Add(root);
                    }
                    foreach (Google.Apis.Drive.v3.Data.File f in lst.Where(x => x.MimeType == "application/vnd.google-apps.folder"))
                    {
                        bool isExists = vo.SelectedCloudFiles.Any(x => x.Id == f.Id);
                        FileOrFolder FileOrFolder = new FileOrFolder
                        {
                            Index = _Index,
                            Folder = true,
                            FullName = f.Name,
                            Name = Utils.GetAbbrTitle(f.Name),
                            Id = f.Id,
                            fileSize = f.Size,
                            LastModified = f.ModifiedTime,
                            ImgUrl = "Gallery.png",
                            GalleryID = _GalleryId,
                            GalleryName = _GalleryName,
                            ItemWidth = "68",
                            ItemHeight = "100",
                            PathList = PathList,
                            Selected = isExists,
                            FromRoot = _FromRoot
                        };


                        FileOrFolders.Add(FileOrFolder);
                    }
                    foreach (Google.Apis.Drive.v3.Data.File f in lst.Where(x => x.MimeType != "application/vnd.google-apps.folder").OrderByDescending(x => x.ModifiedTime).Take(XForms.Classes.Resources.CloudFilesLoadSize))
                    {
                        bool isExists = vo.SelectedCloudFiles.Any(x => x.Id == f.Id);
                        FileOrFolder FileOrFolder = new FileOrFolder
                        {
                            Index = _Index,
                            Folder = false,
                            FullName = f.Name,
                            Name = Utils.GetAbbrTitle(f.Name),
                            Id = f.Id,
                            fileSize = f.Size,
                            LastModified = f.ModifiedTime,
                            ImgUrl = Path.GetExtension(f.Name).ToUpper() == ".ZIP" ? "zip.png" : f.ThumbnailLink,
                            GalleryID = _GalleryId,
                            GalleryName = _GalleryName,
                            ItemWidth = "68",
                            ItemHeight = "100",
                            PathList = PathList,
                            Selected = isExists,
                            FromRoot = _FromRoot
                        };
                        FileOrFolders.Add(FileOrFolder);
                        LoadItemCount++;

                    }
                    IsLoading = false;
                    PG.hideDialog();

                });
            }
        }
        #endregion
        #region popup1
        private void popCancel_OnClicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup1.Hide();

            });
        }
        /// <summary>
        /// Validates the folder name from popup1, creates the folder under _FolderId on a
        /// background thread and reloads on success. An empty name or an existing folder with the
        /// same trimmed name only sets messageLabel and keeps the popup open.
        /// </summary>
        private async void popOk_OnClicked(object sender, EventArgs e)
        {

            ICloudInterface CI = DependencyService.Get<ICloudInterface>();
            if (string.IsNullOrEmpty(folderNameEntry.Text))
            {
                messageLabel.Text = "Name is empty.";
            }
            else
            {
                if (CI.FindDirectory(folderNameEntry.Text.Trim(), folderNameEntry.Text.Trim(), _FolderId) != null)
                {
                    messageLabel.Text = "Folder name exists in current directory.";
                }
                else
                {
                    IProgressInterface PG = DependencyService.Get<IProgressInterface>();
                    IFileInterface FI = DependencyService.Get<IFileInterface>();
                    PG.showDialog("Test", "processing....");
                    dynamic newDir = null;
                    try
                    {
                        // If CreateDirectory throws, newDir stays null, so the user sees the
                        // failure toast and messageLabel also reads "Folder create failed."
                        await Task.Run(() =>
                        {
                            newDir = CI.CreateDirectory(folderNameEntry.Text, folderNameEntry.Text, _FolderId);
                        });
                        PG.hideDialog();
                    }
                    catch (Exception)
                    {
                        PG.hideDialog();
                        FI.ShowMessage("process failed, please try again.");
                    }
                    if (newDir != null)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            popup1.Hide();
                        });
                        LoadDataTask();
                    }
                    else
                    {
                        messageLabel.Text = "Folder create failed.";
                    }
                }
            }
        }
        #endregion
        #region Toolbar
        /// <summary>
        /// Only sets the Selected flag on the visible items; files on pages not loaded yet are not
        /// affected.
        /// </summary>
        private void selectAll_OnClicked(object sender, EventArgs e)
        {
            foreach (FileOrFolder m in FileOrFolders)
            {
                m.Selected = true;
            }
        }
        /// <summary>
        /// Removes the search filter by rebuilding the list from the cached lst without a new cloud
        /// call. Clearing filter lets paging resume from the first page.
        /// </summary>
        private void clearSearch_OnClicked(object sender, EventArgs e)
        {
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();

            ResourceVo vo = App.ResourceVo;
            filter = false;
            clearFilter.IsVisible = false;
            PG.showDialog("Test", "processing....");
            Device.BeginInvokeOnMainThread(() =>
            {
                FileOrFolders.Clear();

            });
            // TotalFilesCount is taken again from the same cached listing, so it does not change;
            // LoadItemCount restarts at 0 for the rebuilt first page.
            TotalFilesCount = lst.Count();
            LoadItemCount = 0;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (_Index == 0 && _FromRoot == false)
                {
                    FileOrFolder root = new FileOrFolder { Index = -2, Folder = true, FullName = "Root", Name = "Root", ImgUrl = "Root.png", GalleryID = _GalleryId, GalleryName = _GalleryName, ItemWidth = "68", ItemHeight = "100", PathList = new System.Collections.Generic.List<string>(), Selected = false, FromRoot = _FromRoot };
                    FileOrFolders.Add(root);
                }
                foreach (Google.Apis.Drive.v3.Data.File f in lst.Where(x => x.MimeType == "application/vnd.google-apps.folder"))
                {
                    bool isExists = vo.SelectedCloudFiles.Any(x => x.Id == f.Id);
                    FileOrFolder FileOrFolder = new FileOrFolder
                    {
                        Index = _Index,
                        Folder = true,
                        FullName = f.Name,
                        Name = Utils.GetAbbrTitle(f.Name),
                        Id = f.Id,
                        fileSize = f.Size,
                        LastModified = f.ModifiedTime,
                        ImgUrl = "Gallery.png",
                        GalleryID = _GalleryId,
                        GalleryName = _GalleryName,
                        ItemWidth = "68",
                        ItemHeight = "100",
                        PathList = PathList,
                        Selected = isExists,
                        FromRoot = _FromRoot
                    };


                    FileOrFolders.Add(FileOrFolder);
                }
                foreach (Google.Apis.Drive.v3.Data.File f in lst.Where(x => x.MimeType != "application/vnd.google-apps.folder").OrderByDescending(x => x.ModifiedTime).Take(XForms.Classes.Resources.CloudFilesLoadSize))
                {
                    bool isExists = vo.SelectedCloudFiles.Any(x => x.Id == f.Id);
                    FileOrFolder FileOrFolder = new FileOrFolder
                    {
                        Index = _Index,
                        Folder = false,
                        FullName = f.Name,
                        Name = Utils.GetAbbrTitle(f.Name),
                        Id = f.Id,
                        fileSize = f.Size,
                        LastModified = f.ModifiedTime,
                        ImgUrl = f.ThumbnailLink,
                        GalleryID = _GalleryId,
                        GalleryName = _GalleryName,
                        ItemWidth = "68",
                        ItemHeight = "100",
                        PathList = PathList,
                        Selected = isExists,
                        FromRoot = _FromRoot
                    };
                    FileOrFolders.Add(FileOrFolder);
                    LoadItemCount++;

                }
                IsLoading = false;
                PG.hideDialog();

            });
        }

        /// <summary>
        /// Offers three actions. Create Folder opens popup1, whose OK handler does the work. Take
        /// Picture and Select Picture upload an image into _FolderId on a background thread.
        /// </summary>
        private async void btnAdd_OnClicked(object sender, EventArgs e)
        {

            IFileInterface FI = DependencyService.Get<IFileInterface>();
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();


            LocalService.GetResourceVo();
            string action = await App.NavPage.DisplayActionSheet("", "Cancel", "", "Create Folder", "Take Picture", "Select Picture");
            GalleryVo gv = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
            if (action == "Create Folder")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    popup1.Show();

                });

            }

            if (action == "Take Picture")
            {
                // A null result means no picture was taken, and nothing else happens.
                var file = await cameraOps.TakePicture();
                if (file != null)
                {
                    PG.showDialog("Test", "Uploading....");
                    string filename = Utils.GetNameFromPath(file.Path);
                    string fileId = string.Empty;
                    try
                    {
                        await Task.Run(() =>
                        {
                            // The remote name and title are both the local file name, and the
                            // upload is stamped with the current time.
                            fileId = CL.CreateFile(filename, filename, _FolderId, file.Path, DateTime.Now);
                        });
                        PG.hideDialog();
                    }
                    catch (Exception)
                    {

                        FI.ShowMessage("process failed, please try again.");
                    }


                    if (string.IsNullOrEmpty(fileId) == false)
                    {
                        // The local capture is deleted only after the upload returns a file id.
                        // The list is reloaded below whether or not the upload worked.
                        FI.DeleteFile(file.Path, true);
                        FI.ShowMessage("added sucessfully");
                    }
                    else
                    {
                        FI.ShowMessage("add file failed");
                    }
                    PG.hideDialog();
                    LoadDataTask();
                }

            }
            else if (action == "Select Picture")
            {
                await cameraOps.SelectPicture();
                string source = cameraOps.PhotoPath;
                // An empty PhotoPath means no picture was chosen. The method returns before any
                // dialog is shown, and the chosen file is not deleted after upload.
                if (string.IsNullOrEmpty(source) == true)
                {
                    return;
                }
                PG.showDialog("Test", "Uploading....");
                string fileId = string.Empty;
                try
                {
                    await Task.Run(() =>
                    {
                        fileId = CL.CreateFile(Utils.GetNameFromPath(source), Utils.GetNameFromPath(source), _FolderId, source, DateTime.Now);
                    });
                    PG.hideDialog();
                }
                catch (Exception)
                {

                    FI.ShowMessage("process failed, please try again.");
                }
                if (string.IsNullOrEmpty(fileId) == false)
                {
                    FI.ShowMessage("file added sucessfully");
                    LoadDataTask();
                }
                else
                {
                    FI.ShowMessage("add file failed");
                }
                PG.hideDialog();
            }

        }
        /// <summary>
        /// Deletes every file in the shared selection after the user confirms. With an empty or
        /// null selection it only shows "no files selected."
        /// </summary>
        private async void trash_OnClicked(object sender, EventArgs e)
        {
            ResourceVo vo = App.ResourceVo;
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            if (vo.SelectedCloudFiles != null && vo.SelectedCloudFiles.Count > 0)
            {
                string action = await App.NavPage.DisplayActionSheet("Action", "Cancel", "", "Delete the files");
                if (action == "Delete the files")
                {
                    try
                    {
                        PG.showDialog("Test", "Processing....");
                        await Task.Run(() =>
                        {
                            CL.DeleteFiles(vo.SelectedCloudFiles);
                        });
                        FI.ShowMessage("files deleted sucessfully.");

                        // Sent before the selection is cleared; each subscribed page's reloadCloud
                        // handler copies the selection inside this synchronous Send, so it still
                        // knows which ids to remove.
                        MessagingCenter.Send<ListViewPageLevel, string>(this, "reloadCloud", "reloadCloud_trash");
                        vo.SelectedCloudFiles.Clear();

                        // refresh() resets checks and counters on every open instance, and
                        // LoadTask then lists the folder again synchronously.
                        refresh();
                        LoadTask();
                    }
                    catch (Exception)
                    {

                        FI.ShowMessage("files delete failed.");
                    }
                }
            }
            else
            {
                FI.ShowMessage("no files selected.");
            }
            PG.hideDialog();
        }
        /// <summary>
        /// Switches the whole selection to cut mode; Cut and Copied are kept exclusive per entry.
        /// With four selected entries btnCut shows "4" and btnCopy is blanked.
        /// </summary>
        private void cut_OnClicked(object sender, EventArgs e)
        {
            ResourceVo vo = App.ResourceVo;
            foreach (FileVo f in vo.SelectedCloudFiles)
            {
                f.Copied = false;
                f.Cut = true;
            }
            int cutCount = vo.SelectedCloudFiles.Where(x => x.Cut).Count();
            btnCut.Text = cutCount != 0 ? cutCount.ToString() : "";
            btnCopy.Text = "";
            // Other open instances update their counters through this message; this instance's own
            // handler recomputes the same values.
            MessagingCenter.Send<ListViewPageLevel, string>(this, "setCutCopyCountCloudMgr", "setCutCopyCount");
        }
        /// <summary>
        /// Mirror of cut_OnClicked: every selected entry becomes Copied and not Cut, and btnCut is
        /// blanked.
        /// </summary>
        private void copy_OnClicked(object sender, EventArgs e)
        {
            ResourceVo vo = App.ResourceVo;
            foreach (FileVo f in vo.SelectedCloudFiles)
            {
                f.Copied = true;
                f.Cut = false;
            }
            int copyCount = vo.SelectedCloudFiles.Where(x => x.Copied).Count();
            btnCopy.Text = copyCount != 0 ? copyCount.ToString() : "";
            btnCut.Text = "";
            MessagingCenter.Send<ListViewPageLevel, string>(this, "setCutCopyCountCloudMgr", "setCutCopyCount");
        }
        /// <summary>
        /// Pastes the shared selection into _FolderId. The mode comes from the first selected entry
        /// alone: if it is Cut, every selected entry is moved; if it is Copied, every selected
        /// entry is copied. For example, a selection of two cut entries sends both to Move in one
        /// call.
        /// </summary>
        private async void paste_OnClicked(object sender, EventArgs e)
        {
            ResourceVo ResourceVo = App.ResourceVo;
            GalleryVo gv = ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();
            ICloudInterface CI = DependencyService.Get<ICloudInterface>();
            bool result = false;
            // At least one entry must be Cut or Copied; otherwise the user sees "no files
            // selected" and nothing is sent.
            if (ResourceVo.SelectedCloudFiles.Where(x => x.Copied == true || x.Cut == true).Count() > 0)
            {
                PG.showDialog("Test", "Processing....");
                await Task.Run(() =>
                {
                    FileVo op = ResourceVo.SelectedCloudFiles.First();
                    if (op.Cut == true)
                    {
                        result = CI.Move(ResourceVo.SelectedCloudFiles, _FolderId);
                        if (result)
                        {

                            // Sent from the background thread after a successful move, so every
                            // subscribed page drops the moved ids from its list through its own
                            // main-thread removal.
                            MessagingCenter.Send<ListViewPageLevel, string>(this, "reloadCloud", "reloadCloud_cut");

                        }
                    }
                    else if (op.Copied == true)
                    {
                        result = CI.Copy(ResourceVo.SelectedCloudFiles, _FolderId);
                    }

                });
                MessagingCenter.Send<ListViewPageLevel, string>(this, "setCutCopyCountCloudMgr", "setCutCopyCount");

                PG.hideDialog();
            }
            else
            {
                FI.ShowMessage("no files selected");
                return;
            }
            // On success the selection checks and counters are reset and the folder is reloaded on
            // a pool thread; on failure the list is left as it is.
            if (result)
            {
                refresh();
                LoadDataTask();
            }
            else
            {
                FI.ShowMessage("process failed");
            }


        }
        private void clearRevision_OnClicked(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Deletes old revisions of each selected file after the user confirms. It refuses an empty
        /// selection, so at least one ClearRevisions call runs.
        /// </summary>
        private async void btnMore_OnClicked(object sender, EventArgs e)
        {


            IFileInterface FI = DependencyService.Get<IFileInterface>();
            IProgressInterface PG = DependencyService.Get<IProgressInterface>();

            ICloudInterface CI = DependencyService.Get<ICloudInterface>();
            ResourceVo ResourceVo = App.ResourceVo;
            if (ResourceVo.SelectedCloudFiles.Count == 0)
            {
                FI.ShowDialog("Alert", "no files selected.");
                return;
            }
            string action = await App.NavPage.DisplayActionSheet("Action", "Cancel", "", "Clear history files");
            if (action == "Clear history files")
            {

                PG.showDialog("Test", "Processing....");
                bool result = false;
                await Task.Run(() =>
                {
                    // Stops at the first file whose call returns false. With three files where the
                    // second fails, the third is never processed and the error dialog is shown.
                    foreach (FileVo f in ResourceVo.SelectedCloudFiles)
                    {
                        result = CI.ClearRevisions(f.Id);
                        if (!result)
                        {
                            result = false;
                            break;
                        }
                    }
                });
                if (result)
                {
                    // On success the selection is emptied and persisted through LocalService
                    // before the synchronous reload.
                    ResourceVo.SelectedCloudFiles.Clear();
                    LocalService.SetResourceVo(ResourceVo);
                    reload();
                    PG.hideDialog();
                    FI.ShowMessage("done sucessfully");
                }
                else
                {
                    FI.ShowDialog("Error", "process failed, please try again.");
                }
            }
            PG.hideDialog();
        }
        private void refresh_OnClicked(object sender, EventArgs e)
        {
            refresh();
        }
        /// <summary>
        /// Resets selection state across pages. It passes the shared ResourceVo to LocalService,
        /// unchecks the items shown here, then broadcasts so every open instance recomputes its
        /// counters and unchecks its own items.
        /// </summary>
        private void refresh()
        {
            LocalService.RefreshCloudMgr(App.ResourceVo);
            foreach (FileOrFolder m in FileOrFolders)
            {
                m.Selected = false;
            }
            MessagingCenter.Send<ListViewPageLevel, string>(this, "setCutCopyCountCloudMgr", "setCutCopyCount");
            MessagingCenter.Send<ListViewPageLevel, string>(this, "refreshCloudMgr", "refresh");
            // The counters are blanked last, after the broadcast handler has recomputed them from
            // the selection.
            btnCopy.Text = "";
            btnCut.Text = "";
        }
        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }
        private void popsearch_OnClicked(object sender, EventArgs e)
        {

            Device.BeginInvokeOnMainThread(() =>
            {
                popup4.Show();

            });

        }

        #endregion
        #region popup4
        private void popSearchCancel_OnClicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup4.Hide();

            });
        }

        /// <summary>
        /// The filter flag is set before filtering so no page load appends unfiltered files
        /// afterwards.
        /// </summary>
        private void popSearchOk_OnClicked(object sender, EventArgs e)
        {
            filter = true;
            clearFilter.IsVisible = true;
            FilterData();
            Device.BeginInvokeOnMainThread(() =>
            {
                popup4.Hide();

            });

        }
        #endregion
        #region popup2
        /// <summary>
        /// Sent as a message rather than hiding popup2 directly, so every subscribed instance
        /// closes its preview.
        /// </summary>
        private void pop2Close_OnClicked(object sender, EventArgs e)
        {
            MessagingCenter.Send<ListViewPageLevel, string>(this, "closePreviewFile", "closePreviewFile");
        }
        #endregion
        #region Function
        /// <summary>
        /// Filters only the items already in the collection, not the full cached listing, so files
        /// on pages not loaded yet are never matched. The name test is a case-insensitive contains
        /// on the trimmed search text. The date test keeps items from midnight of the From day up
        /// to and including midnight after the To day; with both pickers on the same day, one full
        /// day is kept.
        /// </summary>
        private void FilterData()
        {
            List<FileOrFolder> lst = FileOrFolders.ToList();
            if (string.IsNullOrEmpty(searchEntry.Text) == false)
            {
                lst = lst.Where(x => x.Name.ToLower().Contains(searchEntry.Text.Trim().ToLower())).ToList();
            }
            lst = lst.Where(x => ((x.LastModified <= dtTo.Date.AddDays(1) && x.LastModified >= dtFrom.Date))).ToList();
            Device.BeginInvokeOnMainThread(() =>
            {
                // The collection is replaced on the main thread with the matches, and their
                // original order is kept.
                FileOrFolders.Clear();
                foreach (FileOrFolder m in lst)
                {
                    FileOrFolders.Add(m);
                }

            });


        }
        #endregion
        protected override void OnDisappearing()
        {
            // Lets any fill loop still queued on the main thread stop before adding more items.
            _disappearing = true;
            _Load = false;
            base.OnDisappearing();
            GC.Collect();
        }
    }
}
