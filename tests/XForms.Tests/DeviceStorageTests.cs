/*
 * Tests of the device storage pages, run against the SD folder Sd and the USB root Usb of AppTest.
 * Each test writes its images and text files with chosen modified times, starts the app, and opens
 * a folder page or the search page. It acts through Answer, Click, Type and the row commands, then
 * checks the disk, the page labels, toasts, dialogs and intents. Names and Item read the page's
 * FileOrFolderSettings property by reflection, so the same helpers serve
 * FolderSettingPageLevelManager and Search. FilesLoadSize, from the static Resources import, is
 * the size of a first load in the paging checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Host;
using SkiaSharp;
using Xamarin.Forms;
using XForms.Controls.UsbManager;
using XForms.Model;
using Xunit;
using static XForms.Classes.Resources;

namespace XForms.Tests
{
    public class DeviceStorageTests : AppTest
    {
        /// <summary>
        /// Modified times for the date filters and the month view. Mar and May are in 2024, Old in
        /// 2023.
        /// </summary>
        static readonly DateTime Mar = new DateTime(2024, 3, 10), May = new DateTime(2024, 5, 20), Old = new DateTime(2023, 1, 5);

        /// <summary>
        /// Writes a 40×30 teal JPEG and sets its last write time only when when is given.
        /// </summary>
        static string Img(string path, DateTime? when = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bmp = new SKBitmap(40, 30))
            {
                bmp.Erase(SKColors.Teal);
                using (var data = bmp.Encode(SKEncodedImageFormat.Jpeg, 80))
                    File.WriteAllBytes(path, data.ToArray());
            }
            if (when != null) File.SetLastWriteTime(path, when.Value);
            return path;
        }

        /// <summary>
        /// The content is always one character whatever the extension, so clip.mp4 is a one-byte
        /// file.
        /// </summary>
        static string Text(string path, DateTime? when = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            if (when != null) File.SetLastWriteTime(path, when.Value);
            return path;
        }

        /// <summary>
        /// The level is passed as path.Length + 1, so one folder gives 2, as in the direct
        /// constructions below.
        /// </summary>
        FolderSettingPageLevelManager Browse(params string[] path) =>
            Open(() => new FolderSettingPageLevelManager(path.ToList(), path.Length + 1, DeviceStorageType.SD, ""));

        /// <summary>
        /// Reflection lets the helper read any page with a FileOrFolderSettings property. It throws
        /// on a page without one.
        /// </summary>
        List<string> Names(Page page) => OnLoop(() => ((IEnumerable<FileOrFolderSetting>)page.GetType().GetProperty("FileOrFolderSettings").GetValue(page)).Select(x => x.Name).ToList());

        /// <summary>
        /// Matches on the end of Id, the full path, and takes the first match.
        /// </summary>
        FileOrFolderSetting Item(Page page, string name) =>
            OnLoop(() => ((IEnumerable<FileOrFolderSetting>)page.GetType().GetProperty("FileOrFolderSettings").GetValue(page)).First(x => x.Id.EndsWith("/" + name)));

        void Option(Page page, string name, string choice) { var i = Item(page, name); Answer(choice); OnLoop(() => i.OptionCommand.Execute(null)); }

        // Ticks the check boxes of the shown rows, as a user does.
        void Select(Page page, params string[] names) => OnLoop(() =>
        {
            // Only the rows the ListView has templated are reached, so only shown rows can be
            // ticked.
            var rows = (ITemplatedItemsList<Cell>)Views(page).OfType<ListView>().First().TemplatedItems;
            // Each check box is found through its bound item's Name and checked, as a tap would
            // do.
            foreach (var b in Enumerable.Range(0, rows.Count).SelectMany(i => Views(((ViewCell)rows[i]).View)).OfType<XLabs.Forms.Controls.CheckBox>())
                if (names.Contains(((FileOrFolderSetting)b.BindingContext).Name)) b.Checked = true;
        });

        string Label(Page page, string name) => OnLoop(() => Named<Xamarin.Forms.Label>(page, name).Text);

        void Rename(Page page, string name, string to)
        {
            Option(page, name, "Rename");
            Type(Named<Entry>(page, "folderNameEntry_"), to);
            Click(page, "Rename");
        }

        [Fact]
        public void AddCreatesFolderTakesAndSelectsPictures()
        {
            Start();
            var camera = Img(Path.Combine(Root, "camera", "IMG_1.jpg"));
            var picked = Img(Path.Combine(Root, "gallery", "pick.jpg"));
            var page = Browse("My Working Folder");
            Answer("Create Folder");
            Click(page, "Add");
            Type(Named<Entry>(page, "folderNameEntry"), "Trips");
            Click(page, "Create");
            var dir = Path.Combine(Sd, "My Working Folder");
            Assert.True(Directory.Exists(Path.Combine(dir, "Trips")));
            // Take Picture moves the camera file into the folder, while Select Picture copies it,
            // leaving the source in place.
            Answer("Take Picture", camera);
            Click(page, "Add");
            Assert.True(File.Exists(Path.Combine(dir, "IMG_1.jpg")));
            Assert.False(File.Exists(camera));
            Answer("Select Picture", picked);
            Click(page, "Add");
            Assert.True(File.Exists(Path.Combine(dir, "pick.jpg")) && File.Exists(picked));
            // One done toast for each of the two pictures.
            Assert.Equal(2, Screen.Toasts.Count(t => t == "done sucessfully"));
            Assert.Equal(new[] { "Trips", "IMG_1.jpg", "pick.jpg" }.OrderBy(x => x), Names(page).OrderBy(x => x));
        }

        [Fact]
        public void RenameInfoAndShareFilesAndFolders()
        {
            var dir = Path.Combine(Sd, "Pictures");
            Img(Path.Combine(dir, "IMG_20240310_123456.jpg"));
            Img(Path.Combine(dir, "b.jpg"));
            Directory.CreateDirectory(Path.Combine(dir, "Old"));
            Start();
            var page = Browse("Pictures");
            Rename(page, "Old", "New");
            Rename(page, "IMG_20240310_123456.jpg", "c.jpg");
            Assert.True(Directory.Exists(Path.Combine(dir, "New")) && File.Exists(Path.Combine(dir, "c.jpg")) && !File.Exists(Path.Combine(dir, "IMG_20240310_123456.jpg")));
            // After a rename the item's Id is the new path.
            Assert.Equal(Path.Combine(dir, "c.jpg"), Item(page, "c.jpg").Id);
            Option(page, "c.jpg", "Info");
            Assert.Equal("c.jpg", Label(page, "info_Name"));
            Assert.Equal(new FileInfo(Path.Combine(dir, "c.jpg")).Length + " bytes", Label(page, "info_Size"));
            Assert.Equal(Path.Combine(dir, "c.jpg"), Label(page, "info_Path"));
            Option(page, "New", "Info");
            Assert.Equal(Path.Combine(dir, "New"), Label(page, "info_Path"));
            // A folder's info shows an empty size.
            Assert.Equal("", Label(page, "info_Size"));
            // The folder New is ticked too, but the shared intent carries only the two files.
            Select(page, "c.jpg", "b.jpg", "New");
            Click(page, "Share");
            var share = Screen.Intents.Last();
            Assert.Contains("SEND_MULTIPLE", share);
            Assert.Contains(Path.Combine(dir, "c.jpg"), share);
            Assert.Contains(Path.Combine(dir, "b.jpg"), share);
            Assert.DoesNotContain(Path.Combine(dir, "New"), share);
        }

        [Fact]
        public void FilterNarrowsByNameAndDatesAndMonthViewListsThatMonth()
        {
            var dir = Path.Combine(Sd, "DCIM");
            Img(Path.Combine(dir, "cat_a.jpg"), Mar);
            Img(Path.Combine(dir, "cat_b.jpg"), Old);
            Img(Path.Combine(dir, "dog.jpg"), May);
            Start();
            var page = Browse("DCIM");
            Click(page, "Filter");
            Type(Named<Entry>(page, "searchEntry"), "cat");
            OnLoop(() => { Named<DatePicker>(page, "dtFrom").Date = new DateTime(2024, 1, 1); Named<DatePicker>(page, "dtTo").Date = new DateTime(2024, 12, 31); });
            Click(page, "Search");
            // cat_b is older than the date range and dog doesn't match the name, so only cat_a is
            // left.
            Assert.Equal(new[] { "cat_a.jpg" }, Names(page));
            Click(page, "Clear Filter");
            // After the filter is cleared, files are listed newest first: May, March, then 2023.
            Assert.Equal(new[] { "dog.jpg", "cat_a.jpg", "cat_b.jpg" }, Names(page));
            // The month view for March 2024 lists only cat_a, and its breadcrumb names that month.
            var month = Open(() => new FolderSettingPageLevelManager(new List<string> { "DCIM" }, 2, DeviceStorageType.SD, 2024, 3, ""));
            Assert.Equal(new[] { "cat_a.jpg" }, Names(month));
            Assert.Equal("Device Storage SD - DCIM - March, 2024", Label(month, "breadcrumbs"));
        }

        [Fact]
        public void HomeShortcutsOpenTheFolderBrowserOnTheirFolder()
        {
            Start();
            // Each shortcut folder gets an image named after its first three letters, so Recycle
            // Bin holds Rec.jpg.
            foreach (var f in new[] { "Recycle Bin", "Download", "DCIM", "Pictures", "My Working Folder" })
                Img(Path.Combine(Sd, f, f.Substring(0, 3) + ".jpg"));
            var fi = DependencyService.Get<IFileInterface>();
            foreach (var f in new[] { "Recycle Bin", fi.Downloads(), fi.Dcim(), fi.Pictures(), "My Working Folder" })
            {
                // The page is built on a worker thread and pushed on the loop. The breadcrumb then
                // names the folder given.
                var page = Task.Run(() => new FolderSettingPageLevelManager(new List<string> { f }, 2, DeviceStorageType.SD, "", true)).Result;
                OnLoop(() => App.NavPage.PushAsync(page, true));
                Assert.Same(page, Screen.CurrentPage);
                Assert.Equal("Device Storage(SD card) - " + f, Label(page, "breadcrumbs"));
                Assert.Equal(new[] { f.Substring(0, 3) + ".jpg" }, Names(page));
            }
        }

        /// <summary>
        /// Sets every kind box, so only the listed kinds stay checked.
        /// </summary>
        void Criteria(Search page, string name, DateTime from, params string[] kinds)
        {
            Click(page, "Filter");
            Type(Named<Entry>(page, "searchEntry"), name);
            OnLoop(() =>
            {
                Named<DatePicker>(page, "dtFrom").Date = from;
                foreach (var k in new[] { "ckImage", "ckVideo", "ckDocument", "ckAll" })
                    Named<XLabs.Forms.Controls.CheckBox>(page, k).Checked = kinds.Contains(k);
            });
            Click(page, "Search");
        }

        [Fact]
        public void SearchListsTheMatchingFilesOfTheStorage()
        {
            Img(Path.Combine(Sd, "DCIM", "pic.jpg"), Mar);
            Img(Path.Combine(Sd, "Pictures", "old.png"), Old);
            Text(Path.Combine(Sd, "Movies", "clip.mp4"), Mar);
            var pdf = new PdfSharp.Pdf.PdfDocument();
            pdf.AddPage();
            Directory.CreateDirectory(Path.Combine(Sd, "Docs"));
            // A real PDF made with PdfSharp, for the document kind.
            pdf.Save(Path.Combine(Sd, "Docs", "report.pdf"));
            // FilesLoadSize old files, so the full search has more results than one load holds.
            for (int i = 0; i < FilesLoadSize; i++) Text(Path.Combine(Sd, "Docs", "t" + i + ".dat"), Old);
            Start();
            // Built on a worker thread. Its filter popup is open as soon as the page shows.
            var page = Open(() => Task.Run(() => new Search()).Result);
            Assert.True(OnLoop(() => Named<FormsPopup.Popup>(page, "popup4").IsVisible));
            Criteria(page, "", new DateTime(2000, 1, 1), "ckImage");
            Assert.Equal(new[] { "pic.jpg", "old.png" }, Names(page));
            // A 2024 start date drops old.png.
            Criteria(page, "", new DateTime(2024, 1, 1), "ckImage");
            Assert.Equal(new[] { "pic.jpg" }, Names(page));
            Criteria(page, "", new DateTime(2000, 1, 1), "ckVideo");
            Assert.Equal(new[] { "clip.mp4" }, Names(page));
            Criteria(page, "", new DateTime(2000, 1, 1), "ckDocument");
            Assert.Equal(new[] { "report.pdf" }, Names(page));
            // Only report.pdf and old.png contain o. The new PDF comes before the 2023 image.
            Criteria(page, "o", new DateTime(2000, 1, 1), "ckAll");
            Assert.Equal(new[] { "report.pdf", "old.png" }, Names(page));
            Criteria(page, "", new DateTime(2000, 1, 1), "ckAll");
            // The first load stops at FilesLoadSize. Rendering the end row then adds the other
            // four results.
            Assert.Equal(FilesLoadSize, Names(page).Count);
            Screen.Render();
            Idle();
            Assert.Equal(FilesLoadSize + 4, Names(page).Count);
        }

        [Fact]
        public void SearchResultsCanBeCutCopiedTrashedSharedAndShown()
        {
            var pic = Img(Path.Combine(Sd, "DCIM", "pic.jpg"), May);
            var clip = Text(Path.Combine(Sd, "Movies", "clip.mp4"), Mar);
            var note = Text(Path.Combine(Sd, "Docs", "note.txt"), Old);
            Start();
            var search = Open(() => Task.Run(() => new Search()).Result);
            Criteria(search, "", new DateTime(2000, 1, 1), "ckAll");
            Option(search, "note.txt", "Info");
            Assert.Equal(note, Label(search, "info_Path"));
            Select(search, "pic.jpg");
            Click(search, "Share");
            Assert.Contains(pic, Screen.Intents.Last());
            Click(search, "Copy");
            // Copy marks the one selected file.
            Assert.Equal("1", Label(search, "btnCopy"));
            Select(search, "clip.mp4");
            Click(search, "Cut");
            // Cut takes pic and clip together and empties the Copy count, so both are saved as cut
            // and not copied.
            Assert.Equal(("2", ""), (Label(search, "btnCut"), Label(search, "btnCopy")));
            Assert.Equal(new[] { pic, clip }, OnLoop(() => XForms.Classes.LocalService.GetResourceVo().SelectedFiles.Where(f => f.Cut && !f.Copied).Select(f => f.Id).OrderBy(x => x).ToArray()));
            Click(search, "Clear Selection");
            Assert.False(Item(search, "pic.jpg").Selected);
            Select(search, "note.txt");
            // This answer moves the file into Sd's Recycle Bin folder instead of deleting it.
            Answer("Move it to Recycle Bin");
            Click(search, "Delete");
            Assert.True(File.Exists(Path.Combine(Sd, "Recycle Bin", "note.txt")) && !File.Exists(note));
            Assert.DoesNotContain("note.txt", Names(search));
        }

        [Fact]
        public void UsbDrivesAreListedAndBrowsedAsFlashDrives()
        {
            // stick1 holds a folder and a file. stick2 is empty and must still be listed.
            var drive = Path.Combine(Usb, "stick1");
            Img(Path.Combine(drive, "photos", "a.jpg"));
            Img(Path.Combine(drive, "b.jpg"));
            Directory.CreateDirectory(Path.Combine(Usb, "stick2"));
            Start();
            Open(() => new UsbFolderManager());
            var lines = Screen.Render().Split('\n');
            Assert.Contains(lines, l => l.Contains("[stick2]"));
            // Taps stick1 by its number on the rendered screen.
            var n = lines.First(l => l.Contains("[stick1]")).Trim().Split('.')[0];
            Screen.Do("tap " + n);
            Idle();
            var root = (FolderSettingPageLevelManager)Screen.CurrentPage;
            Assert.Equal("Device Storage(Flash Drive) - ", Label(root, "breadcrumbs"));
            Assert.Equal(new[] { "photos", "b.jpg" }, Names(root));
            Rename(root, "b.jpg", "c.jpg");
            Assert.True(File.Exists(Path.Combine(drive, "c.jpg")));
            Option(root, "c.jpg", "Info");
            Assert.Equal(Path.Combine(drive, "c.jpg"), Label(root, "info_Path"));
            var photos = Item(root, "photos");
            OnLoop(() => photos.ShowFolderCommand.Execute(null));
            var sub = (FolderSettingPageLevelManager)Screen.CurrentPage;
            Assert.Equal(new[] { "a.jpg" }, Names(sub));
            Select(sub, "a.jpg");
            Click(sub, "Copy");
            // Back at the root, Paste copies a.jpg there and leaves the one in photos.
            OnLoop(() => App.NavPage.PopAsync());
            Click(root, "Paste");
            Assert.True(File.Exists(Path.Combine(drive, "a.jpg")) && File.Exists(Path.Combine(drive, "photos", "a.jpg")));
            Select(root, "c.jpg");
            Answer("Delete the files Permanently");
            Click(root, "Delete");
            Assert.False(File.Exists(Path.Combine(drive, "c.jpg")));
            Answer("Create Folder");
            Click(root, "Add");
            Type(Named<Entry>(root, "folderNameEntry"), "Trips");
            Click(root, "Create");
            Assert.True(Directory.Exists(Path.Combine(drive, "Trips")));
            // dog.jpg is written after the page loaded. With c.jpg deleted, the filter a leaves
            // the two folders and a.jpg.
            Img(Path.Combine(drive, "dog.jpg"));
            Click(root, "Filter");
            Type(Named<Entry>(root, "searchEntry"), "a");
            Click(root, "Search");
            Assert.Equal(new[] { "photos", "Trips", "a.jpg" }, Names(root));
        }

        [Fact]
        public void FlashDriveFilesLoadedLaterKeepTheDrive()
        {
            // FilesLoadSize + 1 files, one more than a first load holds, so the last file comes
            // from a later load.
            for (int i = 0; i <= FilesLoadSize; i++) Text(Path.Combine(Usb, "stick1", "t" + i + ".txt"));
            Start();
            var root = Open(() => new FolderSettingPageLevelManager(new List<string>(), 2, DeviceStorageType.FlashDrive, Path.Combine(Usb, "stick1")));
            Screen.Render();
            Idle();
            var items = OnLoop(() => root.FileOrFolderSettings.ToList());
            Assert.Equal(FilesLoadSize + 1, items.Count);
            // Files from the later load also keep the FlashDrive storage type.
            Assert.All(items, x => Assert.Equal(DeviceStorageType.FlashDrive, x.StorageType));
        }

        [Fact]
        public void AddRenameShareAndSearchRejectBadInput()
        {
            var dir = Path.Combine(Sd, "Pictures");
            Img(Path.Combine(dir, "a.jpg"));
            Img(Path.Combine(dir, "b.jpg"));
            Directory.CreateDirectory(Path.Combine(dir, "F1"));
            Directory.CreateDirectory(Path.Combine(dir, "F2"));
            Start();
            var page = Browse("Pictures");
            Answer("Create Folder");
            Click(page, "Add");
            Click(page, "Create");
            Assert.Equal("Name is empty.", Label(page, "messageLabel"));
            Type(Named<Entry>(page, "folderNameEntry"), "F1");
            Click(page, "Create");
            Assert.Equal("Folder name exists in current directory.", Label(page, "messageLabel"));
            Rename(page, "F1", "");
            Assert.Equal("Name is empty.", Label(page, "messageLabel_"));
            Rename(page, "F1", "F2");
            Assert.Equal("Same folder name.", Label(page, "messageLabel_"));
            Rename(page, "a.jpg", "b.jpg");
            Assert.Equal("Same file name.", Label(page, "messageLabel_"));
            // An empty camera path and a missing picked file both end without a new file. The
            // missing one shows a failure toast.
            Answer("Take Picture", "");
            Click(page, "Add");
            Answer("Select Picture", Path.Combine(Root, "none.jpg"));
            Click(page, "Add");
            Assert.Equal("process failed", Screen.Toasts.Last());
            Click(page, "Share");
            Assert.Contains("Dialog: Alert: no files selected.  1) OK", Screen.Dialogs);
            Assert.Empty(Screen.Intents);
            // Only a.jpg, b.jpg, F1 and F2 are there, so no refused step changed the folder.
            Assert.Equal(4, Directory.GetFileSystemEntries(dir).Length);
            var search = Open(() => Task.Run(() => new Search()).Result);
            Criteria(search, "", new DateTime(2000, 1, 1), "ckAll");
            // Clearing the dialogs first means the count covers only the Share and Delete of the
            // search page.
            Screen.Dialogs.Clear();
            Click(search, "Share");
            Click(search, "Delete");
            Assert.Equal(2, Screen.Dialogs.Count(d => d.Contains("no files selected.")));
            Assert.Empty(Screen.Intents);
        }
    }
}
