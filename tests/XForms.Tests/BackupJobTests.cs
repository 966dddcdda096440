// Background backup: scheduled jobs sync the started galleries' selections to the Google replacement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Android.Host;
using Xamarin.Forms;
using XForms.DAL;
using Xunit;

namespace XForms.Tests
{
    /// <summary>
    /// Each test instance shares one Google replacement, one app start and one gallery list page.
    /// Only the first Setup call creates them, so later calls add galleries to the same running
    /// app.
    /// </summary>
    public class BackupJobTests : AppTest
    {
        /// <summary>
        /// The account the galleries sign in as; Drive lists this account's files.
        /// </summary>
        const string Mail = "a@b.c";
        GoogleServer.Server g;
        GalleryListPage list;

        /// <summary>
        /// Counts host log lines that start with the given text, such as "Job finished".
        /// </summary>
        static int Count(string what) => Screen.Log.ToArray().Count(l => l.StartsWith(what));
        /// <summary>
        /// Polls for up to 20 seconds by the tick counter, waiting up to 50 ms for idle and
        /// sleeping 20 ms per round. It then checks ok once more, so a success that lands at the
        /// deadline still passes.
        /// </summary>
        static void Until(Func<bool> ok, string what) { for (long end = Environment.TickCount64 + 20000; !ok() && Environment.TickCount64 < end; System.Threading.Thread.Sleep(20)) Host.WaitIdle(50); Check(ok(), what); }
        /// <summary>
        /// Waits for n more finished runs than have been logged so far. For example, with 3 already
        /// logged and n = 2, it waits until 5.
        /// </summary>
        static void Runs(int n = 1) { int want = Count("Job finished") + n; Until(() => Count("Job finished") >= want, "no job run"); }
        /// <summary>
        /// Reads the SelectedFile rows straight from the app database on a fresh connection, which
        /// is closed afterwards.
        /// </summary>
        List<SelectedFile> Rows() { using (var c = DependencyService.Get<IDatabaseConnection>().DbConnection()) return c.Table<SelectedFile>().ToList(); }
        /// <summary>
        /// The sync task's record is read anew on each call, so its status and run time reflect the
        /// latest run.
        /// </summary>
        static TaskProcess Task_() => new DataService().GetTask("SyncTask");
        GalleryVo Gal(string name) => new DataService().ListAllGallery().Single(x => x.Name == name);

        // The app with a gallery signed in as Mail through the new-gallery page, period short.
        void Setup(string name = "Trips", string email = Mail)
        {
            // The 300 ms job period is set before the first Start, so scheduled jobs repeat
            // quickly enough to be awaited.
            Environment.SetEnvironmentVariable("XFORMS_JOB_PERIOD_MS", "300");
            if (g == null) { g = Google(); Start(); list = Open(() => new GalleryListPage()); }
            Click(list, "New Gallery");
            var page = (NewGalleryName)Screen.CurrentPage;
            Type(Named<Entry>(page, "gName"), name);
            // The email is queued before Next because the prompt that Next opens takes the next
            // queued answer.
            Answer(email);
            Click(page, "Next");
            while (Screen.CurrentPage != list) OnLoop(() => App.NavPage.PopAsync(false));
        }

        // Selects a device folder or file (path under the storage root) as the selection pages do.
        void Select(string gallery, string rel, bool folder, string text = null)
        {
            var full = Path.Combine(Sd, rel);
            // The file's content is its own relative path unless text is given. For example,
            // "Photos/a.jpg" holds "Photos/a.jpg", which the upload test compares against Drive.
            if (folder) Directory.CreateDirectory(full); else { Directory.CreateDirectory(Path.GetDirectoryName(full)); File.WriteAllText(full, text ?? rel); }
            var parts = rel.Split('/');
            var gv = App.ResourceVo.Galleries.Single(x => x.Name == gallery);
            // For "Photos/Trip", parts gives Index 2, Name "Trip", Path "Photos" and Id Sd +
            // "/Photos/Trip".
            OnLoop(() => new DataService().AddSelectedFile_Gallery(gv, new FileVo { Index = parts.Length, Id = Sd + "/" + rel, isFolder = folder, Name = parts.Last(), Path = string.Join("/", parts.SkipLast(1)) }));
        }

        // The account's Drive as paths under the root, each with its metadata.
        Dictionary<string, GoogleServer.Meta> Drive()
        {
            // Keyed by id so that parent links can be followed.
            var all = g.Files(Mail).ToDictionary(m => m.id);
            // P follows the first parent upward. A parent missing from the listing gives "", and
            // an empty parent path yields just the name, so a top folder Trips gives "Trips" and
            // a.jpg inside Trips/Photos gives "Trips/Photos/a.jpg".
            string P(GoogleServer.Meta m) => m.parents.Count == 0 || !all.TryGetValue(m.parents[0], out var p) ? "" : P(p) is var s && s != "" ? s + "/" + m.name : m.name;
            // Entries without parents are left out. ToDictionary throws on a repeated path, so a
            // duplicate upload under the same name fails the test.
            return all.Values.Where(m => m.parents.Count > 0).ToDictionary(m => P(m));
        }

