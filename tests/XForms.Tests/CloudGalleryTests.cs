// Cloud galleries on the Google replacement: gallery list, new gallery, options, backup, cloud settings,
// device file choice, cloud browser and edits, and the WebView account pages.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Android.Host;
using Xamarin.Forms;
using XForms.Classes;
using XForms.DAL;
using XForms.Model;
using Xunit;
using Settings = System.Collections.ObjectModel.ObservableCollection<XForms.Model.FileOrFolderSetting>;

namespace XForms.Tests;

/// <summary>
/// Tests of the gallery screens, run against the local Google server in g and the app hosted by
/// AppTest. Every test first starts both, through List() or through Google() and Start(), and then
/// builds its galleries through the New Gallery page with Add or NewPage. Each test acts as a user
/// would with Answer, Click and Type, or runs a model's command. It then checks what changed in
/// three places: the database read by Db, the ResourceVo read by Res, and the server's files read
/// by Drive or g.Files. App calls are wrapped in OnLoop, and Until polls for anything that finishes
/// later. Dispose pops any page still open before the base teardown runs, and it also clears the
/// quota variable that one test sets.
/// </summary>
public class CloudGalleryTests : AppTest
{
    /// <summary>
    /// Set by List(), or directly in AccountPageExchangesCodeAndLinksAccount. Drive, the server
    /// checks and the sign-in all read it, so one of these must run before them.
    /// </summary>
    GoogleServer.Server g;
    /// <summary>
    /// The account used for signed-in galleries. Drive looks names up only among this account's
    /// files.
    /// </summary>
    const string A = "a@b.c";

    /// <summary>
    /// Starts the server and the app, then opens a fresh list page. It replaces g on each call, so
    /// it has to come before any helper that reads the server.
    /// </summary>
    GalleryListPage List() { g = Google(); Start(); return Open(() => new GalleryListPage()); }
    /// <summary>
    /// Reads every gallery from the database on each call, so the result is a snapshot taken after
    /// the last action, not a live list.
    /// </summary>
    List<GalleryVo> Db() => OnLoop(() => new DataService().ListAllGallery());
    /// <summary>
    /// Single throws if no gallery has the name or if two do, so each lookup also asserts that the
    /// name is unique.
    /// </summary>
    GalleryVo Gal(string name) => Db().Single(x => x.Name == name);
    /// <summary>
    /// The ResourceVo kept by LocalService. Tests compare it with Db to show that the database and
    /// the in-memory copy agree.
    /// </summary>
    ResourceVo Res() => OnLoop(() => LocalService.GetResourceVo());
    static GalleryModel Model(GalleryListPage list, string name) => list.GalleryModels.Single(m => m.Name == name);
    /// <summary>
    /// Counts the pending jobs of the Android JobScheduler. The backup test expects one job while
    /// any gallery is on and none once the last one stops.
    /// </summary>
    static int Jobs => ((Android.App.Job.JobScheduler)Android.App.Application.Context.GetSystemService("jobscheduler")).AllPendingJobs.Count;
    /// <summary>
    /// Tries up to 500 times with a 20 ms sleep between tries, about 10 seconds in all. The final
    /// call to Check evaluates ok once more, so a success that arrives right at the end still
    /// passes.
    /// </summary>
    static void Until(Func<bool> ok, string what) { for (int i = 0; i < 500 && !ok(); i++) System.Threading.Thread.Sleep(20); Check(ok(), what); }
    /// <summary>
    /// Pops without animation, so the page below is current as soon as the call returns.
    /// </summary>
    void Back() => OnLoop(() => App.NavPage.PopAsync(false));
    void Run(ICommand c) => OnLoop(() => c.Execute(null));
    GoogleServer.Meta Drive(string name) => g.Files(A).Single(f => f.name == name);
    /// <summary>
    /// Creates a folder under parent through the gallery's account and returns the new Id, so tests
    /// can compare it with a file's parents.
    /// </summary>
    string Dir(GalleryVo gv, string name, string parent) => OnLoop(() => new CloudService(gv.Cloud).CreateDirectory(name, name, parent)).Id;
    /// <summary>
    /// Writes size zero bytes under Root and uploads them with a modified time of now plus days.
    /// Uploading the same name again adds a revision: h.jpg uploaded twice, the second time with
    /// days 1, has 2 revisions.
    /// </summary>
    string Upload(GalleryVo gv, string name, string parent, int size = 10, int days = 0)
    {
        var file = Path.Combine(Root, name);
        File.WriteAllBytes(file, new byte[size]);
        return OnLoop(() => new CloudService(gv.Cloud).CreateFile(name, name, parent, file, DateTime.Now.AddDays(days)));
    }
    /// <summary>
    /// Remembers the current page before acting. The check against from matters when T is the type
    /// of the page just left, as with one ListViewPageLevel opening another; without it the wait
    /// would end at once.
    /// </summary>
    T Opened<T>(Action act) where T : Page
    {
        var from = Screen.CurrentPage;
        OnLoop(act);
        Until(() => Screen.CurrentPage is T && Screen.CurrentPage != from, "no " + typeof(T).Name);
        Idle();
        return (T)Screen.CurrentPage;
    }

