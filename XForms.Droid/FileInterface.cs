/*
 * Serves the shared IFileInterface on Android through Xamarin.Forms DependencyService, turning a
 * storage type and a list of folder names into a path by plain string joining onto a root. Most
 * writing operations run inside Try and report failure as false, while others, such as
 * EmptyFolder, CopyDirectory, SaveImageFile and Rotate, let exceptions reach the caller. Toasts,
 * dialogs and started activities are posted to the main thread. Images are decoded, scaled and
 * drawn with SkiaSharp and re-encoded through Encode; PDFs are built with PdfSharp and zips with
 * System.IO.Compression. GetThumbnailPath fills the thumbnail cache lazily, and InitialThumb fills
 * it ahead of time for every image under a folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using Android.Widget;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Xamarin.Forms;
using static XForms.Classes.Resources;

[assembly: Xamarin.Forms.Dependency(typeof(XForms.Droid.FileInterface))]
namespace XForms.Droid
{
    // Storage, thumbnails, PDFs and zips on the device's folders; an item's Id is its full path and a PathList
    // holds folder names under the root of its storage. Thumbnails are cached in ".Sky_thumb" under the SD root.
    [Preserve(AllMembers = true)]
    public class FileInterface : Java.Lang.Object, IFileInterface
    {
        /// <summary>
        /// Bound in pixels for both sides of cached and CreateThumb thumbnails; GetThumbnailBytes
        /// never enlarges, so smaller images keep their size.
        /// </summary>
        const int ThumbSize = 200;
        /// <summary>
        /// Lower-case with the dot, matching HasExtension, which lower-cases Path.GetExtension
        /// first: "photo.JPG" counts as an image, and a file without an extension matches no list.
        /// </summary>
        static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
        static readonly string[] MovieExt = { ".mp4", ".3gp", ".mkv", ".avi", ".mov", ".webm" };
        static readonly string[] DocExt = { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt" };

        /// <summary>
        /// Roots are re-read on each use and lose a trailing '/', so Join and the "/"
        /// concatenations below produce single separators.
        /// </summary>
        static string Sd => Android.OS.Environment.ExternalStorageDirectory.AbsolutePath.TrimEnd('/');
        static string Internal => Android.OS.Environment.DataDirectory.AbsolutePath.TrimEnd('/');
        static string Usb => Android.OS.Environment.StorageDirectory.AbsolutePath.TrimEnd('/');
        /// <summary>
        /// StorageImages and SearchStorageFiles skip paths under this folder, so cached thumbnails
        /// never get thumbnails or search hits of their own.
        /// </summary>
        static string ThumbDir => Sd + "/.Sky_thumb";
        static string Bin => Sd + "/Recycle Bin";
        /// <summary>
        /// The job, memory and close calls below go to this activity; the cast throws if
        /// Forms.Context is not a MainActivity.
        /// </summary>
        static MainActivity Main => (MainActivity)Forms.Context;

        /// <summary>
        /// Folds the names onto the root with '/': Join("/sd", ["DCIM", "Camera"]) gives
        /// "/sd/DCIM/Camera", and an empty list gives the root unchanged.
        /// </summary>
        static string Join(string root, IEnumerable<string> names) => names.Aggregate(root, (p, n) => p + "/" + n);
        /// <summary>
        /// Internal and FlashDrive pick their own roots, with the drive string taken as a path;
        /// every other type falls back to the SD root.
        /// </summary>
        static string Root(DeviceStorageType type, string drive) =>
            type == DeviceStorageType.Internal ? Internal : type == DeviceStorageType.FlashDrive ? drive.TrimEnd('/') : Sd;

        // Callers without a storage type: the drive's root when given, else SD, or internal storage where only it has the folder.
        static string Under(List<string> PathList, string driveRoot)
        {
            // A given drive root wins outright, even when the folder does not exist there.
            if (!string.IsNullOrEmpty(driveRoot))
                return Join(driveRoot.TrimEnd('/'), PathList);
            string sd = Join(Sd, PathList), inner = Join(Internal, PathList);
            // Example: PathList ["Notes"], with no Notes folder under the SD root but one under
            // internal storage, resolves to the internal path; when both or neither exist, the SD
            // path is returned.
            return !Directory.Exists(sd) && Directory.Exists(inner) ? inner : sd;
        }

        /// <summary>
        /// A missing folder yields an empty array instead of an exception, and full paths sort
        /// case-insensitively, so "b" lists before "C".
        /// </summary>
        static string[] Dirs(string dir) => Directory.Exists(dir) ? Directory.GetDirectories(dir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray() : new string[0];
        static string[] Files(string dir) => Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray() : new string[0];
        static bool HasExtension(string path, string[] ext) => ext.Contains(Path.GetExtension(path).ToLowerInvariant());
        /// <summary>
        /// Lazy and recursive over all subfolders; unlike Dirs and Files, it throws when dir does
        /// not exist.
        /// </summary>
        static IEnumerable<string> StorageImages(string dir) =>
            Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Where(f => HasExtension(f, ImageExt) && !f.StartsWith(ThumbDir + "/"));

        /// <summary>
        /// Id and Path are both the full path; Size is the byte length of an existing file, and 0
        /// for folders and missing files.
        /// </summary>
        static FileVo ToFileVo(string path, bool folder)
        {
            FileSystemInfo info = folder ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            return new FileVo
            {
                Id = path, Path = path, Name = info.Name, isFolder = folder, CreationTime = info.CreationTime, LastModified = info.LastWriteTime,
                Size = !folder && info.Exists ? ((FileInfo)info).Length : 0
            };
        }

        /// <summary>
        /// Only calendar days count, both ends inclusive, so a file changed early on dtFrom's day
        /// passes even when dtFrom holds a later time; a null or empty query accepts any name, and
        /// any other query matches case-insensitively anywhere in the name.
        /// </summary>
        static bool Match(FileVo f, string query, DateTime dtFrom, DateTime dtTo) =>
            (string.IsNullOrEmpty(query) || f.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) && f.LastModified.Date >= dtFrom.Date && f.LastModified.Date <= dtTo.Date;

        /// <summary>
        /// Any exception becomes false, with its detail dropped; work done before the throw stays,
        /// so a multi-item copy that fails on its second item leaves the first copied.
        /// </summary>
        static bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Recreates src under dst level by level, merging into folders that already exist and
        /// overwriting files of the same name.
        /// </summary>
        static void CopyTree(string src, string dst)
        {
            string[] files = Directory.GetFiles(src), dirs = Directory.GetDirectories(src);
            Directory.CreateDirectory(dst);
            foreach (string f in files)
                File.Copy(f, dst + "/" + Path.GetFileName(f), true);
            foreach (string d in dirs)
                CopyTree(d, dst + "/" + Path.GetFileName(d));
        }

        /// <summary>
        /// Activity starts are posted to the main thread, so callers on worker threads may use
        /// OpenFile, Share and the store link.
        /// </summary>
        static void Start(Intent intent) => Device.BeginInvokeOnMainThread(() => Forms.Context.StartActivity(intent));

        /// <summary>
        /// Quality 90 applies to lossy formats; JPEG is the default used by thumbnails, merges,
        /// labels and PDF pages.
        /// </summary>
        static byte[] Encode(SKBitmap bitmap, SKEncodedImageFormat format = SKEncodedImageFormat.Jpeg)
        {
            using (SKData data = bitmap.Encode(format, 90))
                return data.ToArray();
        }

        // jobs, memory and app: the current activity's own methods
        public long CheckMemory() => Main.CheckMemory();
        public void CloseApp() => Main.Close();
        public bool CheckScheduleJobStatus() => Main.CheckJobStatus();
        public void ScheduleJob(bool requiresIdle, bool requiresCharging, bool Unmetered) => Main.ScheduleJob(requiresIdle, requiresCharging, Unmetered);
        public void ScheduleJob() => Main.ScheduleJob(false, false, false);
        public bool StopSyncJob() => Main.StopSyncJob();
        public void FinishJob(int Jobid) => Main.FinishJob(Jobid);
        public void FinishJob() => Main.FinishJob();
        public void CancelAllJobs() => Main.CancelAllJobs();
        public void ShowRoot() => ShowMessage(GetRoot());
        /// <summary>
        /// Posts the gallery name as the sender of a "GoogleSign" message, received by whatever
        /// subscribed to that message with a string sender.
        /// </summary>
        public void GoogleAccountSelection(string GalleryName) => MessagingCenter.Send<string>(GalleryName, "GoogleSign");

        public void RequestUsbPermission()
        {
            // the drives under the USB setting are readable as they are: nothing to grant
        }

        public void openSKProInStore() => Start(new Intent(Intent.ActionView).SetData(Android.Net.Uri.Parse("market://details?id=" + Forms.Context.PackageName)));

        public void ShowMessage(string text) => Device.BeginInvokeOnMainThread(() => Toast.MakeText(Forms.Context, text, ToastLength.Long).Show());

        public void ShowDialog(string title, string text)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(Forms.Context);
                builder.SetTitle(title);
                builder.SetMessage(text);
                builder.SetPositiveButton("OK", (sender, args) => { });
                builder.Create().Show();
            });
        }

        public void OpenFile(string filePath)
        {
            string mime = MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant());
            Intent intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(Android.Net.Uri.FromFile(new Java.IO.File(filePath)), mime ?? "*/*");
            // GrantReadUriPermission lets the chosen app read the file behind the URI.
            intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);
            Start(intent);
        }

        public void Share(string title, List<string> filePath)
        {
            Intent intent = new Intent(Intent.ActionSendMultiple);
            intent.SetType("*/*");
            // Every path becomes a file URI in one ExtraStream list, and the chooser, titled with
            // title, lets the user pick the target app.
            intent.PutParcelableArrayListExtra(Intent.ExtraStream, filePath.Select(p => (IParcelable)Android.Net.Uri.FromFile(new Java.IO.File(p))).ToList());
            Start(Intent.CreateChooser(intent, title));
        }

        // roots and named folders
        public string GetRoot() => Sd;
        public string ExternalStorageDirectory() => Sd;
        public string InternalStorageRootDirectory() => Internal;
        public string InternalStorageDirectory() => Forms.Context.FilesDir.AbsolutePath;
        public string DirectoryDcim() => Sd + "/" + Android.OS.Environment.DirectoryDcim;
        /// <summary>
        /// Only the folder name, unlike DirectoryDcim, which prefixes the SD root; Downloads and
        /// Pictures likewise return bare names.
        /// </summary>
        public string Dcim() => Android.OS.Environment.DirectoryDcim;
        public string Downloads() => Android.OS.Environment.DirectoryDownloads;
        public string Pictures() => Android.OS.Environment.DirectoryPictures;
        public string MyWorkingFolder() => "My Working Folder";
        /// <summary>
        /// Full path of a folder: for example, the Internal type with ["A", "B"] gives the data
        /// directory plus "/A/B".
        /// </summary>
        public string GetDirectory(List<string> PathList, DeviceStorageType storageType, string driveName) => Join(Root(storageType, driveName), PathList);

        public DeviceInformation DeviceInfo()
        {
            // Figures are for the SD root's file system: total bytes, and the bytes available to
            // this app.
            StatFs stat = new StatFs(GetRoot());
            return new DeviceInformation { TotalExternalStorage = stat.TotalBytes, FreeExternalStorage = stat.AvailableBytes };
        }

        // folders and files
        public bool IsFolderExists(string Name, List<string> PathList, DeviceStorageType storageType, string driveName = "") => Directory.Exists(GetDirectory(PathList, storageType, driveName) + "/" + Name);
        public bool IsFileExists(string Name, List<string> PathList, DeviceStorageType storageType, string driveName = "") => File.Exists(GetDirectory(PathList, storageType, driveName) + "/" + Name);
        /// <summary>
        /// The name is trimmed, missing parents are created too, and a folder that already exists
        /// still returns true.
        /// </summary>
        public bool CreateFolder(string Name, List<string> PathList, DeviceStorageType storageType, string driveName = "") => Try(() => Directory.CreateDirectory(GetDirectory(PathList, storageType, driveName) + "/" + Name.Trim()));

        /// <summary>
        /// Renaming stays within one folder; an existing target or a missing source makes the move
        /// throw, so false is returned.
        /// </summary>
        public bool RenameFolder(string Name, string newName, List<string> PathList, DeviceStorageType storageType, string driveName = "")
        {
            string dir = GetDirectory(PathList, storageType, driveName);
            return Try(() => Directory.Move(dir + "/" + Name, dir + "/" + newName));
        }

        public bool RenameFile(string Name, string newName, List<string> PathList, DeviceStorageType storageType, string driveName = "")
        {
            string dir = GetDirectory(PathList, storageType, driveName);
            return Try(() => File.Move(dir + "/" + Name, dir + "/" + newName));
        }

        /// <summary>
        /// Each item keeps its own name under the destination; files overwrite, and folders merge
        /// through CopyTree.
        /// </summary>
        public bool Copy(List<FileVo> from, List<string> PathList, DeviceStorageType storageType, string driveName)
        {
            string to = GetDirectory(PathList, storageType, driveName);
            return Try(() => from.ForEach(f =>
            {
                if (f.isFolder)
                    CopyTree(f.Id, to + "/" + Path.GetFileName(f.Id));
                else
                    File.Copy(f.Id, to + "/" + Path.GetFileName(f.Id), true);
            }));
        }

        /// <summary>
        /// Files replace same-named ones, but a folder whose name already exists at the destination
        /// makes Directory.Move throw, which ends the loop with the earlier items already moved.
        /// </summary>
        public bool Move(List<FileVo> from, List<string> PathList, DeviceStorageType storageType, string driveName)
        {
            string to = GetDirectory(PathList, storageType, driveName);
            return Try(() => from.ForEach(f =>
            {
                if (f.isFolder)
                    Directory.Move(f.Id, to + "/" + Path.GetFileName(f.Id));
                else
                    File.Move(f.Id, to + "/" + Path.GetFileName(f.Id), true);
            }));
        }

        public bool MoveFile(string from, List<string> PathList, DeviceStorageType storageType, string driveName) =>
            Try(() => File.Move(from, GetDirectory(PathList, storageType, driveName) + "/" + Path.GetFileName(from), true));
        public bool CopyFile(string Id, List<string> Destination, DeviceStorageType storageType, string driveName) =>
            Try(() => File.Copy(Id, GetDirectory(Destination, storageType, driveName) + "/" + Path.GetFileName(Id), true));
        /// <summary>
        /// Not wrapped in Try, so failures reach the caller.
        /// </summary>
        public void CopyDirectory(String Source, List<String> Destination, DeviceStorageType storageType, string driveName) =>
            CopyTree(Source, GetDirectory(Destination, storageType, driveName) + "/" + Path.GetFileName(Source));

        // not permanent: into "Recycle Bin" under the SD root, in place of an item of the same name there
        public bool DeleteFile(string Id, Boolean Permanent)
        {
            return Try(() =>
            {
                if (Permanent)
                    File.Delete(Id);
                else
                {
                    // The bin folder is created first because File.Move needs its target folder to
                    // exist.
                    Directory.CreateDirectory(Bin);
                    File.Move(Id, Bin + "/" + Path.GetFileName(Id), true);
                }
            });
        }

        public bool DeleteFolder(string Id, Boolean Permanent)
        {
            return Try(() =>
            {
                if (Permanent)
                    Directory.Delete(Id, true);
                else
                {
                    string to = Bin + "/" + Path.GetFileName(Id);
                    // Directory.Move cannot replace a folder, so a same-named one in the bin is
                    // removed first, unless it is the very folder being deleted.
                    if (to != Id && Directory.Exists(to))
                        Directory.Delete(to, true);
                    Directory.CreateDirectory(Bin);
                    Directory.Move(Id, to);
                }
            });
        }

        /// <summary>
        /// Clears the folder's files and subfolders but keeps the folder itself; a missing folder
        /// throws instead of returning.
        /// </summary>
        public void EmptyFolder(List<string> PathList, DeviceStorageType storageType, string driveName)
        {
            string dir = GetDirectory(PathList, storageType, driveName);
            foreach (string f in Directory.GetFiles(dir))
                File.Delete(f);
            foreach (string d in Directory.GetDirectories(dir))
                Directory.Delete(d, true);
        }

        // listings (full paths)
        public string[] GetAllDirectories() => Dirs(Sd);
        public String[] GetAllInternalDirectories() => Dirs(Internal);
        public String[] GetAllStorageDirectories() => Dirs(Usb);
        public List<FileVo> GetAllUsbDir() => Dirs(Usb).Select(d => { FileVo v = ToFileVo(d, true); v.IsExternalStorageRemovable = true; return v; }).ToList();
        /// <summary>
        /// Folders come first, then files, each group sorted on its own.
        /// </summary>
        public string[] GetDirectoriesAndFiles(List<string> PathList) => Dirs(Under(PathList, "")).Concat(Files(Under(PathList, ""))).ToArray();
        public string[] GetDirectories(List<string> PathList) => Dirs(Under(PathList, ""));
        /// <summary>
        /// Under takes driveName as a root path, not as a name.
        /// </summary>
        public string[] GetDirectories(List<string> PathList, string driveName) => Dirs(Under(PathList, driveName));
        public string[] GetFiles(List<string> PathList) => Files(Under(PathList, ""));
        public string[] GetDCIMFiles() => Directory.Exists(DirectoryDcim()) ? StorageImages(DirectoryDcim()).ToArray() : new string[0];
        public List<FileVo> GetDCIMFilesList() => GetDCIMFiles().Select(f => ToFileVo(f, false)).ToList();
        public List<FileVo> GetFilesInfo(List<string> PathList) => GetFilesInfoFromPath(Under(PathList, ""));
        public List<FileVo> GetFilesInfoFromPath(String actualpath) => Files(actualpath).Select(f => ToFileVo(f, false)).ToList();
        /// <summary>
        /// Recursive and unsorted, and it throws when the folder is missing.
        /// </summary>
        public List<FileVo> GetAllFilesFromDirectory(string actualpath) => Directory.GetFiles(actualpath, "*", SearchOption.AllDirectories).Select(f => ToFileVo(f, false)).ToList();

        public FileVo GetFileInfo(string Id) => ToFileVo(Id, false);
        /// <summary>
        /// Without a drive root, the folder resolves through Under's choice between SD and internal
        /// storage.
        /// </summary>
        public FileVo GetFileInfo(string Name, List<string> PathList, string driveRoot) => ToFileVo(Under(PathList, driveRoot) + "/" + Name, false);
        public FileVo GetFileInfo(string Name, List<string> PathList) => GetFileInfo(Name, PathList, "");
        public FileVo GetDirectoryInfo(string Id) => ToFileVo(Id, true);
        public FileVo GetDirectoryInfo(string Name, List<string> PathList, string driveRoot) => ToFileVo(Under(PathList, driveRoot) + "/" + Name, true);
        public FileVo GetDirectoryInfo(string Name, List<string> PathList) => GetDirectoryInfo(Name, PathList, "");
        public FileVo GetDirectoryInfo(List<string> PathList, string driveRoot) => ToFileVo(Under(PathList, driveRoot), true);

        // the files of one folder (not its subfolders), whose name holds the query and whose date is within the range
        public List<FileVo> GetFilesList(List<string> PathList, int thumbnailType, DeviceStorageType deviceStorageType, string query, DateTime dtFrom, DateTime dtTo, string driveName) =>
            GetFilesList(PathList, thumbnailType, deviceStorageType, driveName).Where(f => Match(f, query, dtFrom, dtTo)).ToList();
        public List<FileVo> GetFilesList(List<string> PathList, int thumbnailType, DeviceStorageType deviceStorageType, string driveName) =>
            GetFilesInfoFromPath(GetDirectory(PathList, deviceStorageType, driveName));
        public List<FileVo> GetFilesList(List<string> PathList, int thumbnailType, DeviceStorageType deviceStorageType, string query, DateTime dtFrom, DateTime dtTo) =>
            GetFilesList(PathList, thumbnailType, deviceStorageType, query, dtFrom, dtTo, "");
        public List<FileVo> GetFilesList(List<string> PathList, int thumbnailType, DeviceStorageType deviceStorageType) =>
            GetFilesList(PathList, thumbnailType, deviceStorageType, "");

        // every file of the SD storage but the thumbnail cache; with no kind chosen, any kind
        public List<FileVo> SearchStorageFiles(string query, DateTime dtFrom, DateTime dtTo, bool Image, bool Movie, bool Document, bool Cache)
        {
            // Example: Image alone keeps only image extensions, Image with Movie keeps both, and
            // all three false, or Cache true, keeps every file.
            bool any = Cache || !(Image || Movie || Document);
            return Directory.EnumerateFiles(Sd, "*", SearchOption.AllDirectories)
                .Where(f => !f.StartsWith(ThumbDir + "/") && (any || (Image && HasExtension(f, ImageExt)) || (Movie && HasExtension(f, MovieExt)) || (Document && HasExtension(f, DocExt))))
                .Select(f => ToFileVo(f, false)).Where(f => Match(f, query, dtFrom, dtTo)).ToList();
        }

        public string GetExtension(string FilePath) => Path.GetExtension(FilePath);
        public byte[] ReadFile(string id) => File.ReadAllBytes(id);
        public bool WriteImage(string ImagePath, byte[] bytes) => Try(() => File.WriteAllBytes(ImagePath, bytes));

        /// <summary>
        /// Overwrites any existing file and throws on failure; otherwise returns the path it was
        /// given.
        /// </summary>
        public string SaveImageFile(string destPath, byte[] arrBytes)
        {
            File.WriteAllBytes(destPath, arrBytes);
            return destPath;
        }

        public string SaveTempFile(string name, byte[] arrBytes) => SaveImageFile(Path.Combine(Path.GetTempPath(), name), arrBytes);
        public string SaveTempFile(string name, System.IO.MemoryStream ms) => SaveTempFile(name, ms.ToArray());

        // a download lands in the Download folder of the SD root; null when it could not be written
        public string DownloadFile(string name, byte[] arrBytes)
        {
            string path = Sd + "/" + Android.OS.Environment.DirectoryDownloads + "/" + name;
            // The Download folder is created when missing, and an existing file of the same name
            // is replaced.
            return Try(() => { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, arrBytes); }) ? path : null;
        }

        public Task<int> GetPhoto() => Task.FromResult(GetDCIMFiles().Length);
        public int getStorageImagesCount() => StorageImages(Sd).Count();

        public void InitialThumb()
        {
            InitialThumb(Sd);
        }

        public void InitialThumb(string Path)
        {
            // Builds or refreshes the cached thumbnail of each image under Path; thumbnails that
            // are already up to date are only checked.
            foreach (string f in StorageImages(Path))
                GetThumbnailPath(f);
        }

        // thumbnails: .Sky_thumb/<path under the SD root, or full path, with '/' as '_'>.jpg, remade when the image is newer
        public string GetThumbnailPath(string ImagePath)
        {
            if (ImagePath.StartsWith(ThumbDir + "/"))
                return ImagePath;
            // Example: with the SD root "/sd", "/sd/DCIM/a.jpg" becomes
            // ".Sky_thumb/DCIM_a.jpg.jpg" under that root, and "/mnt/x/b.png", which lies outside
            // it, becomes "mnt_x_b.png.jpg".
            string rel = ImagePath.StartsWith(Sd + "/") ? ImagePath.Substring(Sd.Length + 1) : ImagePath.TrimStart('/');
            string thumb = ThumbDir + "/" + rel.Replace('/', '_') + ".jpg";
            // The cache is reused while it is at least as new as the image; editing the image, as
            // Rotate does, makes it stale.
            if (File.Exists(thumb) && File.GetLastWriteTime(thumb) >= File.GetLastWriteTime(ImagePath))
                return thumb;
            byte[] bytes = GetThumbnailBytes(ImagePath, ThumbSize, ThumbSize);
            // Nothing is cached for an undecodable file, so each later call tries again and again
            // returns the bare name "File.png".
            if (bytes == null)
                return "File.png";
            Directory.CreateDirectory(ThumbDir);
            File.WriteAllBytes(thumb, bytes);
            return thumb;
        }

        public string GetFlashdriveThumbnailPath(String ImagePath) => GetThumbnailPath(ImagePath);
        public string getThumbnailPath(string path) => GetThumbnailPath(path);
        public string GetThumbnailPath(string ImagePath, string filename) => GetThumbnailPath(ImagePath);

        public byte[] GetThumbnailBytes(string ImagePath, string filename)
        {
            string thumb = GetThumbnailPath(ImagePath);
            // Returns the cached bytes, or the light-gray default when no file exists at the
            // returned path.
            return File.Exists(thumb) ? File.ReadAllBytes(thumb) : DefaultThumbnailBytes(false);
        }

        // the image scaled down to fit in the box, as JPEG; null when it is no image
        public byte[] GetThumbnailBytes(String ImagePath, Int32 Imagewidth, Int32 Imageheight)
        {
            using (SKBitmap src = SKBitmap.Decode(ImagePath))
            {
                if (src == null)
                    return null;
                // Example: fitting 4000x3000 into 200x200 gives scale min(0.05, 0.067) = 0.05 and
                // a 200x150 result; a 100x50 image keeps scale 1, so it is never enlarged.
                float scale = Math.Min(1f, Math.Min((float)Imagewidth / src.Width, (float)Imageheight / src.Height));
                // Each side is at least one pixel: 10000x10 at scale 0.02 becomes 200x1, not
                // 200x0.
                SKImageInfo info = new SKImageInfo(Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale)));
                using (SKBitmap dst = src.Resize(info, new SKSamplingOptions(SKFilterMode.Linear)))
                    return Encode(dst);
            }
        }

        public byte[] DefaultThumbnailBytes(bool isFolder)
        {
            using (SKBitmap bitmap = new SKBitmap(100, 100))
            {
                // A solid 100x100 square, goldenrod for folders and light gray for files, encoded
                // as PNG.
                bitmap.Erase(isFolder ? SKColors.Goldenrod : SKColors.LightGray);
                return Encode(bitmap, SKEncodedImageFormat.Png);
            }
        }

        // the images side by side, itemsperRow to a row, each centred in a cell of the largest image's size
        public byte[] mergeMultiple(List<byte[]> Images, int itemsperRow)
        {
            // Null and undecodable entries are dropped first, so grid positions count only the
            // images that decoded.
            List<SKBitmap> images = Images.Where(b => b != null).Select(b => SKBitmap.Decode(b)).Where(b => b != null).ToList();
            if (images.Count == 0 || itemsperRow < 1)
                return null;
            int cellW = images.Max(b => b.Width), cellH = images.Max(b => b.Height);
            // Example: five images, three to a row, give cols 3 and rows (5 + 2) / 3 = 2; two
            // images give a single row two cells wide.
            int cols = Math.Min(itemsperRow, images.Count), rows = (images.Count + itemsperRow - 1) / itemsperRow;
            using (SKBitmap merged = new SKBitmap(cellW * cols, cellH * rows))
            using (SKCanvas canvas = new SKCanvas(merged))
            {
                canvas.Clear(SKColors.White);
                for (int i = 0; i < images.Count; i++)
                {
                    // Image i goes to column i % itemsperRow and row i / itemsperRow, offset by
                    // half the spare space, so smaller images sit centred on the white background;
                    // each bitmap is disposed once drawn.
                    canvas.DrawBitmap(images[i], i % itemsperRow * cellW + (cellW - images[i].Width) / 2, i / itemsperRow * cellH + (cellH - images[i].Height) / 2);
                    images[i].Dispose();
                }
                canvas.Flush();
                return Encode(merged);
            }
        }

        /// <summary>
        /// Each image is first shrunk to fit 100x100, so cells are at most 100 pixels a side, three
        /// to a row.
        /// </summary>
        public byte[] GetGroupThumb(List<FileVo> ImagesFile) => mergeMultiple(ImagesFile.Select(f => GetThumbnailBytes(f.Id, 100, 100)).ToList(), 3);

        // the text on a dark band along the bottom of the image
        public byte[] drawLabel(byte[] thumb, string text)
        {
            using (SKBitmap bitmap = SKBitmap.Decode(thumb))
            using (SKCanvas canvas = new SKCanvas(bitmap))
            using (SKFont font = new SKFont(SKTypeface.Default, Math.Max(10, bitmap.Height / 8)))
            using (SKPaint band = new SKPaint { Color = new SKColor(0, 0, 0, 160) })
            using (SKPaint ink = new SKPaint { Color = SKColors.White, IsAntialias = true })
            {
                // The font size is an eighth of the height, at least 10: a 200-pixel-high image
                // gets size 25, a band 37.5 pixels tall and a text baseline 10 pixels above the
                // bottom edge.
                canvas.DrawRect(0, bitmap.Height - font.Size * 1.5f, bitmap.Width, font.Size * 1.5f, band);
                canvas.DrawText(text, 4, bitmap.Height - font.Size * 0.4f, SKTextAlign.Left, font, ink);
                canvas.Flush();
                return Encode(bitmap);
            }
        }

        public byte[] drawLabel(string ImageName, String text) => drawLabel(File.ReadAllBytes(ImageName), text);

        // a quarter turn clockwise, written back in the image's own format
        public void Rotate(String ImagePath)
        {
            // .png and .webp keep their formats; every other extension is written as JPEG.
            SKEncodedImageFormat format = Path.GetExtension(ImagePath).ToLowerInvariant() == ".png" ? SKEncodedImageFormat.Png
                : Path.GetExtension(ImagePath).ToLowerInvariant() == ".webp" ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
            byte[] bytes;
            using (SKBitmap src = SKBitmap.Decode(ImagePath))
            using (SKBitmap dst = new SKBitmap(src.Height, src.Width))
            using (SKCanvas canvas = new SKCanvas(dst))
            {
                // Translating by the source height and then turning 90 degrees sends (x, y) to (H
                // - y, x): a 300x200 source becomes 200x300, with its top-left corner landing at
                // the top-right.
                canvas.Translate(src.Height, 0);
                canvas.RotateDegrees(90);
                canvas.DrawBitmap(src, 0, 0);
                canvas.Flush();
                bytes = Encode(dst, format);
            }
            // The file is overwritten only after encoding succeeds, and outside Try, so decode or
            // write errors reach the caller.
            File.WriteAllBytes(ImagePath, bytes);
        }

        // one thumbnail file a picture in the folder: NAME_thumb.jpg
        public bool CreateThumb(List<string> imagePaths, FileVo destinationFolder)
        {
            // Stops at the first image that cannot be decoded or written and returns false;
            // thumbnails already written stay.
            foreach (string f in imagePaths)
            {
                byte[] bytes = GetThumbnailBytes(f, ThumbSize, ThumbSize);
                if (bytes == null || !WriteImage(destinationFolder.Id + "/" + Path.GetFileNameWithoutExtension(f) + "_thumb.jpg", bytes))
                    return false;
            }
            return true;
        }

        public bool ConvertImageToPdf(string srcFile, string dstFile) => ConvertImagesToPdf(new List<string> { srcFile }, dstFile);

        // one page an image, of the image's size
        public bool ConvertImagesToPdf(List<string> srcFiles, string dstFile)
        {
            // Every image is decoded and re-encoded as JPEG, and its page measures as many points
            // as the image has pixels, so an 800x600-pixel image gives an 800x600-point page.
            return Try(() =>
            {
                using (PdfDocument doc = new PdfDocument())
                {
                    foreach (string f in srcFiles)
                    {
                        int w, h;
                        byte[] jpeg;
                        using (SKBitmap bitmap = SKBitmap.Decode(f))
                        {
                            w = bitmap.Width;
                            h = bitmap.Height;
                            jpeg = Encode(bitmap);
                        }
                        PdfPage page = doc.AddPage();
                        page.Width = XUnit.FromPoint(w);
                        page.Height = XUnit.FromPoint(h);
                        using (XGraphics gfx = XGraphics.FromPdfPage(page))
                        using (XImage image = XImage.FromStream(new MemoryStream(jpeg)))
                            gfx.DrawImage(image, 0, 0, w, h);
                    }
                    // Saving comes last, so an image that fails to decode makes the call return
                    // false without writing dstFile.
                    doc.Save(dstFile);
                }
            });
        }

        public bool CombinePdf(List<string> srcFiles, string dstFile)
        {
            return Try(() =>
            {
                using (PdfDocument doc = new PdfDocument())
                {
                    // Pages are appended in list order; PdfSharp requires Import mode for copying
                    // pages into another document.
                    foreach (string f in srcFiles)
                        using (PdfDocument src = PdfReader.Open(f, PdfDocumentOpenMode.Import))
                            foreach (PdfPage page in src.Pages)
                                doc.AddPage(page);
                    // Any unreadable source ends the call with false before dstFile is written.
                    doc.Save(dstFile);
                }
            });
        }

        // entries under the zip's folder keep their path below it, others their name
        public bool ZipFile(String[] arrFiles, String sZipToDirectory, String sZipFileName)
        {
            // The trailing '/' makes the prefix test match only files inside the folder: with
            // "/sd/Work", "/sd/Work/a/b.txt" is stored as "a/b.txt", and "/sd/Other/c.txt" as
            // "c.txt".
            string dir = sZipToDirectory.TrimEnd('/') + "/";
            return Try(() =>
            {
                // Create mode does not replace an existing zip, so an archive already present
                // makes the call return false.
                using (ZipArchive zip = System.IO.Compression.ZipFile.Open(dir + sZipFileName, ZipArchiveMode.Create))
                    foreach (string f in arrFiles)
                        zip.CreateEntryFromFile(f, f.StartsWith(dir) ? f.Substring(dir.Length) : Path.GetFileName(f));
            });
        }

        public bool UnzipFile(String zipPath, String extractPath) => Try(() => System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractPath, true));
    }
}
