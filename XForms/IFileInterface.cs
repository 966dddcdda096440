/*
 * Declares the platform services that shared code reaches through DependencyService: file and
 * folder work on internal storage, SD and flash drives, thumbnails and images, PDFs and zips,
 * messages and dialogs, and the backup job. SyncJobService, for example, gets IFileInterface this
 * way to read file dates and bytes. The file also holds TaskRunStatus for stored task states and
 * the small ILoginManager, IProgressInterface and ISchedule contracts that pages call back into.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static XForms.Classes.Resources;

namespace XForms
{
    public interface IFileInterface
    {
        long CheckMemory();
        void CloseApp();
        bool CheckScheduleJobStatus();
        int getStorageImagesCount();
        /// <summary>
        /// The overload with flags adds idle, charging and unmetered-network conditions to the
        /// backup job.
        /// </summary>
        void ScheduleJob(bool requiresIdle, bool requiresCharging, bool Unmetered);
        void ScheduleJob();
        bool StopSyncJob();
        /// <summary>
        /// Two forms, as with SyncJobService.CallJobFinished, where the id form finishes only the
        /// job whose id matches.
        /// </summary>
        void FinishJob(int Jobid);
        void FinishJob();
        void CancelAllJobs();
        void ShowRoot();
        void GoogleAccountSelection(string GalleryName);
        void InitialThumb(string Path);
        void RequestUsbPermission();

        /// <summary>
        /// UsbFolderManager lists these, and each drive's Id serves as the root of a flash-drive
        /// folder page.
        /// </summary>
        List<FileVo> GetAllUsbDir();
        String[] GetAllInternalDirectories();
        String[] GetAllStorageDirectories();
        String InternalStorageRootDirectory();
        String InternalStorageDirectory();
        Task<int> GetPhoto();

        string GetRoot();

        /// <summary>
        /// Path-based members name an item within the folder given by the PathList segments, under
        /// a storage type; where driveName is optional it defaults to an empty string.
        /// </summary>
        bool IsFolderExists(string Name, List<string> PathList, DeviceStorageType storageType, string driveName = "");
        bool CreateFolder(string Name, List<string> PathList, DeviceStorageType storageType, string driveName = "");
        bool Copy(List<FileVo> from, List<string> PathList, DeviceStorageType storageType, string driveName);
        bool Move(List<FileVo> from, List<string> PathList, DeviceStorageType storageType, string driveName);
        bool MoveFile(string from, List<string> PathList, DeviceStorageType storageType, string driveName);
        void CopyDirectory(String Source, List<String> Destination, DeviceStorageType storageType, string driveName);
        bool RenameFolder(string Name, string newName, List<string> PathList, DeviceStorageType storageType, string driveName = "");
        bool CopyFile(string Id, List<string> Destination, DeviceStorageType storageType, string driveName);
        bool RenameFile(string Name, string newName, List<string> PathList, DeviceStorageType storageType, string driveName = "");
        bool IsFileExists(string Name, List<string> PathList, DeviceStorageType storageType, string driveName = "");
        /// <summary>
        /// Items are addressed by Id; Permanent is passed straight through as a flag.
        /// </summary>
        bool DeleteFile(string Id, Boolean Permanent);
        bool DeleteFolder(string Id, Boolean Permanent);
        void EmptyFolder(List<string> PathList, DeviceStorageType storageType, string driveName);
        string[] GetAllDirectories();
        string[] GetDirectoriesAndFiles(List<string> PathList);
        string[] GetDirectories(List<string> PathList);
        string[] GetFiles(List<string> PathList);
        /// <summary>
        /// SyncJobService passes a selected item's Id here and reads LastModified from the result
        /// to decide whether to upload.
        /// </summary>
        FileVo GetFileInfo(string Id);
        FileVo GetFileInfo(string Name, List<string> PathList, string driveRoot);
        FileVo GetFileInfo(string Name, List<string> PathList);
        FileVo GetDirectoryInfo(string Id);
        FileVo GetDirectoryInfo(string Name, List<string> PathList, string driveRoot);
        FileVo GetDirectoryInfo(string Name, List<string> PathList);
        string[] GetDirectories(List<string> PathList, string driveName);
        /// <summary>
        /// Four overloads: with or without a text query and a date range, and with or without a
        /// drive name.
        /// </summary>
        List<FileVo> GetFilesList(List<string> PathList, int thumbnailType, DeviceStorageType deviceStorageType, string query, DateTime dtFrom, DateTime dtTo, string driveName);
        List<FileVo> GetFilesList(List<string> PathList, int thumbnailType, DeviceStorageType deviceStorageType, string driveName);
        List<FileVo> GetFilesList(List<string> PathList, int thumbnailType, DeviceStorageType deviceStorageType, string query, DateTime dtFrom, DateTime dtTo);
        List<FileVo> GetFilesList(List<string> PathList, int thumbnailType, DeviceStorageType deviceStorageType);
        List<FileVo> GetFilesInfo(List<string> PathList);
        List<FileVo> GetFilesInfoFromPath(String actualpath);
        List<FileVo> GetAllFilesFromDirectory(string actualpath);
        string GetFlashdriveThumbnailPath(String ImagePath);
        string getThumbnailPath(string path);
        /// <summary>
        /// Utils returns this path only for images with a known extension; other files get a
        /// placeholder icon.
        /// </summary>
        string GetThumbnailPath(string ImagePath);
        string GetThumbnailPath(string ImagePath, string filename);
        byte[] GetThumbnailBytes(string ImagePath, string filename);
        byte[] GetThumbnailBytes(String ImagePath, Int32 Imagewidth, Int32 Imageheight);
        byte[] DefaultThumbnailBytes(bool isFolder);
        byte[] mergeMultiple(List<byte[]> Images, int itemsperRow);
        byte[] GetGroupThumb(List<FileVo> ImagesFile);
        byte[] drawLabel(byte[] thumb, string text);
        byte[] drawLabel(string ImageName, String text);
        string[] GetDCIMFiles();
        string DirectoryDcim();
        string ExternalStorageDirectory();
        string GetDirectory(List<string> PathList, DeviceStorageType storageType, string driveName);
        List<FileVo> GetDCIMFilesList();
        void OpenFile(string filePath);
        void Share(string title, List<string> filePath);
        bool ZipFile(String[] arrFiles, String sZipToDirectory, String sZipFileName);
        bool UnzipFile(String zipPath, String extractPath);
        string GetExtension(string FilePath);
        /// <summary>
        /// SyncJobService uses these bytes as a changed file's upload content.
        /// </summary>
        byte[] ReadFile(string id);
        bool WriteImage(string ImagePath, byte[] bytes);
        FileVo GetDirectoryInfo(List<string> PathList, string driveRoot);

        void ShowMessage(string text);
        void ShowDialog(string title, string text);
        bool ConvertImageToPdf(string srcFile, string dstFile);
        bool ConvertImagesToPdf(List<string> srcFiles, string dstFile);
        string SaveTempFile(string name, byte[] arrBytes);
        string SaveTempFile(string name, System.IO.MemoryStream ms);
        string DownloadFile(string name, byte[] arrBytes);
        string Dcim();
        string Downloads();
        string Pictures();
        string MyWorkingFolder();
        string SaveImageFile(string destPath, byte[] arrBytes);
        void Rotate(String ImagePath);
        bool CombinePdf(List<string> srcFiles, string dstFile);
        /// <summary>
        /// Fills Resources.DeviceInformation, which holds total and free external storage.
        /// </summary>
        DeviceInformation DeviceInfo();
        List<FileVo> SearchStorageFiles(string query, DateTime dtFrom, DateTime dtTo, bool Image, bool Movie, bool Document, bool Cache);
        bool CreateThumb(List<string> imagePaths, FileVo destinationFolder);
        void InitialThumb();
        void openSKProInStore();
    }

    /// <summary>
    /// Stored per task name. SyncJobService sets "SyncTask" to Running before syncing and to
    /// Complete or Error afterwards, with Error if any gallery sync fails or throws.
    /// </summary>
    public enum TaskRunStatus { Complete, Running, None, Error };
    /// <summary>
    /// MainPage passes this on to the menu page.
    /// </summary>
    public interface ILoginManager
    {
        void ShowMainPage();
        void Logout();
        void RememberMe(bool val);

    }
     public interface IProgressInterface
     {
        void showDialog(string title, string message);
        void showDialogNoCancelable(string title, string message);
        void showDialog(string title, string message,int start,int Count);
        void showDialogandPage(string title, string message, string page);
        void hideDialog();
        void setProgress(int val);
        void setDialogMessage(string message);
    }
    /// <summary>
    /// A smaller scheduling contract, with the same two calls as on IFileInterface.
    /// </summary>
    public interface ISchedule
    {
        void ScheduleJob();
        void CancelAllJobs();
    }
}
