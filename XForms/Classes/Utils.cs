/*
 * Small helpers the pages share: JSON round trips of the stored resource state, the text form
 * SQLite keeps dates in, names and titles from paths, and which picture a file item shows (its
 * cached thumbnail under .Sky_thumb for images, a placeholder icon for everything else).
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace XForms.Classes
{
    public static class Utils
    {
        static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
        const int AbbrLength = 20;

        public static string SerializeToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T DeserializeFromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string DateTimeSQLite(DateTime datetime)
        {
            return datetime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string GetNameFromPath(string path)
        {
            return path.Split(new[] { "/" }, StringSplitOptions.None).Last();
        }

        public static string GetMonth(int month)
        {
            return CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month);
        }

        public static string GetAbbrTitle(string title)
        {
            if (title == null || title.Length <= AbbrLength)
                return title;
            return title.Substring(0, AbbrLength - 3) + "...";
        }

        // The placeholder icon for a folder or file name: folders "Gallery.png", zips "zip.png", other files "File.png".
        public static string GetImageUrlFromName(string name)
        {
            string ext = Path.GetExtension(name ?? "").ToLowerInvariant();
            if (ext == "")
                return "Gallery.png";
            return ext == ".zip" ? "zip.png" : "File.png";
        }

        public static string GetThumbImageUrlFromPath(string path)
        {
            if (!IsImage(path))
                return FileIcon(path);
            return DependencyService.Get<IFileInterface>().GetThumbnailPath(path);
        }

        public static string GetFlashdriveThumbImageUrlFromPath(string path)
        {
            if (!IsImage(path))
                return FileIcon(path);
            return DependencyService.Get<IFileInterface>().GetFlashdriveThumbnailPath(path);
        }

        // True when a file shows a placeholder icon rather than a picture of itself.
        public static bool IsImageDefaultFromPath(string path)
        {
            return !IsImage(path);
        }

        public static bool IsImage(string path)
        {
            return ImageExtensions.Contains(Path.GetExtension(path ?? "").ToLowerInvariant());
        }

        static string FileIcon(string path)
        {
            return Path.GetExtension(path ?? "").ToLowerInvariant() == ".zip" ? "zip.png" : "File.png";
        }
    }
}
