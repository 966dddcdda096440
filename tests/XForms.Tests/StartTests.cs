using System.IO;
using System.Linq;
using Android.Host;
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
            var home = Screen.Render();
            Assert.Contains("device storage(sd)", home);
            Assert.Contains("+0", home);
        }
    }
}
