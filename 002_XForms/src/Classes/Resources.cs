/*
 * App-wide constants and kinds shared by the pages and the platform code: where a file lives
 * (DeviceStorageType), how many files a list loads at a time, and the device's storage figures.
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

        public class DeviceInformation
        {
            public long TotalExternalStorage { get; set; }
            public long FreeExternalStorage { get; set; }
        }
    }
}
