/*
 * Tests app startup through the host. A first start is expected to create the two storage folders,
 * the database file and the SyncTask record, then render a home screen with storage usage, tiles
 * and a banner. A second start, after stopping the host, is expected to keep the stored task
 * status and the saved schedule job id.
 */
using System.IO;
using System.Linq;
using Android.Host;
using XForms.DAL;
using Xunit;

namespace XForms.Tests
{
    public class StartTests : AppTest
    {
        [Fact]
        public void FirstStartCreatesDatabaseFoldersAndShowsHome()
        {
            Start();
            Assert.True(Directory.Exists(Path.Combine(Sd, "Recycle Bin")));
            Assert.True(Directory.Exists(Path.Combine(Sd, "My Working Folder")));
            Assert.True(File.Exists(Path.Combine(AppData, "XForms.db3")));
            Assert.NotNull(OnLoop(() => new DataService().GetTask("SyncTask")));
            var home = Screen.Render();
            var st = new Android.OS.StatFs(Sd);
            // Integer division by 1073741824 truncates to whole gigabytes before the double
            // conversion, so 60.7 GB of bytes becomes 60.
            double total = st.TotalBytes / 1073741824L;
            // Used space is also truncated to whole gigabytes, then scaled to a percent, and
            // "##.##" drops trailing zeros, so 15 of 60 renders as "25".
            Assert.Contains("device storage(sd) " + ((st.TotalBytes - st.AvailableBytes) / 1073741824L / total * 100).ToString("##.##") + "% used of " + total + " GB", home);
            Assert.Contains("+0", home);
            foreach (var tile in new[] { "File Manager", "Gallery", "Pictures", "Download", "My Working Folder", "Recycle Bin", "Search", "Cloud Gallery", "USB Flash Drive" })
                Assert.Contains("[" + tile + "]", home);
            Assert.Contains("<AdBanner>", home);
        }

        [Fact]
        public void SecondStartReusesDatabaseAndSavedProperties()
        {
            Start();
            OnLoop(() => new DataService().SetTaskStatus("SyncTask", TaskRunStatus.Error));
            // The Schedule click happens before the host stops, so ScheduleJobId of [0] must be
            // read back after the restart.
            Click(App.mainpage.settingPage, "Schedule");
            Host.Stop();
            Start();
            Assert.Equal(TaskRunStatus.Error, OnLoop(() => new DataService().GetTask("SyncTask").TaskStatus));
            Assert.Equal(new[] { 0 }, App.ResourceVo.ScheduleJobId);
        }
    }
}