    // Next with a good name: signs in as email ("" cancels, then OK on the dialog) and waits for the end of the sign-in.
    void Next(Page page, string email)
    {
        // Dialogs are counted first, so that a new dialog, such as the one after a cancelled
        // sign-in, also counts as the end.
        int d = Screen.Dialogs.Count;
        Answer(email);
        if (email == "") Answer("Ok");
        Click(page, "Next");
        // The sign-in ends either on CloudSettingPage, after success, or with a new dialog, after
        // a cancel or a failure.
        Until(() => Screen.CurrentPage is CloudSettingPage || Screen.Dialogs.Count > d, "sign-in did not end");
        Idle();
    }

    /// <summary>
    /// Types the name but doesn't press Next, so callers can test validation before any sign-in
    /// starts.
    /// </summary>
    NewGalleryName NewPage(GalleryListPage list, string name)
    {
        Click(list, "New Gallery");
        var page = (NewGalleryName)Screen.CurrentPage;
        Type(Named<Entry>(page, "gName"), name);
        return page;
    }

    /// <summary>
    /// Pops back to the list after the sign-in, so the next Add starts from the list page again.
    /// With an empty email the gallery is saved with no account.
    /// </summary>
    void Add(GalleryListPage list, string name, string email) { Next(NewPage(list, name), email); while (Screen.CurrentPage != list) Back(); }

    [Fact]
    public void GalleryListShowsQuotaOfTheAccount()
    {
        // Sets a quota of 1L << 30 bytes. After the 1 << 20 byte upload the used share is 1/1024,
        // about 0.098%, which the page shows as .1% of 1 GB.
        Environment.SetEnvironmentVariable("XFORMS_GOOGLE_QUOTA", (1L << 30).ToString());
        Add(List(), "Trips", A);
        Assert.NotEmpty(Upload(Gal("Trips"), "one.bin", "root", 1 << 20));
        // A second list page, opened after the upload, whose quota line is the one checked.
        var again = Open(() => new GalleryListPage());
        Until(() => Model(again, "Trips").AccountInfo != null, "no quota line");
        Assert.Equal(".1% Used of 1 GB", Model(again, "Trips").AccountInfo);
    }

    [Fact]
    public void GalleryListsFillQuotaOnTheMainThread()
    {
        var list = List();
        Add(list, "Trips", A);
        // Solo has no account, so the pages fill the quota while an accountless gallery is also
        // listed.
        Add(list, "Solo", "");
        int main = OnLoop(() => Environment.CurrentManagedThreadId);
        // Both kinds of list page are checked in the same way.
        foreach (var make in new Func<Page>[] { () => new GalleryListPage(), () => new GalleryList() })
        {
            var threads = new System.Collections.Concurrent.ConcurrentBag<int>();
            var models = OnLoop(() =>
            {
                var p = make();
                var m = p is GalleryList l ? l.GalleryModels : ((GalleryListPage)p).GalleryModels;
                // Handlers are attached before the page is pushed, so every PropertyChanged is
                // recorded with its thread, including those from the later quota fill.
                foreach (var x in m) x.PropertyChanged += (s, e) => threads.Add(Environment.CurrentManagedThreadId);
                App.NavPage.PushAsync(p);
                return m;
            });
            Until(() => models.Single(x => x.Name == "Trips").AccountInfo != null, "no quota line");
            // Idle lets any later property changes land before the thread check.
            Idle();
            Assert.All(threads, t => Assert.Equal(main, t));
        }
    }

    [Fact]
    public void NewGalleryCreatesDriveFolderAndOpensCloudSettings()
    {
        var list = List();
        // The name is padded with spaces, and the asserts look up Trips, so the name is trimmed
        // before the gallery is saved and its Drive folder is made.
        Next(NewPage(list, " Trips "), A);
        var folder = Drive("Trips");
        Assert.Equal(folder.id, Gal("Trips").FolderId);
        Assert.Equal(A, Gal("Trips").Cloud.accountEmail);
        Assert.Equal(folder.id, Res().Galleries.Single().FolderId);
        Assert.Contains(list.GalleryModels, m => m.Name == "Trips");
        Assert.IsType<CloudSettingPage>(Screen.CurrentPage);
        Assert.Null(Screen.Progress);
    }

    [Fact]
    public void NewGalleryValidatesNameAndCancelledSignInKeepsNoAccount()
    {
        var page = NewPage(List(), "");
        var msg = Named<Label>(page, "Msg");
        Click(page, "Next");
        Assert.Equal("Gallery name can't be Empty.", msg.Text);
        Type(Named<Entry>(page, "gName"), "A");
        // The sign-in is cancelled, but gallery A is still saved with a null Cloud, and the page
        // stays open.
        Next(page, "");
        Assert.Contains(Screen.Dialogs, d => d.Contains("Canceled"));
        Assert.Contains("Canceled!", Screen.Toasts);
        Assert.Null(Screen.Progress);
        Assert.Null(Gal("A").Cloud);
        Assert.Same(page, Screen.CurrentPage);
        // Next with the same name now fails, because A was saved by the cancelled attempt.
        Click(page, "Next");
        Assert.Equal("Gallery name already Exists.", msg.Text);
        // B and C are saved without accounts, which makes three galleries, so D is refused by the
        // limit and never reaches the database.
        foreach (var n in new[] { "B", "C" }) { Type(Named<Entry>(page, "gName"), n); Next(page, ""); }
        Type(Named<Entry>(page, "gName"), "D"); Click(page, "Next");
        Assert.Equal("Maximum 3 Galleries are allowed.", msg.Text);
        Assert.Equal(3, Db().Count);
        Assert.Equal(3, Res().Galleries.Count);
    }

