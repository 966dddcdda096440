/*
 * UI tests for the file manager pages, run through an AppTest host. Each fact first builds a
 * folder tree under Sd or Root, using helpers that write real images, PDFs and zips, then calls
 * Start and opens a page on the loop. It drives the page through buttons, row commands and Answer
 * calls placed ahead of the step that brings up a choice. Results are checked both on disk and in
 * the page's item list. Lists reload on pool threads, so Until and Settle poll with Idle and short
 * sleeps before asserting. The selection lives in LocalService's resource object, which outlives
 * any one page, so facts wait for it to empty before selecting again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Android.Host;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Xamarin.Forms;
using XForms.Classes;
using XForms.Model;
using Xunit;
using static XForms.Classes.Resources;

namespace XForms.Tests
{
    /// <summary>
    /// View reads go through Host.Run and view actions through OnLoop, so every touch of a page
    /// happens on the host's loop.
    /// </summary>
    public class FileManagerTests : AppTest
    {
        /// <summary>
        /// Joins the names under Sd and creates every missing level. Creating a folder that already
        /// exists is no error, so facts also call this just to get a path: Dir("A", "Inner") both
        /// makes and returns Sd/A/Inner.
        /// </summary>
        string Dir(params string[] names) { var d = Path.Combine(new[] { Sd }.Concat(names).ToArray()); Directory.CreateDirectory(d); return d; }

        /// <summary>
        /// Writes a 40 by 30 bitmap of one colour, as PNG when the path ends in .png and otherwise
        /// as JPEG at quality 90. The 40 px width and 30 px height are what the thumbnail and
        /// gallery sizes are later checked against.
        /// </summary>
        static void Image(string path, SKColor color)
        {
            using (var b = new SKBitmap(40, 30)) { b.Erase(color); using (var d = b.Encode(path.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90)) File.WriteAllBytes(path, d.ToArray()); }
        }

        /// <summary>
        /// The pages are blank; only their count matters, for the combine checks.
        /// </summary>
        static void Pdf(string path, int pages) { using (var doc = new PdfDocument()) { for (int i = 0; i < pages; i++) doc.AddPage(); doc.Save(path); } }

        /// <summary>
        /// Import mode is enough to read PageCount without editing the file.
        /// </summary>
        static int Pages(string path) { using (var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import)) return doc.PageCount; }

        /// <summary>
        /// The entry name may carry a folder, so "inner/x.txt" extracts into an inner folder.
        /// </summary>
        static void Zip(string path, string entry, string text)
        {
            using (var z = ZipFile.Open(path, ZipArchiveMode.Create)) using (var w = new StreamWriter(z.CreateEntry(entry).Open())) w.Write(text);
        }

        /// <summary>
        /// Opens a level page for folder names below the SD root, passing the path's length plus
        /// one as its level: 2 for Browse("Many").
        /// </summary>
        FolderSettingPageLevelManager Browse(params string[] path) =>
            Open(() => new FolderSettingPageLevelManager(path.ToList(), path.Length + 1, DeviceStorageType.SD, null));

        /// <summary>
        /// First throws when no row has the exact name, so a missing row fails the fact right here.
        /// </summary>
        static FileOrFolderSetting Item(Page page, string name) => Host.Run(() => Items(page).First(x => x.Name == name));

        static string[] Names(Page page) => Host.Run(() => Items(page).Select(x => x.Name).ToArray());

        /// <summary>
        /// A root manager page is tried first; anything else is cast to a level page, and a page of
        /// any other type throws.
        /// </summary>
        static IEnumerable<FileOrFolderSetting> Items(Page page) => (page as FolderSettingPageManager)?.FileOrFolderSettings ?? ((FolderSettingPageLevelManager)page).FileOrFolderSettings;

        // what a user sees before ticking boxes: the rows' cells bound to the items
        void Select(FolderSettingPageLevelManager page, params string[] names)
        {
            Screen.Render();
            Idle();
            // Every name is looked up before any item changes, so a missing row fails without a
            // partial selection.
            var items = names.Select(n => Item(page, n)).ToList();
            OnLoop(() => items.ForEach(i => i.Selected = true));
        }

        /// <summary>
        /// A null resource or null list reads as empty, so Assert.Empty holds before anything was
        /// ever selected.
        /// </summary>
        static List<FileVo> Selected => Host.Run(() => LocalService.GetResourceVo()?.SelectedFiles ?? new List<FileVo>());

        // the button with this text inside one part of the page (pages repeat texts such as "Zip")
        void Press(Element scope, string text)
        {
            // Last takes the later match in tree order and throws when the scope has no such
            // button.
            var b = Host.Run(() => Views(scope).OfType<Button>().Last(x => x.Text == text));
            OnLoop(() => b.SendClicked());
        }

        // work the pages start on a pool thread without the loop's context: wait for what it brings
        void Until(Func<bool> done, string what)
        {
            // Up to 500 rounds of Idle, check and a 10 ms sleep, about 5 s in all. The check runs
            // on the loop, and a timeout reports the given text through Check.
            for (int i = 0; i < 500; i++) { Idle(); if (Host.Run(done)) return; Thread.Sleep(10); }
            Check(false, what);
        }

        // the page reloads on a pool thread: wait until its list has stopped changing
        void Settle(FolderSettingPageManager page)
        {
            // Returns once 20 polls in a row saw the same joined names, about 200 ms unchanged, or
            // after 1000 polls regardless; it never fails. Joining with "|" means a change in
            // order also counts as a change. If the list last changes at poll 5, same reaches 20
            // at poll 25.
            string last = null;
            for (int same = 0, i = 0; same < 20 && i < 1000; i++, Thread.Sleep(10))
            {
                var now = string.Join("|", Names(page));
                same = now == last ? same + 1 : 0;
                last = now;
            }
        }

        /// <summary>
        /// A null label text becomes "", so cleared counters compare equal to an empty string.
        /// </summary>
        static string Text(Page page, string name) => Host.Run(() => Named<Label>(page, name).Text ?? "");

        [Fact]
        public void FileManagerListsCreatesRenamesDeletesInformsAndOpens()
        {
            // .Sky_thumb starts with a dot and Aaa sorts before every standard folder, so both
            // list rules below are really tested.
            foreach (var d in new[] { "Aaa", "DCIM", "Download", "Pictures", "Movies", "Music", ".Sky_thumb", "Zeta" }) Dir(d);
            Image(Path.Combine(Dir("DCIM"), "cam.jpg"), SKColors.Red);
            Start();
            var page = Open(() => new FolderSettingPageManager(DeviceStorageType.SD));
            Settle(page);
            // After the list settles, no progress indicator may remain.
            Assert.Null(Screen.Progress);
            var names = Names(page);
            // The first six rows are the five media folders and Recycle Bin, in any order and
            // case, though the fact never made Recycle Bin. Aaa must come after them, so the
            // standard folders stay pinned above it.
            Assert.Equal(new[] { "dcim", "download", "movies", "music", "pictures", "recycle bin" }, names.Take(6).Select(n => n.ToLower()).OrderBy(n => n));
            Assert.Contains("Aaa", names.Skip(6));
            Assert.DoesNotContain(".Sky_thumb", names);

            // Add first asks which action to take; the answer picks the folder form.
            Answer("Create Folder");
            Click(page, "Add");
            Type(Named<Entry>(page, "folderNameEntry"), "New");
            Click(page, "Create");
            // The new row appears off the loop; Settle then lets any later reload finish before
            // Item looks rows up.
            Until(() => page.FileOrFolderSettings.Any(x => x.Name == "New"), "created folder not listed");
            Settle(page);
            Assert.True(Directory.Exists(Path.Combine(Sd, "New")));

            Answer("Rename");
            // The row's option command asks for an action, answered here as Rename; its entry ends
            // in an underscore, unlike the create form's.
            OnLoop(() => Item(page, "New").OptionCommand.Execute(null));
            Type(Named<Entry>(page, "folderNameEntry_"), "Old");
            Press(Named<View>(page, "popup2"), "Rename");
            Assert.True(Directory.Exists(Path.Combine(Sd, "Old")) && !Directory.Exists(Path.Combine(Sd, "New")));
            // The renamed row's Id must follow the new path, not only its name.
            Assert.Equal(Path.Combine(Sd, "Old"), Item(page, "Old").Id);

            Answer("Info");
            OnLoop(() => Item(page, "Old").OptionCommand.Execute(null));
            Assert.Equal("Old", Text(page, "info_Name"));
            Assert.Equal(Path.Combine(Sd, "Old"), Text(page, "info_Path"));
            // Both sides use DateTime.ToString under the same culture, so their formats match.
            Assert.Equal(Directory.GetLastWriteTime(Path.Combine(Sd, "Old")).ToString(), Text(page, "info_Lastmodified"));
            Assert.True(Host.Run(() => Named<View>(page, "popup3").IsVisible));

            // Delete asks twice: first the action, then whether to move to the bin or delete for
            // good.
            Answer("Delete", "Move it to Recycle Bin");
            OnLoop(() => Item(page, "Old").OptionCommand.Execute(null));
            Assert.True(Directory.Exists(Path.Combine(Sd, "Recycle Bin", "Old")) && !Directory.Exists(Path.Combine(Sd, "Old")));
            Answer("Delete", "Delete the files Permanently");
            OnLoop(() => Item(page, "Zeta").OptionCommand.Execute(null));
            // Permanent deletion leaves the folder neither in place nor in the bin.
            Assert.False(Directory.Exists(Path.Combine(Sd, "Zeta")) || Directory.Exists(Path.Combine(Sd, "Recycle Bin", "Zeta")));
            Assert.DoesNotContain("Old", Names(page));
            Assert.DoesNotContain("Zeta", Names(page));

            // A folder's show command pushes a level page whose PathList holds the names from the
            // storage root.
            OnLoop(() => Item(page, "DCIM").ShowFolderCommand.Execute(null));
            var level = Host.Run(() => Screen.CurrentPage) as FolderSettingPageLevelManager;
            Assert.NotNull(level);
            Assert.Equal(new[] { "DCIM" }, level.PathList);
            Until(() => level.FileOrFolderSettings.Any(x => x.Name == "cam.jpg"), "DCIM's file not listed");
            // Going back and creating again checks that the root page still reloads after being
            // left, with older folders kept.
            OnLoop(() => App.NavPage.PopAsync());
            Answer("Create Folder");
            Click(page, "Add");
            Type(Named<Entry>(page, "folderNameEntry"), "Back");
            Click(page, "Create");
            Until(() => new[] { "Back", "Aaa" }.All(n => page.FileOrFolderSettings.Any(x => x.Name == n)), "folders not all listed after coming back");

            // Internal storage is rooted at Root/internal. Only Docs is listed there, with no
            // pinned folders or bin.
            var inner = Path.Combine(Root, "internal");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(inner, "Docs")).FullName, "in.txt"), "in");
            page = Open(() => new FolderSettingPageManager(DeviceStorageType.Internal));
            Assert.Equal(new[] { "Docs" }, Names(page));
            Answer("Create Folder");
            Click(page, "Add");
            Type(Named<Entry>(page, "folderNameEntry"), "Fresh");
            Click(page, "Create");
            Assert.True(Directory.Exists(Path.Combine(inner, "Fresh")));
            OnLoop(() => Item(page, "Docs").ShowFolderCommand.Execute(null));
            level = (FolderSettingPageLevelManager)Host.Run(() => Screen.CurrentPage);
            Until(() => level.FileOrFolderSettings.Any(x => x.Name == "in.txt"), "internal folder's file not listed");
        }

        [Fact]
        public void FolderBrowserListsFoldersThenNewestFilesLoadsMoreAndOpens()
        {
            var many = Dir("Many");
            Dir("Many", "Sub");
            // FilesLoadSize + 1 files, each an hour newer than the last, so f00 is oldest and
            // falls outside the first batch.
            for (int i = 0; i <= FilesLoadSize; i++)
            {
                var f = Path.Combine(many, "f" + i.ToString("00") + ".txt");
                File.WriteAllText(f, "x");
                File.SetLastWriteTime(f, new DateTime(2020, 1, 1).AddHours(i));
            }
            Start();
            var page = Browse("Many");
            var names = Names(page);
            // Folders come first, then the newest files newest-first. With a load size of 3, the
            // list would be Sub, f03, f02, f01.
            Assert.Equal(new[] { "Sub" }.Concat(Enumerable.Range(1, FilesLoadSize).Reverse().Select(i => "f" + i.ToString("00") + ".txt")), names);
            // Rendering brings the last row into view, which loads the rest: the folder plus all
            // FilesLoadSize + 1 files.
            Screen.Render();
            Until(() => page.FileOrFolderSettings.Count == FilesLoadSize + 2, "no more files when the last row appeared");
            Assert.Equal("f00.txt", Names(page).Last());

            // Opening a file sends an intent naming its path instead of pushing a page.
            OnLoop(() => Item(page, "f05.txt").ShowFolderCommand.Execute(null));
            Assert.Contains(Screen.Intents, i => i.Contains(Path.Combine(many, "f05.txt")));
            OnLoop(() => Item(page, "Sub").ShowFolderCommand.Execute(null));
            var sub = Host.Run(() => Screen.CurrentPage) as FolderSettingPageLevelManager;
            Assert.Equal(new[] { "Many", "Sub" }, sub?.PathList);
        }

        [Fact]
        public void SelectionFollowsItemsSelectAllAndClear()
        {
            var d = Dir("S");
            foreach (var n in new[] { "a.txt", "b.txt", "c.txt" }) File.WriteAllText(Path.Combine(d, n), n);
            Start();
            var page = Browse("S");
            Select(page, "a.txt", "b.txt");
            Assert.Equal(new[] { "a.txt", "b.txt" }, Selected.Select(f => Path.GetFileName(f.Id)).OrderBy(n => n));
            Click(page, "Cut");
            // The count moves to whichever of Cut and Copy was pressed last, and the other label
            // is cleared.
            Assert.Equal(("2", ""), (Text(page, "btnCut"), Text(page, "btnCopy")));
            Click(page, "Copy");
            Assert.Equal(("", "2"), (Text(page, "btnCut"), Text(page, "btnCopy")));
            Click(page, "Select All");
            // Select All marks every row, and the shared selection follows with all three.
            Assert.All(page.FileOrFolderSettings, x => Assert.True(x.Selected));
            Assert.Equal(3, Selected.Count);
            Click(page, "Clear Selection");
            Assert.All(page.FileOrFolderSettings, x => Assert.False(x.Selected));
            Assert.Empty(Selected);
            Assert.Equal(("", ""), (Text(page, "btnCut"), Text(page, "btnCopy")));
        }

        [Fact]
        public void CopyAndCutPasteIntoAnotherFolder()
        {
            var a = Dir("A");
            Image(Path.Combine(a, "a.png"), SKColors.Green);
            File.WriteAllText(Path.Combine(Dir("A", "Inner"), "i.txt"), "inner");
            var b = Dir("B");
            Start();
            var pa = Browse("A");
            Select(pa, "a.png");
            Click(pa, "Copy");
            // Paste on a fresh B page copies the file, keeps the source and empties the shared
            // selection.
            Click(Browse("B"), "Paste");
            Assert.True(File.Exists(Path.Combine(b, "a.png")) && File.Exists(Path.Combine(a, "a.png")));
            Assert.Empty(Selected);

            pa = Browse("A");
            // Cutting a folder with a file moves the folder together with its contents.
            Select(pa, "Inner", "a.png");
            Click(pa, "Cut");
            var pb = Browse("B");
            Click(pb, "Paste");
            Assert.Equal("inner", File.ReadAllText(Path.Combine(b, "Inner", "i.txt")));
            Assert.False(Directory.Exists(Path.Combine(a, "Inner")) || File.Exists(Path.Combine(a, "a.png")));
            // The B page was opened before the paste, so it must relist afterwards.
            Until(() => pb.FileOrFolderSettings.Any(x => x.Name == "Inner"), "pasted folder not listed");
        }

        [Fact]
        public void TrashMovesOrDeletesAndEmptiesRecycleBin()
        {
            var t = Dir("T");
            File.WriteAllText(Path.Combine(t, "t1.txt"), "1");
            File.WriteAllText(Path.Combine(t, "t2.txt"), "2");
            Dir("T", "TD");
            var bin = Dir("Recycle Bin");
            File.WriteAllText(Path.Combine(bin, "old.txt"), "old");
            Start();
            var page = Browse("T");
            Select(page, "t1.txt", "TD");
            Answer("Move it to Recycle Bin");
            Click(page, "Delete");
            Assert.True(File.Exists(Path.Combine(bin, "t1.txt")) && Directory.Exists(Path.Combine(bin, "TD")));
            Assert.False(File.Exists(Path.Combine(t, "t1.txt")) || Directory.Exists(Path.Combine(t, "TD")));
            // Only the unselected file stays listed after the move to the bin.
            Assert.Equal(new[] { "t2.txt" }, Names(page));
            Select(page, "t2.txt");
            Answer("Delete the files Permanently");
            Click(page, "Delete");
            Assert.False(File.Exists(Path.Combine(t, "t2.txt")) || File.Exists(Path.Combine(bin, "t2.txt")));

            var inBin = Browse("Recycle Bin");
            Assert.True(Host.Run(() => Named<Button>(inBin, "btnEmpty").IsVisible));
            Select(inBin, "t1.txt", "TD");
            // Inside the bin, Delete raises no pending prompt and removes the selected entries for
            // good, leaving old.txt.
            Click(inBin, "Delete");
            Assert.Null(Screen.Pending);
            Assert.Equal(new[] { "old.txt" }, Directory.GetFileSystemEntries(bin).Select(Path.GetFileName));
            // Emptying removes everything, including what was not selected.
            Click(inBin, "Empty Recycle Bin");
            Assert.Empty(Directory.GetFileSystemEntries(bin));
            Until(() => inBin.FileOrFolderSettings.Count == 0, "emptied Recycle Bin still listed");
        }

        [Fact]
        public void ZipSelectedAndExtractSelected()
        {
            var z = Dir("Z");
            Image(Path.Combine(z, "z1.png"), SKColors.Blue);
            File.WriteAllText(Path.Combine(Dir("Z", "ZD"), "zd.txt"), "zd");
            Zip(Path.Combine(z, "given.zip"), "inner/x.txt", "packed");
            Start();
            var page = Browse("Z");
            Select(page, "z1.png", "ZD");
            // The one Zip button offers both zipping and extracting; the answer picks which.
            Answer("Zip selected");
            Click(page, "Zip");
            Type(Named<Entry>(page, "zipNameEntry"), "pack");
            Press(Named<View>(page, "popup5"), "Zip");
            using (var zip = ZipFile.OpenRead(Path.Combine(z, "pack.zip")))
                Assert.Equal(new[] { "ZD/zd.txt", "z1.png" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));

            Select(page, "given.zip");
            Answer("Extract selected");
            Click(page, "Zip");
            // Extraction goes into the current folder and keeps the entry's folder.
            Assert.Equal("packed", File.ReadAllText(Path.Combine(z, "inner", "x.txt")));
            Until(() => page.FileOrFolderSettings.Any(x => x.Name == "inner"), "extracted folder not listed");
        }

        [Fact]
        public void MoreMakesThumbnailsGalleryAndPdfs()
        {
            var m = Dir("M");
            Image(Path.Combine(m, "p1.png"), SKColors.Red);
            Image(Path.Combine(m, "p2.jpg"), SKColors.Blue);
            Pdf(Path.Combine(m, "d1.pdf"), 1);
            Pdf(Path.Combine(m, "d2.pdf"), 2);
            Start();
            var page = Browse("M");
            // Polls until a file matching prefix*ext exists in M and is listed, assigning f on
            // each poll, then checks an intent opened it.
            string Made(string prefix, string ext)
            {
                string f = null;
                Until(() => (f = Directory.GetFiles(m, prefix + "*" + ext).FirstOrDefault()) != null && page.FileOrFolderSettings.Any(x => x.Id == f), prefix + ext + " not made and listed");
                Assert.Contains(Screen.Intents, i => i.Contains(f));
                return f;
            }

            Select(page, "p1.png", "p2.jpg");
            Answer("Create Thumbnail");
            Click(page, "More");
            Until(() => page.FileOrFolderSettings.Any(x => x.Name == "p2_thumb.jpg"), "thumbnails not listed");
            // Thumbnails are JPEGs named with _thumb, and here they keep the 40 px source width.
            foreach (var n in new[] { "p1_thumb.jpg", "p2_thumb.jpg" })
                using (var bmp = SKBitmap.Decode(Path.Combine(m, n))) Assert.Equal(40, bmp.Width);

            // The previous action must clear the selection first, so the next Select starts empty.
            Until(() => LocalService.GetResourceVo().SelectedFiles.Count == 0, "selection not cleared");
            Select(page, "p1.png", "p2.jpg");
            Answer("Create Gallery");
            Click(page, "More");
            Type(Named<Entry>(page, "ItemsPerRowEntry"), "1");
            Press(Named<View>(page, "popup6"), "Create");
            // One item per row stacks two 40 by 30 photos into 40 by 60.
            using (var bmp = SKBitmap.Decode(Made("Combined-", ".jpg"))) Assert.Equal((40, 60), (bmp.Width, bmp.Height));

            Until(() => LocalService.GetResourceVo().SelectedFiles.Count == 0, "selection not cleared");
            Select(page, "d1.pdf", "d2.pdf");
            Answer("Combine PDF");
            Click(page, "More");
            // One page plus two pages gives three.
            Assert.Equal(3, Pages(Made("CombinedPdf-", ".pdf")));

            Until(() => LocalService.GetResourceVo().SelectedFiles.Count == 0, "selection not cleared");
            Select(page, "p1.png", "p2.jpg");
            Answer("Create PDF from Photos");
            Click(page, "More");
            // Each photo becomes one page.
            Assert.Equal(2, Pages(Made("Combined-", ".pdf")));
        }

        [Fact]
        public void ErrorMessagesOfManagerAndBrowser()
        {
            var v = Dir("V");
            File.WriteAllText(Path.Combine(v, "v.txt"), "v");
            Image(Path.Combine(v, "v.png"), SKColors.Gray);
            Zip(Path.Combine(v, "given.zip"), "g.txt", "g");
            Start();
            var root = Open(() => new FolderSettingPageManager(DeviceStorageType.SD));
            Answer("Create Folder");
            Click(root, "Add");
            Click(root, "Create");
            Assert.Equal("Name is empty.", Text(root, "messageLabel"));
            Type(Named<Entry>(root, "folderNameEntry"), "Recycle Bin");
            Click(root, "Create");
            // Recycle Bin counts as an existing name even though this fact never made that folder.
            Assert.Equal("Folder name exists in current directory.", Text(root, "messageLabel"));

            var page = Browse("V");
            // Each of the three buttons, with nothing selected, raises the same alert, so it is
            // counted three times.
            foreach (var b in new[] { "Delete", "Zip", "More" }) Click(page, b);
            Assert.Equal(3, Screen.Dialogs.Count(d => d.Contains("Alert: no files selected.")));

            Select(page, "v.txt");
            // The second answer closes the alert that follows a non-zip selection.
            Answer("Extract selected", "OK");
            Click(page, "Zip");
            Assert.Contains(Screen.Dialogs, d => d.Contains("No zip files selected"));
            Answer("Zip selected");
            Click(page, "Zip");
            Press(Named<View>(page, "popup5"), "Zip");
            Assert.Equal("Name is empty.", Text(page, "messageLabelzip"));
            // The name "given" collides with given.zip already in the folder.
            Type(Named<Entry>(page, "zipNameEntry"), "given");
            Press(Named<View>(page, "popup5"), "Zip");
            Assert.Equal("Same file name exists.", Text(page, "messageLabelzip"));

            Select(page, "v.png");
            Answer("Create Gallery");
            Click(page, "More");
            Press(Named<View>(page, "popup6"), "Create");
            Assert.Equal("items per row is Empty.", Text(page, "messageLabelcombinePhotos"));
            Type(Named<Entry>(page, "ItemsPerRowEntry"), "two");
            Press(Named<View>(page, "popup6"), "Create");
            Assert.Equal("items per row should be a number.", Text(page, "messageLabelcombinePhotos"));
            // Zero passes the number check, but the merge then fails. The wait covers the failure
            // dialog and the progress clearing, and no Combined file may be left.
            Type(Named<Entry>(page, "ItemsPerRowEntry"), "0");
            Press(Named<View>(page, "popup6"), "Create");
            Until(() => Screen.Dialogs.Any(d => d.Contains("process failed, please try again.")) && Screen.Progress == null, "failed merge left its dialog up");
            Assert.Empty(Directory.GetFiles(v, "Combined-*"));
        }
    }
}
