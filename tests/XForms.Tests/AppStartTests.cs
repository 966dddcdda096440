/*
 * Starts the app through the test base and drives the real pages the way a user would, by running
 * screen commands or clicking buttons on the host's main loop. Each test then checks rendered
 * text, the current page, launched intents, toasts, the stored resource state or the pending
 * Android jobs. Do finds a numbered line of the rendered screen by its exact text and runs a verb
 * on that line's number, and Menu opens the side menu before tapping an item. Every helper waits
 * for the loop to go idle after acting, so the assertions that follow see settled state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App.Job;
using Android.Content;
using Android.Host;
using Xamarin.Forms;
using XForms.Classes;
using Xunit;
using static XForms.Classes.Resources;

namespace XForms.Tests
{
    public class AppStartTests : AppTest
    {
        /// <summary>
        /// Labels of the home tiles, clicked one by one in the no-credit test.
        /// </summary>
        static readonly string[] Tiles = { "File Manager", "Gallery", "Pictures", "Download", "My Working Folder", "Recycle Bin", "Search", "Cloud Gallery", "USB Flash Drive" };

        /// <summary>Runs a screen command (tap/toggle) on the numbered line showing exactly this text, as a user does.</summary>
        void Do(string verb, string text)
        {
            // A line counts only if it starts with a digit, contains ". ", and its text after the
            // first ". " equals the wanted text exactly. For example, "3. [Exit]" matches
            // "[Exit]", and the command below becomes "tap 3", taken from the part before the
            // first dot.
            var line = Screen.Render().Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Contains(". ") && char.IsDigit(l[0]) && l.Substring(l.IndexOf(". ") + 2) == text);
            Check(line != null, "no " + text + " on the screen");
            // Screen.Do returns null on success, otherwise an error message that becomes the
            // failure text.
            var err = Screen.Do(verb + " " + line.Substring(0, line.IndexOf('.')));
            Check(err == null, err);
            Idle();
        }

        /// <summary>
        /// "menu" must succeed before the item can be tapped by its text.
        /// </summary>
        void Menu(string item) { Check(Screen.Do("menu") == null, "no menu"); Idle(); Do("tap", item); }

        /// <summary>
        /// The pending jobs are read from the JobScheduler system service of the current activity,
        /// on the main loop.
        /// </summary>
        static IList<JobInfo> Pending() => Host.Run(() => ((JobScheduler)Host.CurrentActivity.GetSystemService(Context.JobSchedulerService)).AllPendingJobs);

        [Fact]
        public void SideMenuShowsPagesOpensStoreAndExits()
        {
            Start();
            Menu("Admin");
            Assert.IsType<SettingPage>(Screen.CurrentPage);
            Menu("Main");
            Assert.IsType<DefaultPage>(Screen.CurrentPage);
            Menu("Purchase standard version");
            // The purchase item is expected to launch a market intent, and the credit below must
            // stay 0, so the purchase grants nothing by itself.
            Assert.Contains(Screen.Intents, i => i.Contains("market://details?id="));
            Assert.Equal(0, OnLoop(() => LocalService.GetResourceVo().Credit));
            Do("tap", "[Exit]");
            // [Exit] must end the host without recording a crash.
            Assert.True(Host.Exited);
            Assert.Null(Host.Crash);
        }

        [Fact]
        public void EveryTileWithoutCreditShowsPopupThatOkCloses()
        {
            Start();
            var home = (DefaultPage)Screen.CurrentPage;
            foreach (var tile in Tiles)
            {
                Click(home, tile);
                // With 0 credit, every tile shows the popup and stays on the same home page
                // instead of navigating.
                Assert.Contains("No credit left.", Screen.Render());
                Assert.Same(home, Screen.CurrentPage);
                // Click also searches popups, so the popup's OK button is found from the home
                // page.
                Click(home, "OK");
                Assert.DoesNotContain("No credit left.", Screen.Render());
            }
            Assert.Equal(0, OnLoop(() => LocalService.GetResourceVo().Credit));
            // The label shows the credit with a sign, so zero credit reads "+0".
            Assert.Equal("+0", Named<Label>(home, "Credit").Text);
        }

        [Fact]
        public void SettingsPageSchedulesStopsAndCancelsJobs()
        {
            Start();
            Menu("Admin");
            var page = (SettingPage)Screen.CurrentPage;
            string Status() => Named<Label>(page, "Status").Text;
            Assert.Equal("Stopped", Status());
            Click(page, "Schedule");
            Assert.Equal("Started", Status());
            // With no switch on, scheduling leaves exactly one pending job that accepts any
            // network.
            Assert.Equal(NetworkType.Any, Assert.Single(Pending()).NetworkType);
            // The switch is set directly on the loop rather than through a screen command. After
            // each toggle exactly one job must remain, now carrying the new requirement.
            void Toggle(string name) => OnLoop(() => Named<Switch>(page, name).IsToggled = true);
            Toggle("requiresWIFI");
            var job = Assert.Single(Pending());
            // The WIFI switch maps to an unmetered network while idle and charging stay off.
            Assert.Equal((NetworkType.Unmetered, false, false), (job.NetworkType, job.IsRequireDeviceIdle, job.IsRequireCharging));
            Toggle("requiresIdle");
            Toggle("requiresCharging");
            job = Assert.Single(Pending());
            Assert.Equal((NetworkType.Unmetered, true, true), (job.NetworkType, job.IsRequireDeviceIdle, job.IsRequireCharging));
            Assert.Equal("Started", Status());
            Click(page, "Stop Job");
            Assert.Equal("Stopped", Status());
            // Stop Job must remove the pending job as well as change the status.
            Assert.Empty(Pending());
            Click(page, "Restart Job");
            Assert.Equal("Started", Status());
            Click(page, "Cancel All Schedule");
            Assert.Equal("Stopped", Status());
            Assert.Empty(Pending());
        }

        [Fact]
        public void ProgressDialogsShowAndPageManagerOpensFileManager()
        {
            Start();
            var pg = DependencyService.Get<IProgressInterface>();
            // showDialog with 0 and 4 renders as "Copying 0/4". After setDialogMessage and
            // setProgress(3) below, it renders as "Moving 3/4".
            OnLoop(() => pg.showDialog("Test", "Copying", 0, 4));
            Assert.Contains("Progress: Copying 0/4", Screen.Render());
            OnLoop(() => { pg.setDialogMessage("Moving"); pg.setProgress(3); });
            Assert.Contains("Progress: Moving 3/4", Screen.Render());
            OnLoop(() => pg.hideDialog());
            Assert.Null(Screen.Progress);
            OnLoop(() => pg.showDialogandPage("Test", "Loading....", "PageManager"));
            Assert.IsType<FolderSettingPageManager>(Screen.CurrentPage);
            // showDialogandPage pushes the manager page on top of home, so the stack holds two
            // pages.
            Assert.Equal(2, App.NavPage.Navigation.NavigationStack.Count);
        }

        [Fact]
        public void ExceptionInHandlerShowsMessageInsteadOfDying()
        {
            Start();
            // The exception is thrown inside a callback queued on the main thread. The app must
            // catch it and show a toast, keeping the host alive and the page in place.
            OnLoop(() => Device.BeginInvokeOnMainThread(() => throw new InvalidOperationException("boom")));
            Assert.Contains("Ooops.. please restart the page.", Screen.Toasts);
            Assert.False(Host.Exited);
            Assert.Null(Host.Crash);
            Assert.IsType<DefaultPage>(Screen.CurrentPage);
        }

        [Fact]
        public void SelectingManagerItemKeepsSelectedFilesInStep()
        {
            Directory.CreateDirectory(Path.Combine(Sd, "My Working Folder"));
            // The file is written before Start so that the manager page lists it.
            File.WriteAllText(Path.Combine(Sd, "My Working Folder", "a.txt"), "a");
            Start();
            Open(() => new FolderSettingPageLevelManager(new List<string> { "My Working Folder" }, 2, DeviceStorageType.SD, "", true));
            // "[ ]" is the toggle text of the single unchecked row, and toggling it selects a.txt;
            // "[x]" below is the same row once checked.
            Do("toggle", "[ ]");
            var selected = Assert.Single(App.ResourceVo.SelectedFiles);
            Assert.EndsWith("My Working Folder/a.txt", selected.Id);
            // The selection in memory (App.ResourceVo) and the stored copy must hold the same file
            // id.
            Assert.Equal(selected.Id, Assert.Single(OnLoop(() => LocalService.GetResourceVo().SelectedFiles)).Id);
            Do("toggle", "[x]");
            Assert.Empty(App.ResourceVo.SelectedFiles);
            Assert.Empty(OnLoop(() => LocalService.GetResourceVo().SelectedFiles));
        }

        [Fact]
        public void SavedStateKeepsFilesWithThumbnailsAndUnwrittenResourceFileReadsAsNone()
        {
            Start();
            OnLoop(() => { var vo = LocalService.GetResourceVo(); vo.SelectedFiles.Add(new FileVo { Id = "a.jpg", thumbnail = new byte[] { 1, 2 } }); LocalService.SetResourceVo(vo); });
            // A saved selected file must come back with its thumbnail bytes unchanged.
            Assert.Equal(new byte[] { 1, 2 }, Assert.Single(OnLoop(() => LocalService.GetResourceVo().SelectedFiles)).thumbnail);
            // Result blocks on the read; the test expects null because the resource file it reads
            // was never written, while the state above was still kept.
            Assert.Null(LocalService.Read().Result);
        }
    }
}