    [Fact]
    public void GalleryOptionsOpenPagesAndDelete()
    {
        var list = List();
        Add(list, "A", "");
        var m = Model(list, "A");
        // The option choice is queued before the command runs, because the command opens the menu
        // and reads the answer from it.
        Answer("Select Device Files/Folders"); Run(m.OptionCommand);
        Assert.IsType<FolderSettingPage>(Screen.CurrentPage);
        Back();
        Answer("Cloud Setting"); Run(m.OptionCommand);
        Assert.IsType<CloudSettingPage>(Screen.CurrentPage);
        Back();
        // Deleting removes the gallery from the list models, from the database and from
        // ResourceVo.
        Answer("Delete this Gallery"); Run(m.OptionCommand);
        Assert.Empty(list.GalleryModels);
        Assert.Empty(Db());
        Assert.Empty(Res().Galleries);
    }

    [Fact]
    public void DeletedGalleryLeavesNoSelectedFilesOrAccount()
    {
        var list = List();
        Add(list, "A", A);
        // Adds a selected-file row directly, so the delete has such a row to remove.
        OnLoop(() => new DataService().AddSelectedFile_Gallery(Gal("A"), new FileVo { Index = 1, Id = Sd + "/a.jpg", Name = "a.jpg" }));
        Answer("Delete this Gallery"); Run(Model(list, "A").OptionCommand);
        // Reads the tables through a raw connection to show that the delete also cleared the
        // SelectedFile and CloudAccount rows.
        using var c = DependencyService.Get<IDatabaseConnection>().DbConnection();
        Assert.Empty(c.Table<SelectedFile>().ToList());
        Assert.Empty(c.Table<CloudAccount>().ToList());
    }

    [Fact]
    public void BackupSwitchStartsStopsAndReschedules()
    {
        var list = List();
        Add(list, "A", "");
        Add(list, "B", "");
        // Both galleries are turned on, and a single scheduled job serves both.
        Run(Model(list, "A").BackupCommand);
        Run(Model(list, "B").BackupCommand);
        Assert.True(Gal("A").Start && Res().Galleries.All(x => x.Start));
        Assert.Contains("This cloud Gallery is active for backup.", Screen.Toasts);
        Assert.Equal(1, Jobs);
        // Turning A off keeps the job, because B is still on. It goes only after B stops too.
        Run(Model(list, "A").BackupCommand);
        Assert.False(Gal("A").Start);
        Assert.Contains("This cloud Gallery is stoped for backup.", Screen.Toasts);
        Assert.Equal(1, Jobs);
        Run(Model(list, "B").BackupCommand);
        Assert.DoesNotContain(Res().Galleries, x => x.Start);
        Assert.Equal(0, Jobs);
    }

    [Fact]
    public void OpenGalleryShowsCloudBrowserOrCloudSettings()
    {
        var list = List();
        Add(list, "A", A);
        Add(list, "B", "");
        // The file is put in A's gallery folder, so the browser lists it after Root.
        Upload(Gal("A"), "p.jpg", Gal("A").FolderId);
        // B has no account, so showing it opens the cloud settings instead of the browser.
        Run(Model(list, "B").ShowGalleryCommand);
        Assert.IsType<CloudSettingPage>(Screen.CurrentPage);
        Back();
        Assert.Equal(new[] { "Root", "p.jpg" }, Names(Browse(list)));
    }

    [Fact]
    public void CloudSettingsSaveSwitchesScheduleAndOpenFileChoice()
    {
        Add(List(), "A", "");
        var id = Gal("A").GalleryId;
        var page = Open(() => new CloudSettingPage("A", id, true));
        // The switches and the time are saved as they change. The asserts read the database
        // without pressing any save button.
        foreach (var n in new[] { "Wifi", "Cellular", "CloudSyncIm" }) OnLoop(() => Named<Switch>(page, n).IsToggled = true);
        OnLoop(() => Named<TimePicker>(page, "ScheduleTime").Time = new TimeSpan(8, 30, 0));
        var a = Gal("A");
        Assert.True(a.WifiConnection && a.CellularConnection && a.CloudSynByImmediately);
        Assert.Equal(new TimeSpan(8, 30, 0), a.CloudSynSchedule);
        // An 8:30 schedule gives a next run today at 8:30, which is DateTime.Today plus 8.5 hours,
        // compared in SQLite's date format.
        Assert.Equal(Utils.DateTimeSQLite(DateTime.Today.AddHours(8.5)), OnLoop(() => new DataService().GetGallerySchedule(id)).NextScheduleTime);
        Click(page, "Select Device Files/Folders");
        Assert.IsType<FolderSettingPage>(Screen.CurrentPage);
    }

