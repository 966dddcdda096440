/*
 * App-wide constants and kinds shared by the pages and the platform code: where a file lives
 * (DeviceStorageType), how many files a list loads at a time, the device's storage figures, and
 * PreProcess, which builds the DCIM thumbnail caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using XForms.DAL;

namespace XForms.Classes
{
    public static class Resources
    {
        public enum DeviceStorageType { SD, Internal, FlashDrive, Tablet }

        public const int FilesLoadSize = 30;
        public const int CloudFilesLoadSize = 30;

        // Fills the thumbnail cache of the DCIM pictures, then the month group thumbnails made from it.
        public static void PreProcess()
        {
            DataService ds = new DataService();
            ds.CreateThumbs();
            ds.CreateGroupThumbs();
        }

        public class DeviceInformation
        {
            public long TotalExternalStorage { get; set; }
            public long FreeExternalStorage { get; set; }
        }
    }
}