        void SelectTrips()
        {
            Select("Trips", "Photos", true);
            Select("Trips", "Photos/Trip", true);
            Select("Trips", "Photos/a.jpg", false);
            // Docs itself is never selected, yet the upload test expects a Trips/Docs folder to be
            // created as the parent of b.txt.
            Select("Trips", "Docs/b.txt", false);
        }

        [Fact]
        public void BackupSwitchRunsJobThatUploadsSelection()
        {
            Setup();
            SelectTrips();
            var before = DateTime.Now;
            // The gallery's BackupCommand starts the job from the list page without visiting
            // settings.
            OnLoop(() => list.GalleryModels.Single().BackupCommand.Execute(null));
            Runs();
            var drive = Drive();
            // Ordinal ordering keeps the expected list stable. Six entries include the gallery
            // folder and the unselected Docs folder.
            Assert.Equal(new[] { "Trips", "Trips/Docs", "Trips/Docs/b.txt", "Trips/Photos", "Trips/Photos/Trip", "Trips/Photos/a.jpg" }, drive.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("Photos/a.jpg", System.Text.Encoding.UTF8.GetString(g.Content(Mail, drive["Trips/Photos/a.jpg"].id)));
            // Rows are keyed by path relative to the storage root, dropping Sd and the following
            // "/".
            var rows = Rows().ToDictionary(r => r.Id.Substring(Sd.Length + 1));
            foreach (var rel in new[] { "Photos", "Photos/Trip", "Photos/a.jpg", "Docs/b.txt" })
            {
                // Each row's cId must hold the Drive id of its uploaded copy, and its upload time
                // must be no earlier than the start of the test.
                Assert.Equal(drive["Trips/" + rel].id, rows[rel].cId);
                Assert.True(rows[rel].LastUploaded >= before, rel + " has no upload time");
            }
        }

        [Fact]
        public void SecondRunUploadsOnlyWhatChangedOnTheDevice()
        {
            Setup();
            SelectTrips();
            // The gallery is marked started so that the scheduled job syncs it.
            OnLoop(() => new DataService().UpdateGalleryStatus(Gal("Trips"), true));
            var settings = Open(() => new SettingPage());
            Click(settings, "Schedule");
            Assert.Equal("Started", Named<Label>(settings, "Status").Text);
            Runs();
            var drive = Drive();
            var uploaded = Rows().ToDictionary(r => r.Id, r => r.LastUploaded);
            Runs(2);
            Assert.Equal(drive.Keys.OrderBy(k => k), Drive().Keys.OrderBy(k => k));
            // Two more runs with nothing changed must add no Drive entries and leave every upload
            // time as it was.
            Assert.Equal(uploaded, Rows().ToDictionary(r => r.Id, r => r.LastUploaded));
            var a = Path.Combine(Sd, "Photos/a.jpg");
            File.WriteAllText(a, "changed");
            // After a.jpg is rewritten, only its upload time must advance. Its Drive entry keeps
            // the same id with new content, and b.txt's time stays unchanged.
            Until(() => Rows().Single(r => r.Name == "a.jpg").LastUploaded > uploaded[Sd + "/Photos/a.jpg"], "the changed file was not uploaded again");
            Assert.Equal("changed", System.Text.Encoding.UTF8.GetString(g.Content(Mail, drive["Trips/Photos/a.jpg"].id)));
            Assert.Equal(drive.Keys.OrderBy(k => k), Drive().Keys.OrderBy(k => k));
            Assert.Equal(uploaded[Sd + "/Docs/b.txt"], Rows().Single(r => r.Name == "b.txt").LastUploaded);
            var cloud = new Classes.CloudService(Gal("Trips").Cloud);
            var gone = drive["Trips/Docs/b.txt"].id;
            Assert.True(cloud.DeleteFile(gone));
            // After b.txt's Drive file is deleted, updating that id is expected to return an empty
            // string.
            Assert.Equal("", cloud.UpdateFile("b.txt", "b.txt", gone, drive["Trips/Docs"].id, new byte[1]));
        }

        [Fact]
        public void StopJobAndCancelAllEndRunsAndStoppedGalleryIsNotSynced()
        {
            Setup();
            // A second gallery in the same app that is never started, so no "Home/" entry may
            // reach Drive.
            Setup("Home");
            Select("Trips", "Photos/a.jpg", false);
            Select("Home", "Docs/b.txt", false);
            OnLoop(() => new DataService().UpdateGalleryStatus(Gal("Trips"), true));
            var settings = Open(() => new SettingPage());
            var status = Named<Label>(settings, "Status");
            Assert.Equal("Stopped", status.Text);
            Click(settings, "Schedule");
            Runs();
            var drive = Drive();
            Assert.Contains("Trips/Photos/a.jpg", drive.Keys);
            Assert.DoesNotContain(drive.Keys, k => k.StartsWith("Home/"));
            Click(settings, "Stop Job");
            Assert.Equal("Stopped", status.Text);
            // Scheduling after Stop Job must still produce a run before Cancel All stops it again.
            Click(settings, "Schedule");
            Runs();
            Click(settings, "Cancel All Schedule");
            Assert.Equal("Stopped", status.Text);
        }

        [Fact]
        public void SyncTaskShowsLastRunStatusAndTime()
        {
            Setup();
            Select("Trips", "Photos/a.jpg", false);
            // A second gallery signed in with an empty answer is started alongside Trips.
            Setup("Solo", "");
            OnLoop(() => new DataService().UpdateGalleryStatus(Gal("Solo"), true));
            var account = Gal("Trips").Cloud;
            // Trips gets tokens the replacement is expected to reject, so its run should end in
            // Error.
            OnLoop(() => new DataService().UpdateGalleryCloudAccount(Gal("Trips"), new CloudAccountVo { accountType = account.accountType, accountName = Mail, accountEmail = Mail, a_token = "ya29.revoked", r_token = "1revoked" }));
            Assert.Equal(TaskRunStatus.None, Task_().TaskStatus);
            var before = DateTime.Now;
            OnLoop(() => list.GalleryModels.First(m => m.Name == "Trips").BackupCommand.Execute(null));
            Runs();
            // Runs only waits for the finish line, and the task status may still read Running for
            // a moment, so the test waits for it to change.
            Until(() => Task_().TaskStatus != TaskRunStatus.Running, "the run did not end");
            Assert.Equal(TaskRunStatus.Error, Task_().TaskStatus);
            Assert.InRange(Task_().LastRunTime, before, DateTime.Now);
            // With the real account restored, a later periodic run must reach Complete, have a
            // later run time than the failed one, and upload a.jpg.
            Host.Run(() => new DataService().UpdateGalleryCloudAccount(Gal("Trips"), account));
            var error = Task_().LastRunTime;
            Until(() => Task_().TaskStatus == TaskRunStatus.Complete, "no complete run");
            Assert.True(Task_().LastRunTime > error);
            Assert.Contains("Trips/Photos/a.jpg", Drive().Keys);
        }

        [Fact]
        public void FinishJobFromGalleryListFinishesTheRunningJob()
        {
            // A Google host that holds every request until released, then answers 404.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system choose a free port, which is read back when the app is
            // pointed at this host.
            listener.Start();
            // One completion frees every held connection at once.
            var release = new TaskCompletionSource();
            // Counts connections accepted and not yet closed. It is updated with Interlocked
            // because handlers run on pool threads while Until reads it.
            int open = 0;
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c;
                    // Accepting fails once the listener is stopped, which ends this loop.
                    try { c = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                    System.Threading.Interlocked.Increment(ref open);
                    _ = Task.Run(async () =>
                    {
                        using (c)
                        {
                            var s = c.GetStream();
                            // Each request is left unanswered here until release completes.
                            await release.Task;
                            await s.WriteAsync(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                            c.Client.Shutdown(SocketShutdown.Send);
                            // After the 404 with an empty body, the send side is closed and input
                            // is drained until the client closes.
                            try { while (await s.ReadAsync(new byte[4096]) > 0) { } } catch (Exception) { }
                        }
                        System.Threading.Interlocked.Decrement(ref open);
                    });
                }
            });
            Environment.SetEnvironmentVariable("XFORMS_JOB_PERIOD_MS", "300");
            Start();
            list = Open(() => new GalleryListPage());
            Environment.SetEnvironmentVariable("XFORMS_GOOGLE", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Click(list, "New Gallery");
            var page = (NewGalleryName)Screen.CurrentPage;
            Type(Named<Entry>(page, "gName"), "Trips");
            // An empty answer to the sign-in prompt; the account and its tokens are set directly
            // afterwards.
            Answer("");
            Click(page, "Next");
            OnLoop(() => new DataService().UpdateGalleryCloudAccount(Gal("Trips"), new CloudAccountVo { accountName = Mail, accountEmail = Mail, a_token = "ya29.x", r_token = "1x" }));
            Select("Trips", "Photos/a.jpg", false);
            OnLoop(() => new DataService().UpdateGalleryStatus(Gal("Trips"), true));
            while (Screen.CurrentPage != list) OnLoop(() => App.NavPage.PopAsync(false));
            Click(list, "Schedule");
            // The wait covers both a started job and at least one request held at the server, so
            // the run is known to be stuck mid-request.
            Until(() => Count("Job started") > 0 && open > 0, "no job held");
            Assert.Equal(TaskRunStatus.Running, Task_().TaskStatus);
            Click(list, "Finish Job");
            // Finish Job must log exactly one finish while the request is still held.
            Assert.Equal(1, Count("Job finished"));
            Click(list, "Cancel All Schedule");
            release.SetResult();
            // After release, the held request gets its 404. The test waits until every connection
            // has closed and the task has left Running.
            Until(() => open == 0 && Task_().TaskStatus != TaskRunStatus.Running, "the held run did not end");
            listener.Stop();
            // The released run must not log a second finish.
            Assert.Equal(1, Count("Job finished"));
        }
    }
}