    [Fact]
    public void CloudSettingsChangeAccountAndSwitchToLinkedOne()
    {
        var list = List();
        Add(list, "A", A);
        Add(list, "B", "x@y.z");
        var id = Gal("B").GalleryId;
        var page = Open(() => new CloudSettingPage("B", id, false));
        Open(() => new SettingPage()); Back();
        // Signing in with a new email moves B to that account and makes B's folder in that
        // account's files.
        Answer("n@e.w"); Click(page, "Select Cloud Account");
        Until(() => Gal("B").Cloud.accountEmail == "n@e.w", "account not changed");
        Assert.Equal(g.Files("n@e.w").Single(f => f.name == "B").id, Gal("B").FolderId);
        Assert.Equal("n@e.w", Named<Label>(page, "CloudAccountName").Text);
        var picker = Named<Picker>(page, "CloudAccountPicker");
        // Choosing the account A that is already linked moves B back to A and to the folder named
        // B among A's files, in the database and in ResourceVo alike.
        OnLoop(() => picker.SelectedItem = picker.ItemsSource.Cast<cloudAccount>().Single(c => c.accountEmail == A));
        Assert.Equal(A, Gal("B").Cloud.accountEmail);
        Assert.Equal(A, Res().Galleries.Single(x => x.Name == "B").Cloud.accountEmail);
        Assert.Equal(Drive("B").id, Gal("B").FolderId);
    }

    /// <summary>
    /// Reads the rows through Host.Run, because FileOrFolders is changed by the app while the test
    /// reads it.
    /// </summary>
    static string[] Names(ListViewPageLevel b) => Host.Run(() => b.FileOrFolders.Select(f => f.FullName).ToArray());
    static FileOrFolder Item(ListViewPageLevel b, string name) => Host.Run(() => b.FileOrFolders.First(f => f.FullName == name));
    /// <summary>
    /// Always opens gallery A. The tests that use it add A with an account, so this leads to the
    /// browser page.
    /// </summary>
    ListViewPageLevel Browse(GalleryListPage list) { Run(Model(list, "A").ShowGalleryCommand); return (ListViewPageLevel)Screen.CurrentPage; }
    ListViewPageLevel Go(ListViewPageLevel from, string name) => Opened<ListViewPageLevel>(() => Item(from, name).ShowFolderCommand.Execute(null));
    // Ticks an item's check box on the screen (the rendered cell's binding carries it into the selection).
    void Select(ListViewPageLevel b, string name) { Screen.Render(); OnLoop(() => Item(b, name).Selected = true); }

    [Fact]
    public void CloudBrowserListsOpensPreviewsAndDownloads()
    {
        var list = List();
        Add(list, "A", A);
        var a = Gal("A");
        Upload(a, "in.txt", Dir(a, "Sub", a.FolderId));
        for (int i = 0; i < 32; i++) Upload(a, $"f{i:00}.jpg", a.FolderId, i + 1);
        var b = Browse(list);
        // The first load shows Root, Sub and thirty files, f31 down to f02, in reverse order of
        // upload. f01 and f00 come only after the end row is shown.
        Assert.Equal(new[] { "Root", "Sub" }.Concat(Enumerable.Range(2, 30).Reverse().Select(i => $"f{i:00}.jpg")), Names(b));
        Screen.Render();
        // 34 rows: Root, Sub and all 32 files.
        Until(() => Names(b).Length == 34, "no more files loaded");
        Assert.Equal(new[] { "f01.jpg", "f00.jpg" }, Names(b).Skip(32));
        // A filtered list loads no more; a cleared filter counts again from its first files, and its end row shown again
        // before the loop has added the loaded files (the loop held meanwhile) loads them once.
        void Filter(string name) { Click(b, "Filter"); Type(Named<Entry>(b, "searchEntry"), name); Click(b, "Search"); }
        // Filtering by an empty name and then clearing it has to leave the list usable for the
        // steps below.
        Filter(""); Click(b, "Clear Filter");
        // While the list is filtered, rendering and idling must load nothing more, so only f31
        // shows.
        Filter("f31"); Screen.Render(); Idle();
        Assert.Equal(new[] { "f31.jpg" }, Names(b));
        Click(b, "Clear Filter");
        // The FlowListView is taken from the page, so the test can raise the appearing of its last
        // cell itself.
        var lv = Host.Run(() => Views(b).OfType<DLToolkit.Forms.Controls.FlowListView>().Single());
        // Raises the last cell's appearing, then waits up to 25 × 20 ms while the page is loading.
        void End() { lv.SendCellAppearing(lv.TemplatedItems[lv.TemplatedItems.Count - 1]); for (int i = 0; i < 25 && b.IsLoading; i++) System.Threading.Thread.Sleep(20); }
        // Both End calls run inside one OnLoop, so the loop can't add the first load's files
        // before the end row appears a second time. The assert below then shows each file only
        // once.
        OnLoop(() => { End(); End(); });
        // After Root is dropped, the list holds Sub and all 32 files, f31 down to f00, with no
        // duplicates.
        Assert.Equal(new[] { "Sub" }.Concat(Enumerable.Range(0, 32).Reverse().Select(i => $"f{i:00}.jpg")), Names(b).Where(n => n != "Root"));
        // ShowFolderCommand on a file shows the preview popup instead of opening a folder.
        Run(Item(b, "f31.jpg").ShowFolderCommand);
        Assert.True(Named<FormsPopup.Popup>(b, "popup2").IsVisible);
        Answer("Info", "OK"); Run(Item(b, "f31.jpg").OptionCommand);
        // f31 was uploaded with i + 1 = 32 bytes, which is the size shown in the info dialog.
        Assert.Contains(Screen.Dialogs, d => d.Contains("f31.jpg") && d.Contains("Size: 32 bytes"));
        Answer("Download", "OK", "Yes"); Run(Item(b, "f31.jpg").OptionCommand);
        Until(() => Screen.Intents.Any(i => i.Contains("f31.jpg")), "download not offered to open");
        Assert.Equal(32, File.ReadAllBytes(Path.Combine(Sd, "Download", "f31.jpg")).Length);
        // Both download calls are read for up to 64 bytes and give 32, so each stream holds
        // exactly the file.
        foreach (var s in OnLoop(() => new[] { new CloudService(a.Cloud).Download(Drive("f31.jpg").id), new CloudService(a.Cloud).DownloadMedia(Drive("f31.jpg").id) }))
            Assert.Equal(32, new BinaryReader(s).ReadBytes(64).Length);
        // The file is deleted on the server while its row is still listed, so the next download
        // fails.
        OnLoop(() => new CloudService(a.Cloud).DeleteFile(Drive("f30.jpg").id));
        Answer("Download", "OK"); Run(Item(b, "f30.jpg").OptionCommand);
        // The failure is shown in a dialog and the progress is hidden. The next assert shows that
        // no generic error toast appears.
        Until(() => Screen.Dialogs.Any(d => d.Contains("process failed")) && Screen.Progress == null, "failed download not shown");
        Assert.DoesNotContain(Screen.Toasts, t => t.StartsWith("Ooops"));
        Assert.Equal(new[] { "in.txt" }, Names(Go(b, "Sub")));
        Back();
        // The Root page lists the gallery folder A.
        Assert.Equal(new[] { "A" }, Names(Go(b, "Root")));
    }

