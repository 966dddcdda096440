/*
 * Lets the user name a new gallery, then ties that gallery to a Drive folder. Next validates the
 * name against App.ResourceVo and creates the gallery record in memory, in the data service and in
 * local storage. It then adds the gallery to the list page, starts platform account selection and
 * shows a progress dialog. The UpdateAccount message from CloudService finishes the job: it stores
 * the account, creates the folder, saves the folder id and swaps this page for the cloud settings
 * page. The subscription lasts until the page disappears.
 */
using System.Linq;
using Google.Apis.Drive.v3.Data;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using XForms.Classes;
using XForms.DAL;

namespace XForms
{
    public partial class NewGalleryName : ContentPage
    {
        private IFileInterface FI = DependencyService.Get<IFileInterface>();
        private CloudService cloudService;
        private DataService dataService;
        /// <summary>
        /// Holds the gallery created by the latest Next tap; the UpdateAccount handler finds its
        /// stored copy by name.
        /// </summary>
        private GalleryVo g;
        private GalleryListPage galleryListPage;
        private IProgressInterface PG = DependencyService.Get<IProgressInterface>();

        public NewGalleryName(GalleryListPage gl)
        {
            InitializeComponent();
            galleryListPage = gl;
            dataService = new DataService();
            MessagingCenter.Subscribe<CloudService, CloudAccountVo>(this, "UpdateAccount", async (sender, arg) =>
            {
                var rVo = App.ResourceVo;
                LocalService.GetResourceVo();
                var gaList = rVo.Galleries;
                // Names are unique among galleries because ValidateGalleryName rejects duplicates.
                var Gallery = gaList.FirstOrDefault(x => x.Name == g.Name);
                if (Gallery != null)
                {
                    Gallery.Cloud = arg;
                    CloudService cs = new CloudService(arg);
                    File gf = cs.CreateGallery(Gallery.Name, Gallery.Name);
                    // If no folder is created, the account is still saved locally below but the
                    // page stays open; the dialog is hidden in both cases.
                    if (gf != null)
                    {
                        Gallery.FolderId = gf.Id;
                        dataService.UpdateGalleryInfo(Gallery, true);
                        dataService.UpdateGalleryCloudAccount(Gallery, arg);
                        LocalService.SetResourceVo(rVo);
                        await App.NavPage.PopAsync();
                        CloudSettingPage cSP = new CloudSettingPage(Gallery.Name, Gallery.GalleryId, true);
                        await App.NavPage.PushAsync(cSP);
                    }

                    LocalService.SetResourceVo(rVo);
                }

                PG.hideDialog();
            }, null);
        }

        bool ValidateGalleryName()
        {
            var rVo = App.ResourceVo;
            var gaList = rVo.Galleries;
            // Three or more existing galleries block a new name.
            if (gaList.Count >= 3)
            {
                Msg.Text = "Maximum 3 Galleries are allowed.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(this.gName.Text))
            {
                Msg.Text = "Gallery name can't be Empty.";
                return false;
            }
            bool result = true;
            string GalleryName = this.gName.Text.Trim();
            // The trimmed name is compared exactly, so "Trips" and "trips" count as different
            // names.
            var Gallery = gaList.FirstOrDefault(x => x.Name == GalleryName);
            if (Gallery != null)
            {
                Msg.Text = "Gallery name already Exists.";
                result = false;
            }
            else
            {
                Msg.Text = "";
            }

            return result;
        }

        private async void OnNextClicked(object sender, EventArgs e)
        {
            if (ValidateGalleryName())
            {
                ResourceVo resVo = App.ResourceVo;
                var gaList = resVo.Galleries;
                // GalleryId appends a random non-negative int to the trimmed name, so "Trips" with
                // 12345 gives "Trips12345".
                g = new GalleryVo
                {
                    GalleryId = gName.Text.Trim() + new Random().Next(),
                    Name = gName.Text.Trim(),
                    SelectedFiles = new List<FileVo>(),
                    LocalFiles = new List<FileVo>(),
                    CloudSynSchedule = TimeSpan.Zero
                };
                resVo.Galleries.Add(g);
                var G = dataService.AddGallery(g);
                LocalService.SetResourceVo(resVo);
                // The schedule is keyed by the id that AddGallery returns and starts at today's
                // date.
                dataService.SetGallerySchedule(G.GalleryId, DateTime.Today);
                galleryListPage.AddGalleryList(g);

                FI.GoogleAccountSelection(g.Name);
                PG.showDialog("Test", "Please wait...Preparing Cloud folder...");
            }
        }

        private void OnCancelClicked(object sender, EventArgs e)
        {
            App.NavPage.PopAsync();
        }

        protected override void OnDisappearing()
        {
            // Unsubscribing here stops the handler once the page leaves view, including when the
            // handler pops this page itself.
            MessagingCenter.Unsubscribe<CloudService, CloudAccountVo>(this, "UpdateAccount");
            base.OnDisappearing();
            GC.Collect();
        }
    }
}
