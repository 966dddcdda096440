/*
 * Shows and edits one gallery's cloud sync settings, found in App.ResourceVo by matching both name
 * and id. The Wi-Fi, cellular and immediate-sync switches and the schedule time start from the
 * gallery record, and each change is written back through DataService. An account that arrives in
 * an "UpdateAccount" message gets a Drive folder for the gallery, is saved with it and is
 * announced via "UpdateGalleryList"; the page subscribes in OnAppearing and unsubscribes in
 * OnDisappearing. Picking an entry from the bound account list instead reuses the account object
 * another gallery already holds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using PCLStorage;
using Xamarin.Forms;
using XForms.Classes;
using XForms.DAL;
using XForms.Model;
using File = Google.Apis.Drive.v3.Data.File;
namespace XForms
{

	public partial class CloudSettingPage : ContentPage
	{
		private string _GalleryId;
		private string _GalleryName;
		private GalleryVo gallery;
		private DataService DAL;
	    private CloudService cloudService;
	    private object selectedAccount;
	    private ObservableCollection<object> accountList;
	    private Action<CloudService, CloudAccountVo> updateAccount;


	    public CloudSettingPage(string GalleryName, string GalleryId, bool NewGallery)
		{
			
			// With no account yet, cloudService stays null until an "UpdateAccount" message
			// arrives.
			var galleryAccount = CloudService.GetCloudAccountByGallery(GalleryId, GalleryName);
			// Assigning through the property raises the change notification for cloundAccountList;
			// the local alias is the list the handler clears.
			var CloudAccountList = cloundAccountList = new ObservableCollection<object>(CloudService.GetCloudAccountList());

			if (galleryAccount != null)
				cloudService = new CloudService(galleryAccount);
			InitializeComponent();
			BindingContext = this;


			DAL = new DataService();
			_GalleryName = GalleryName;
			_GalleryId = GalleryId;
			gallery = getGallery();
			Wifi.IsToggled = gallery.WifiConnection;
			Cellular.IsToggled = gallery.CellularConnection;
			CloudSyncIm.IsToggled = gallery.CloudSynByImmediately;
			ScheduleTime.Time = gallery.CloudSynSchedule;
			GTitle.Text = GalleryName + " - " + GTitle.Text;
			if (NewGallery)
				btnSelectFiles.IsVisible = true;
			if (gallery.Cloud != null)
			{
				CloudAccountName.Text = gallery.Cloud.accountEmail;
			}

			// The sender is ignored and arg is the account to link. Cloud is set here only if the
			// gallery had none, and SetCloudAccount overwrites it once the folder exists.
			updateAccount = (sender, arg) =>
			{
				ResourceVo resourceVo = App.ResourceVo;
				LocalService.GetResourceVo();
				List<GalleryVo> galleries = resourceVo.Galleries;
				GalleryVo galleryVo = galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
				if (galleryVo.Cloud == null)
				{
					galleryVo.Cloud = arg;
					LocalService.SetResourceVo(resourceVo);
				}
				CloudAccountName.Text = arg.accountEmail;

				// With nothing selected and a single gallery, the account list is emptied; the
				// temporary entry only supplies the email shown in the label.
				if (SelectedcloundAccount == null)
				{
					if (galleries.Count() == 1)
					{
						CloudAccountList.Clear();
					}
					var temp = new cloudAccount
					{
						accountEmail = arg.accountEmail,
						accountName = arg.accountName,
					};
					CloudAccountName.Text = temp.accountEmail;
					
				}
				cloudService = new CloudService(arg);
				File folder = cloudService.CreateGallery(_GalleryName, _GalleryName);
				// A null folder means nothing is saved to DataService or broadcast.
				if (folder!=null)
				{
					var gallery = SetCloudAccount(arg, folder);
					MessagingCenter.Send(this, "UpdateGalleryList", gallery);
				}
				
			};
		}
		
		public object SelectedcloundAccount
		{
			get { return selectedAccount; }
			set
			{
				// Reassigning the same reference is ignored, so switching and notification happen
				// once per real change.
				if (selectedAccount == value)
					return;
				selectedAccount = value;


				SwitchCloudAccount((cloudAccount)selectedAccount);
				OnPropertyChanged("SelectedcloundAccount");
			}
		}

		public ObservableCollection<object> cloundAccountList
		{
			get { return accountList; }
			set
			{
				accountList = value;
				OnPropertyChanged("cloundAccountList");
			}
		}
		/// <summary>
		/// Links this gallery to a listed account by reusing the CloudAccountVo of the first
		/// gallery with the same email, creating the folder under it and saving through
		/// DataService, then saves the resource. Choosing the gallery's current account does
		/// nothing.
		/// </summary>
		private void SwitchCloudAccount(cloudAccount account)
		{
			if (account == null)
				return;
			var resourceVo = App.ResourceVo;
			var galleries = resourceVo.Galleries;
			var gallery = galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);

			if (gallery.Cloud != null && gallery.Cloud.accountEmail == account.accountEmail)
				return;
			foreach (var gV in galleries)
			{
				if (gV.Cloud != null && gV.Cloud.accountEmail == account.accountEmail)
				{
					gallery.Cloud = gV.Cloud;
					// ?.Id leaves FolderId null when no folder comes back.
					gallery.FolderId = new CloudService(gV.Cloud).CreateGallery(_GalleryName, _GalleryName)?.Id;
					DAL.UpdateGalleryCloudAccount(gallery, gV.Cloud);
					break;
	
				}
			}

			LocalService.SetResourceVo(resourceVo);
		}
		protected override async void OnAppearing()
		{
			base.OnAppearing();
			MessagingCenter.Subscribe(this, "UpdateAccount", updateAccount, null);
		}

		/// <summary>
		/// The result of GetResourceVo is ignored; the gallery is read from App.ResourceVo and is
		/// null when no gallery has both this name and id.
		/// </summary>
		private GalleryVo getGallery()
		{
			var resourceVo = App.ResourceVo;
			var loadRst = LocalService.GetResourceVo();
			return resourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
		}

		/// <summary>
		/// Stores the account and folder id on this gallery, then gives every gallery with the same
		/// email this same account object, saving each through DataService and the whole resource
		/// through LocalService.
		/// </summary>
		private GalleryVo SetCloudAccount(CloudAccountVo account, File cfolder)
		{
			var resourceVo = App.ResourceVo;
			LocalService.GetResourceVo();
			var galleries = resourceVo.Galleries;
			var gallery = galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);

			if (gallery != null)
			{
				gallery.Cloud = account;
				gallery.FolderId = cfolder.Id;
			}
			DAL.UpdateGalleryCloudAccount(gallery, account);
			foreach (var gV in galleries)
			{
				if (gV.Cloud != null && gV.Cloud.accountEmail == account.accountEmail)
				{
					gV.Cloud = account;
					DAL.UpdateGalleryCloudAccount(gV, account);
				}
			}
			LocalService.SetResourceVo(resourceVo);
			return gallery;
		}

		private async void OnCloudSettingClicked(object sender, EventArgs e)
		{
			DependencyService.Get<IFileInterface>().GoogleAccountSelection(_GalleryName);
		}

		private async void OnSelectFilesClicked(object sender, EventArgs e)
		{
			IProgressInterface PG = DependencyService.Get<IProgressInterface>();

			PG.showDialog("Test","Please wait...Loading....");

			var page = new FolderSettingPage(_GalleryId, _GalleryName);
			// This page is popped before the folder page is pushed, so going back from there skips
			// it; the dialog is hidden only after both steps.
			await App.NavPage.PopAsync(true);
			await App.NavPage.PushAsync(page, false);
			PG.hideDialog();

		}
		private async void OnCancelFilesClicked(object sender, EventArgs e)
		{
			await App.NavPage.PopAsync(true);
		}

		protected void swWifi_Toggled(object sender, ToggledEventArgs e)
		{
			gallery.WifiConnection = e.Value;
			DAL.UpdateGalleryInfo(gallery, false);
		}
		protected void swCellular_Toggled(object sender, ToggledEventArgs e)
		{
			gallery.CellularConnection = e.Value;
			DAL.UpdateGalleryInfo(gallery, false);
		}
		protected void swCloudSyncIm_Toggled(object sender, ToggledEventArgs e)
		{
			gallery.CloudSynByImmediately = e.Value;
			DAL.UpdateGalleryInfo(gallery, false);
		}

		/// <summary>
		/// Only Time changes are handled. The time of day is stored on the gallery and also sent as
		/// today's date plus that time, e.g. 08:30:00 becomes today at 08:30.
		/// </summary>
		private void ScheduleTimeChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			if (propertyChangedEventArgs.PropertyName == "Time")
			{
				gallery.CloudSynSchedule = ScheduleTime.Time;
				DAL.UpdateGalleryInfo(gallery, false);
				var timestamp = DateTime.Today;
				timestamp = timestamp.AddHours(ScheduleTime.Time.Hours);
				timestamp = timestamp.AddMinutes(ScheduleTime.Time.Minutes);
				timestamp = timestamp.AddSeconds(ScheduleTime.Time.Seconds);
				DAL.SetGallerySchedule(gallery.GalleryId, timestamp);
			}
		}

		protected override void OnDisappearing()
		{
			// The type arguments match those of the Subscribe call, as MessagingCenter requires
			// for the subscription to be removed.
			MessagingCenter.Unsubscribe<CloudService,CloudAccountVo>(this, "UpdateAccount");
			base.OnDisappearing();
			GC.Collect();
		}
	}
}