    [Fact]
    public void CloudEditsCreateFolderUploadFilterAndSelect()
    {
        var list = List();
        Add(list, "A", A);
        var a = Gal("A");
        // Dst exists before the page opens, so the duplicate-name check finds it.
        Dir(a, "Dst", a.FolderId);
        var b = Browse(list);
        Answer("Create Folder"); Click(b, "Add");
        Assert.True(Named<FormsPopup.Popup>(b, "popup1").IsVisible);
        var msg = Named<Label>(b, "messageLabel");
        Click(b, "Create");
        Assert.Equal("Name is empty.", msg.Text);
        // Dst is refused and New is created, and the label keeps the rejection message after New
        // is made.
        foreach (var n in new[] { "Dst", "New" }) { Type(Named<Entry>(b, "folderNameEntry"), n); Click(b, "Create"); }
        Assert.Equal("Folder name exists in current directory.", msg.Text);
        Until(() => Names(b).Contains("New"), "new folder not listed");
        Assert.Equal(a.FolderId, Drive("New").parents.Single());
        Directory.CreateDirectory(Sd);
        // Both ways of adding a picture upload it into the gallery folder and show their own
        // toast.
        foreach (var (how, name, toast) in new[] { ("Take Picture", "cam.jpg", "added sucessfully"), ("Select Picture", "pic.jpg", "file added sucessfully") })
        {
            File.WriteAllBytes(Path.Combine(Sd, name), new byte[] { 1, 2, 3 });
            Answer(how, Path.Combine(Sd, name)); Click(b, "Add");
            Until(() => Names(b).Contains(name), name + " not listed");
            Assert.Contains(toast, Screen.Toasts);
            // The server holds the same three bytes that were written on the device.
            Assert.Equal(new byte[] { 1, 2, 3 }, g.Content(A, Drive(name).id));
            Assert.Equal(a.FolderId, Drive(name).parents.Single());
        }
        void Filter(string name, DateTime from)
        {
            Click(b, "Filter");
            Type(Named<Entry>(b, "searchEntry"), name);
            OnLoop(() => Named<DatePicker>(b, "dtFrom").Date = from);
            Click(b, "Search");
        }
        // CAM matches cam.jpg, so the name filter ignores case.
        Filter("CAM", new DateTime(2000, 1, 1));
        Assert.Equal(new[] { "cam.jpg" }, Names(b));
        // A start date three days ahead leaves no file in range.
        Filter("", DateTime.Today.AddDays(3));
        Assert.Empty(Names(b));
        Click(b, "Clear Filter");
        Assert.Equal(new[] { "Root", "Dst", "New", "cam.jpg", "pic.jpg" }.OrderBy(x => x), Names(b).OrderBy(x => x));
        // Render first, so the cells exist. Select All then puts every listed row, Root included,
        // in SelectedCloudFiles.
        Screen.Render(); Click(b, "Select All");
        Assert.Equal(Names(b).Length, Host.Run(() => App.ResourceVo.SelectedCloudFiles.Count));
        Click(b, "Clear Selection");
        Assert.False(Host.Run(() => b.FileOrFolders.Any(f => f.Selected)));
        Assert.Empty(Host.Run(() => App.ResourceVo.SelectedCloudFiles));
        // Google has dropped the account's sign-in: the photo whose upload failed stays, the failed folder creation hides its progress.
        g.Stop(); File.Delete(Path.Combine(g.DataDir, "tokens.json"));
        // Restarts on the same port and data directory, with the saved sign-in gone. The using
        // disposes the restarted server at the end of the test.
        using var signedOut = GoogleServer.Server.Start(new Uri(g.BaseUrl).Port, g.DataDir);
        File.WriteAllBytes(Path.Combine(Sd, "off.jpg"), new byte[] { 1 });
        Answer("Take Picture", Path.Combine(Sd, "off.jpg")); Click(b, "Add");
        Assert.True(File.Exists(Path.Combine(Sd, "off.jpg")));
        // The one matching toast is the earlier cam.jpg upload, so the failed upload added none.
        Assert.Single(Screen.Toasts, "added sucessfully");
        Answer("Create Folder"); Click(b, "Add");
        Type(Named<Entry>(b, "folderNameEntry"), "Off"); Click(b, "Create");
        Assert.Equal("Folder create failed.", msg.Text);
        Assert.Null(Screen.Progress);
    }

