// Cloud galleries on the Google replacement: gallery list, new gallery, options, backup, cloud settings,
// device file choice, cloud browser and edits, and the WebView account pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Host;
using Xamarin.Forms;
using XForms.Classes;
using XForms.DAL;
using Xunit;

namespace XForms.Tests
{
    public class CloudGalleryTests : AppTest
    {
        GoogleServer.Server g;

        GalleryListPage List() { g = Google(); Start(); return Open(() => new GalleryListPage()); }
        List<GalleryVo> Db() => OnLoop(() => new DataService().ListAllGallery());
        ResourceVo Res() => OnLoop(() => LocalService.GetResourceVo());

        // A gallery made through the new-gallery page and signed in as email.
        GalleryListPage NewGallery(string name, string email)
        {
            var list = List();
            Click(list, "New Gallery");
            var page = (NewGalleryName)Screen.CurrentPage;
            Type(Named<Entry>(page, "gName"), name);
            Answer(email);
            Click(page, "Next");
            return list;
        }

        [Fact]
        public void NewGalleryCreatesDriveFolderAndOpensCloudSettings()
        {
            var list = NewGallery("Trips", "a@b.c");
            var folder = g.Files("a@b.c").Single(f => f.name == "Trips");
            var db = Db().Single();
            Assert.Equal(folder.id, db.FolderId);
            Assert.Equal("a@b.c", db.Cloud.accountEmail);
            Assert.Equal(folder.id, Res().Galleries.Single().FolderId);
            Assert.Contains(list.GalleryModels, m => m.Name == "Trips");
            Assert.IsType<CloudSettingPage>(Screen.CurrentPage);
            Assert.Null(Screen.Progress);
        }
    }
}
