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
        private GalleryVo newGallery;
        private GalleryListPage galleryListPage;
        private IProgressInterface PG = DependencyService.Get<IProgressInterface>();

        public NewGalleryName(GalleryListPage listPage)
        {
            InitializeComponent();
            galleryListPage = listPage;
            dataService = new DataService();
            MessagingCenter.Subscribe<CloudService, CloudAccountVo>(this, "UpdateAccount", async (sender, arg) =>
            {
                var resourceVo = App.ResourceVo;
                LocalService.GetResourceVo();
                var galleries = resourceVo.Galleries;
                // Names are unique among galleries because ValidateGalleryName rejects duplicates.
                var gallery = galleries.FirstOrDefault(x => x.Name == newGallery.Name);
                if (gallery != null)
                {
                    gallery.Cloud = arg;
                    File folder = new CloudService(arg).CreateGallery(gallery.Name, gallery.Name);
                    // If no folder is created, the account is still saved locally below but the
                    // page stays open; the dialog is hidden in both cases.
                    if (folder != null)
                    {
                        gallery.FolderId = folder.Id;
                        dataService.UpdateGalleryInfo(gallery, true);
                        dataService.UpdateGalleryCloudAccount(gallery, arg);
                        LocalService.SetResourceVo(resourceVo);
                        await App.NavPage.PopAsync();
                        await App.NavPage.PushAsync(new CloudSettingPage(gallery.Name, gallery.GalleryId, true));
                    }

                    LocalService.SetResourceVo(resourceVo);
                }

                PG.hideDialog();
            }, null);
        }

        bool ValidateGalleryName()
        {
            var resourceVo = App.ResourceVo;
            var galleries = resourceVo.Galleries;
            // Three or more existing galleries block a new name.
            if (galleries.Count >= 3)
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
            string galleryName = this.gName.Text.Trim();
            // The trimmed name is compared exactly, so "Trips" and "trips" count as different
            // names.
            var gallery = galleries.FirstOrDefault(x => x.Name == galleryName);
            if (gallery != null)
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
                ResourceVo resourceVo = App.ResourceVo;
                var galleries = resourceVo.Galleries;
                // GalleryId appends a random non-negative int to the trimmed name, so "Trips" with
                // 12345 gives "Trips12345".
                newGallery = new GalleryVo
                {
                    GalleryId = gName.Text.Trim() + new Random().Next(),
                    Name = gName.Text.Trim(),
                    SelectedFiles = new List<FileVo>(),
                    LocalFiles = new List<FileVo>(),
                    CloudSynSchedule = TimeSpan.Zero
                };
                resourceVo.Galleries.Add(newGallery);
                var addedGallery = dataService.AddGallery(newGallery);
                LocalService.SetResourceVo(resourceVo);
                // The schedule is keyed by the id that AddGallery returns and starts at today's
                // date.
                dataService.SetGallerySchedule(addedGallery.GalleryId, DateTime.Today);
                galleryListPage.AddGalleryList(newGallery);

                FI.GoogleAccountSelection(newGallery.Name);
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