    [Fact]
    public void CloudEditsDeleteMoveCopyAndClearHistory()
    {
        var list = List();
        Add(list, "A", A);
        var a = Gal("A");
        // The Dst id is kept, to check the moved file's parent.
        var dst = Dir(a, "Dst", a.FolderId);
        foreach (var n in new[] { "x.jpg", "y.jpg", "h.jpg" }) Upload(a, n, a.FolderId);
        // The second upload of h.jpg, one day later, gives h.jpg two revisions.
        Upload(a, "h.jpg", a.FolderId, 10, 1);
        Assert.Equal(2, Drive("h.jpg").revisions.Count);
        var b = Browse(list);
        Select(b, "x.jpg");
        Answer("Delete the files"); Click(b, "Delete");
        Until(() => !Names(b).Contains("x.jpg"), "deleted file still listed");
        Assert.DoesNotContain(g.Files(A), f => f.name == "x.jpg");
        Select(b, "y.jpg");
        Click(b, "Cut");
        // The Cut label shows how many files are held for the paste.
        Assert.Equal("1", Named<Label>(b, "btnCut").Text);
        var d = Go(b, "Dst");
        // Pasting in Dst moves y.jpg there. The copy pasted later at Root leaves y.jpg in both
        // folders.
        Click(d, "Paste");
        Until(() => Names(d).Contains("y.jpg"), "moved file not listed");
        Assert.Equal(dst, Drive("y.jpg").parents.Single());
        Select(d, "y.jpg");
        Click(d, "Copy");
        Back();
        Click(b, "Paste");
        Until(() => Names(b).Contains("y.jpg"), "copied file not listed");
        Assert.Equal(new[] { a.FolderId, dst }.OrderBy(x => x), g.Files(A).Where(f => f.name == "y.jpg").Select(f => f.parents.Single()).OrderBy(x => x));
        Select(b, "h.jpg");
        // Clearing the history leaves one revision, empties the cloud selection and keeps h.jpg
        // listed.
        Answer("Clear history files"); Click(b, "More");
        Assert.Contains("done sucessfully", Screen.Toasts);
        Assert.Single(Drive("h.jpg").revisions);
        Assert.Empty(LocalService.GetResourceVo().SelectedCloudFiles);
        Assert.Contains("h.jpg", Names(b));
    }

    /// <summary>
    /// Overloads of the browser helpers for FileOrFolderSetting lists, which the device folder
    /// pages use.
    /// </summary>
    static string[] Names(Settings items) => Host.Run(() => items.Select(f => f.Name).ToArray());
    static FileOrFolderSetting Item(Settings items, string name) => Host.Run(() => items.First(f => f.Name == name));
    void Select(Settings items, string name) { Screen.Render(); OnLoop(() => Item(items, name).Selected = true); }
    /// <summary>
    /// Writes a 16×16 red PNG and sets its last write time in 2024. The month rows group files by
    /// this time.
    /// </summary>
    static void Image(string path, int month, int day)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var bmp = new SkiaSharp.SKBitmap(16, 16)) { bmp.Erase(SkiaSharp.SKColors.Red); File.WriteAllBytes(path, bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90).ToArray()); }
        File.SetLastWriteTime(path, new DateTime(2024, month, day));
    }
    // DCIM with pictures of two months and a subfolder; gallery A's root page of device folders, then DCIM's page.
    FolderSettingPage Device(out FolderSettingPageLevelMain main)
    {
        Add(List(), "A", "");
        // a and b are in March, c is in May, and s1 and s2 in Sub are in June. DCIM then shows
        // Sub, March and May.
        foreach (var (f, m, d) in new[] { ("a.png", 3, 10), ("b.png", 3, 12), ("c.png", 5, 1), ("Sub/s1.png", 6, 1), ("Sub/s2.png", 6, 2) }) Image(Path.Combine(Sd, "DCIM", f), m, d);
        var id = Gal("A").GalleryId;
        var fs = Open(() => new FolderSettingPage(id, "A"));
        Until(() => Names(fs.FileOrFolderSettings).Contains("DCIM"), "DCIM not listed");
        main = Opened<FolderSettingPageLevelMain>(() => Item(fs.FileOrFolderSettings, "DCIM").ShowFolderCommand.Execute(null));
        var items = main.FileOrFolderSettings;
        Until(() => Names(items).Length == 3, "DCIM not listed");
        return fs;
    }
    // Taps a name on the shown page, as the screen's "tap N" does.
    FolderSettingPageLevel Tap(string name)
    {
        // Renders the screen as text and takes the first line with the name that doesn't contain
        // row. The number before its first dot is tapped.
        var line = Screen.Render().Split('\n').First(l => l.Contains(name) && !l.Contains("row"));
        return Opened<FolderSettingPageLevel>(() => Screen.Do("tap " + line.Trim().Split('.')[0]));
    }
    /// <summary>
    /// March holds Sub, b.png and a.png, so the wait is for three rows.
    /// </summary>
    FolderSettingPageLevel March()
    {
        var page = Tap("March,2024");
        Until(() => Names(page.FileOrFolderSettings).Length == 3, "month not listed");
        return page;
    }

    [Fact]
    public void DeviceFilesChosenForGalleryStayChosen()
    {
        var fs = Device(out var main);
        var dcim = Path.Combine(Sd, "DCIM");
        // Sub comes first. The month rows are compared sorted, so their own order isn't checked.
        Assert.Equal(new[] { "Sub", "March,2024", "May,2024" }, Names(main.FileOrFolderSettings).Take(1).Concat(Names(main.FileOrFolderSettings).Skip(1).OrderBy(n => n)));
        // Month rows carry a thumbnail and an empty ImgUrl.
        Assert.True(Host.Run(() => main.FileOrFolderSettings.Skip(1).All(x => x.thumbnail != null && x.ImgUrl == "")));
        // Selecting a month saves one entry marked as a group.
        Select(main.FileOrFolderSettings, "May,2024");
        Assert.Contains(Gal("A").SelectedFiles, f => f.isGroup);
        var march = March();
        Assert.Equal(new[] { "Sub", "b.png", "a.png" }, Names(march.FileOrFolderSettings));
        Select(march.FileOrFolderSettings, "a.png");
        // A chosen file is saved under its full path, not as a folder, in both the database and
        // ResourceVo.
        Assert.Contains(Gal("A").SelectedFiles, f => f.Id == Path.Combine(dcim, "a.png") && !f.isFolder);
        Assert.Contains(Host.Run(() => App.ResourceVo.Galleries.Single().SelectedFiles), f => f.Name == "a.png");
        Back();
        // When March is opened again, a.png shows as chosen and b.png doesn't.
        var again = March().FileOrFolderSettings;
        Assert.True(Item(again, "a.png").Selected && !Item(again, "b.png").Selected);
        Back(); Back();
        Select(fs.FileOrFolderSettings, "DCIM");
        Assert.Contains(Gal("A").SelectedFiles, f => f.Id == dcim && f.isFolder);
        Back();
        var id = Gal("A").GalleryId;
        // A new page reads the chosen DCIM folder back from storage.
        var fs2 = Open(() => new FolderSettingPage(id, "A"));
        Until(() => Names(fs2.FileOrFolderSettings).Contains("DCIM"), "DCIM not listed again");
        Assert.True(Item(fs2.FileOrFolderSettings, "DCIM").Selected);
    }

    [Fact]
    public void DeviceFolderFiltersSelectsRenamesAndInforms()
    {
        Device(out _);
        var sub = Tap("Sub");
        var items = sub.FileOrFolderSettings;
        Until(() => Names(items).Length == 2, "Sub files not listed");
        // s2.png, dated June 2, is listed before s1.png, dated June 1.
        Assert.Equal(new[] { "s2.png", "s1.png" }, Names(items));
        Click(sub, "Filter");
        Type(Named<Entry>(sub, "searchEntry"), "s1"); Click(sub, "Search");
        Until(() => Names(items).SequenceEqual(new[] { "s1.png" }), "not filtered");
        Click(sub, "Clear Filter");
        Until(() => Names(items).Length == 2, "filter not cleared");
        Screen.Render(); Click(sub, "Select All");
        Assert.Equal(2, Gal("A").SelectedFiles.Count);
        Click(sub, "Clear Selection");
        Assert.Empty(Gal("A").SelectedFiles);
        Assert.False(Host.Run(() => items.Any(f => f.Selected)));
        Answer("Info"); Run(Item(items, "s1.png").OptionCommand);
        Assert.True(Named<FormsPopup.Popup>(sub, "popup3").IsVisible);
        Assert.Equal("s1.png", Named<Label>(sub, "info_Name").Text);
        Assert.Equal(new FileInfo(Path.Combine(Sd, "DCIM", "Sub", "s1.png")).Length + " bytes", Named<Label>(sub, "info_Size").Text);
        Answer("Rename"); Run(Item(items, "s1.png").OptionCommand);
        Assert.True(Named<FormsPopup.Popup>(sub, "popup2").IsVisible);
        // Renaming to the name of the other file is refused. The next rename to t.png moves the
        // file on disk.
        Type(Named<Entry>(sub, "folderNameEntry_"), "s2.png"); Click(sub, "Rename");
        Assert.Equal("Same file name.", Named<Label>(sub, "messageLabel_").Text);
        Type(Named<Entry>(sub, "folderNameEntry_"), "t.png"); Click(sub, "Rename");
        Assert.True(File.Exists(Path.Combine(Sd, "DCIM", "Sub", "t.png")) && !File.Exists(Path.Combine(Sd, "DCIM", "Sub", "s1.png")));
        Assert.Contains("t.png", Names(items));
    }

    [Fact]
    public void DeviceFolderFilteredAfterComingBackStillLoadsAllFiles()
    {
        Device(out _);
        // Sub then holds these files, s1, s2 and Deep. The counts 31 and 33 fit a FilesLoadSize of
        // 30: Deep and one load of 30 files at first, then all 33 entries.
        for (int i = 0; i < Resources.FilesLoadSize; i++) File.WriteAllText(Path.Combine(Sd, "DCIM", "Sub", "t" + i + ".txt"), "t");
        Image(Path.Combine(Sd, "DCIM", "Sub", "Deep", "d.png"), 6, 3);
        var sub = Tap("Sub");
        var items = sub.FileOrFolderSettings;
        Until(() => Names(items).Length == 31, "Sub not listed");
        // Opening Deep and coming back comes before the filter, which must still work on Sub's
        // list.
        Opened<FolderSettingPageLevel>(() => Item(items, "Deep").ShowFolderCommand.Execute(null));
        Back();
        Click(sub, "Filter");
        Type(Named<Entry>(sub, "searchEntry"), "s1"); Click(sub, "Search");
        // The filter keeps the folder Deep next to s1.png.
        Until(() => Names(items).SequenceEqual(new[] { "Deep", "s1.png" }), "not filtered after coming back");
        Click(sub, "Clear Filter");
        Until(() => Names(items).Length == 31, "filter not cleared");
        // Rendering shows the end row, which loads the rest after the filter is cleared.
        Screen.Render(); Idle();
        Until(() => Names(items).Length == 33, "no more files after the reload");
    }

    // The WebView account page as a browser drives it: the logout page loads, then the authorize URL (login_hint added,
    // fetched without following redirects) gives the redirect, which is handed back, edited by redirect if given.
    void SignInPage(Page page, string email, Func<string, string> redirect = null)
    {
        var wv = Host.Run(() => Views(page).OfType<WebView>().Single());
        string Src() => Host.Run(() => ((UrlWebViewSource)wv.Source).Url);
        // Raises Navigated on the WebView, as a browser would after loading url.
        void Loaded(string url) => OnLoop(() => wv.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, wv.Source, url, WebNavigationResult.Success)));
        // Loading the first page, the logout page, makes the view switch its source to the
        // authorize URL.
        Loaded(Src());
        var auth = Src();
        Assert.Contains("state=", auth);
        // Redirects are not followed, so the Location header holds the redirect with its code and
        // state.
        using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false });
        Loaded((redirect ?? (u => u))(http.GetAsync(auth + "&login_hint=" + Uri.EscapeDataString(email)).Result.Headers.Location.ToString()));
    }

    [Fact]
    public void AccountPageExchangesCodeAndLinksAccount()
    {
        g = Google(); Start();
        var got = new List<CloudAccountVo>();
        // Records every account that CloudService sends under UpdateAccount.
        MessagingCenter.Subscribe<CloudService, CloudAccountVo>(this, "UpdateAccount", (s, a) => got.Add(a));
        var bad = Open(() => new CloudSettingAccountPage("A", "A1"));
        // A changed code fails the exchange. The page closes with a failure toast and sends no
        // account.
        SignInPage(bad, A, u => u.Replace("code=", "code=0"));
        Assert.Empty(got);
        Assert.NotEqual(bad, Screen.CurrentPage);
        Assert.Equal("process failed, please try again.", Screen.Toasts.Last());
        var page = Open(() => new CloudSettingAccountPage("A", "A1"));
        SignInPage(page, A);
        MessagingCenter.Unsubscribe<CloudService, CloudAccountVo>(this, "UpdateAccount");
        Assert.Equal(A, got.Single().accountEmail);
        // The account that was sent can read the account info of A.
        Assert.Equal(A, OnLoop(() => new CloudService(got[0]).GetAccountInfo()).User.EmailAddress);
        Assert.NotEqual(page, Screen.CurrentPage);
    }

    [Fact]
    public void NewAccountPageLinksGalleryFolderAndOpensFolderSetting()
    {
        var list = List();
        Add(list, "A", "");
        var id = Gal("A").GalleryId;
        SignInPage(Open(() => new NewCloudSettingAccountPage("A", id)), A);
        Assert.Equal(Drive("A").id, Gal("A").FolderId);
        Assert.Equal(A, Gal("A").Cloud.accountEmail);
        Assert.Equal(Drive("A").id, Model(list, "A").FolderId);
        Assert.IsType<FolderSettingPage>(Screen.CurrentPage);
    }

    [Fact]
    public void AccountPagesLinkNothingOnWrongStateOrDenial()
    {
        Add(List(), "A", "");
        var id = Gal("A").GalleryId;
        // One sign-in with a forged state and one with an access_denied error. Neither may link an
        // account or make folder A.
        SignInPage(Open(() => new NewCloudSettingAccountPage("A", id)), A, u => System.Text.RegularExpressions.Regex.Replace(u, "state=[^&]*", "state=forged"));
        SignInPage(Open(() => new NewCloudSettingAccountPage("A", id)), A, u => u.Replace("?code=", "?error=access_denied&code="));
        Assert.Null(Gal("A").Cloud);
        Assert.Null(Res().Galleries.Single().Cloud);
        Assert.DoesNotContain(g.Files(A), f => f.name == "A");
    }

    // Pages left open would keep their message subscriptions into the next test's app: close them as a user would.
    public override void Dispose()
    {
        // Pops until only the first page is left. Errors are ignored, so base.Dispose still runs.
        try { while (Host.Run(() => App.NavPage.Navigation.NavigationStack.Count) > 1) Back(); } catch (Exception) { }
        base.Dispose();
        // Clears the quota set in GalleryListShowsQuotaOfTheAccount.
        Environment.SetEnvironmentVariable("XFORMS_GOOGLE_QUOTA", null);
    }
}

