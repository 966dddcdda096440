/*
 * A view model for one gallery entry, whose commands turn automatic backup on or off, open the
 * gallery's cloud listing, and offer delete or settings actions. Each command finds the matching
 * GalleryVo in the shared App.ResourceVo by both name and gallery id, changes it, and saves the
 * whole ResourceVo back through LocalService. A lock-guarded IsBusy flag keeps BackupCommand,
 * ShowGalleryCommand and the delete action from overlapping, so a second tap while one is running
 * is ignored. Property setters skip equal values and raise PropertyChanged so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Windows.Input;
using XForms.Classes;
using XForms.DAL;

namespace XForms.Model
{
	public class GalleryModel :INotifyPropertyChanged
	{
		private string _name;
		private string _Id;
		private string _FolderId;
		private string _imgUrl;
		public string _AccountInfo;
		private double? _CloudBytesUsed;
		private double? _CloudBytesTotal;
		public ICommand AddImagesCommand { get; set; }
		public ICommand ShowImageCommand { get; set; }
		public ICommand ShowGalleryCommand { get; set; }
		public ICommand OptionCommand { get; set; }
		public ICommand BackupCommand { get; set; }
		private bool IsBusy;
		private string _StatusImageUrl;

		/// <summary>
		/// The lock covers only the check-and-set of IsBusy, so the awaited work inside the
		/// commands never runs while the lock is held.
		/// </summary>
		private object syncLock = new object();
		private DataService DAL = new DataService();
		public GalleryModel()
		{
			
			AddImagesCommand = new Command<string>((key) =>
			{
				return;
			});
			ShowImageCommand = new Command<string>((key) =>
			{
				return;
			});
			// The database is updated first with the new value (!Start). Only if that succeeds do
			// the view model, the stored GalleryVo and the saved ResourceVo change, so a failed
			// update leaves all three as they were.
			BackupCommand = new Command<string>((key) =>
			{
				lock (syncLock)
				{
					if (IsBusy)
						return;
					IsBusy = true;

				}

				try
				{

					ResourceVo res = App.ResourceVo;
					var galleries = res.Galleries;


					// If no gallery matches both name and id, the command does nothing.
					var gallery = res.Galleries.FirstOrDefault(x => x.Name == this._name && x.GalleryId == this._Id);
					if (gallery != null)
					{
						IFileInterface F = DependencyService.Get<IFileInterface>();
						if (this.DAL.UpdateGalleryStatus(gallery, !Start))
						{
							Start = !Start;
							gallery.Start = Start;

							LocalService.SetResourceVo(res);
							if (gallery.Start == true)
								F.ShowMessage("This cloud Gallery is active for backup.");
							else
								F.ShowMessage("This cloud Gallery is stoped for backup.");


							IFileInterface ifc = DependencyService.Get<IFileInterface>();

							// The gallery list is the same list that was just changed, so this
							// count includes the new state. All jobs are always cancelled, and a
							// schedule is set again only if some gallery is still active. Example:
							// stopping one of two active galleries cancels and then reschedules,
							// while stopping the last one only cancels.
							if (galleries.Where(x => x.Start == true).Count() == 0)
							{
								ifc.CancelAllJobs();
							}
							else
							{
								ifc.CancelAllJobs();
								ifc.ScheduleJob();
							}

						}
					}
				}
				finally
				{
					// The finally clears IsBusy even if a platform call throws, so the command can
					// run again.
					lock (syncLock)
					{
						IsBusy = false;
					}
				}

			});
			// A gallery with a cloud account opens its file list after the cloud manager is
			// refreshed. A gallery without one opens cloud settings instead. IsBusy stays set
			// across the awaited navigation, so repeated taps don't push the page twice.
			ShowGalleryCommand = new Command<string>(async (key) =>
			{
				lock (syncLock)
				{
					if (IsBusy)
						return;
					IsBusy = true;

				}

				try
				{
					ResourceVo res = App.ResourceVo;
					var gallery = res.Galleries.FirstOrDefault(x => x.Name == this._name && x.GalleryId == this._Id);
					if (gallery != null)
					{
						if (gallery.Cloud != null)
						{
							LocalService.RefreshCloudMgr(res);
							await this.NavigateToListView(gallery.FolderId);
						}
						else
							await this.NavigateToCloudSettingView();
					}
				}
				finally
				{
					lock (syncLock)
					{
						IsBusy = false;
					}
				}
			});
			OptionCommand = new Command<string>(async (key) =>
			{
				// The sheet returns the chosen label, which is compared below by its exact text;
				// Cancel matches none of the branches.
				var action = await (App.NavPage).DisplayActionSheet("Action", "Cancel", "Delete this Gallery", "Select Device Files/Folders", "Cloud Setting");
				if (action == "Delete this Gallery")
				{
					lock (syncLock)
					{
						if (IsBusy)
							return;
						IsBusy = true;

					}
					// This copy carries only the id and name for the database delete and the RemoveGallery message and is
					// built before the gallery is removed.
					var removedGallery = new GalleryVo()
					{
						GalleryId = this._Id,
						Name = this._name
					};
					try
					{
						var resourceVo = App.ResourceVo;
						var gallery = resourceVo.Galleries.FirstOrDefault(x => x.Name == this._name && x.GalleryId == this._Id);
						if (gallery != null)
						{
							// The gallery is removed from memory, the list is saved, the database
							// row is deleted, and then MessagingCenter subscribers are told to
							// drop the entry.
							resourceVo.Galleries.Remove(gallery);
						}
						LocalService.SetResourceVo(resourceVo);
						this.DAL.DeleteGallery(removedGallery.GalleryId, removedGallery.Name);
						MessagingCenter.Send<GalleryModel, GalleryVo>(this, "RemoveGallery", removedGallery);

					}

					catch (Exception)
					{
						DependencyService.Get<IFileInterface>().ShowMessage("process failed, please try again.");
					}
					finally
					{
						lock (syncLock)
						{
							IsBusy = false;
						}
					}

				}
				// After a delete, control falls through to here, but neither label matches, so
				// nothing more runs.
				if (action == "Select Device Files/Folders")
					await this.NavigateToSettingView();
				else if (action == "Cloud Setting")
				{
					await this.NavigateToCloudSettingView();
				}
			});

		}


		public string Name
		{
			get { return _name; }
			set
			{
				if (_name == value)
				{
					return;
				}
				_name = value;
				this.OnPropertyChanged("Name");
			}
		}
		public string Id
		{
			get { return _Id; }
			set
			{
				if (_Id == value)
				{
					return;
				}
				_Id = value;
			}
		}
		public string FolderId
		{
			get { return _FolderId; }
			set
			{
				if (_FolderId == value)
				{
					return;
				}
				_FolderId = value;
			}
		}
		public string AccountInfo
		{
			get { return _AccountInfo; }
			set
			{
				if (_AccountInfo == value)
				{
					return;
				}
				_AccountInfo = value;
				this.OnPropertyChanged("AccountInfo");
			}
		}

		public double CloudPercentUsage { get; set; }
		public double? CloudBytesTotal
		{
			get
			{
				return _CloudBytesTotal;
			}
			set
			{
				if (_CloudBytesTotal == value)
				{
					return;
				}
				_CloudBytesTotal = value;
				this.OnPropertyChanged("CloudBytesTotal");
			}
		}
		public double? CloudBytesUsed
		{
			get
			{
				return _CloudBytesUsed;
			}
			set
			{
				if (_CloudBytesUsed == value)
				{
					return;
				}
				_CloudBytesUsed = value;
				this.OnPropertyChanged("CloudBytesUsed");
			}
		}

		public string ImgUrl
		{
			get { return _imgUrl; }
			set
			{
				if (_imgUrl == value)
				{
					return;
				}
				_imgUrl = value;
				this.OnPropertyChanged("ImgUrl");
			}
		}

		private bool _Start;
		public bool Start
		{
			get
			{
				return _Start;
			}
			set
			{
				if (_Start == value)
				{
					return;
				}
				_Start = value;
				this.OnPropertyChanged("Start");
				// StatusImageUrl is computed from Start and has no setter of its own, so its
				// change is raised here.
				this.OnPropertyChanged("StatusImageUrl");
			}
		}

		public string StatusImageUrl
		{
			get
			{
				// The image is pause.png while backup is active and start.png while it is stopped.
				if (this.Start == true)
					_StatusImageUrl = "pause.png";
				else
					_StatusImageUrl = "start.png";

				return _StatusImageUrl;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		// Create the OnPropertyChanged method to raise the event
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// Copying the handler to a local means an unsubscribe between the null check and the
			// call cannot leave it null.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}

		protected async Task NavigateToListView(string folderId)
		{

			IProgressInterface PG = DependencyService.Get<IProgressInterface>();
			PG.showDialog("Test", "Loading....");

			var gallery = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == this._name && x.GalleryId == this._Id);
			CloudService cloud = new CloudService(gallery.Cloud);
			// If no folder id is known, a cloud folder named after the gallery is created and its
			// id is passed to the list page.
			if (string.IsNullOrEmpty(folderId) && gallery != null)
			{
				cloud = new CloudService(gallery.Cloud);
				var folder = cloud.CreateGallery(this.Name, this.Name);
				folderId = folder.Id;
			}
			// The root is then checked for a folder with the gallery's name, and one is created if
			// it is absent.
			if (!cloud.IsDirectoryExists(this.Name, this.Name, "root"))
				cloud.CreateGallery(this.Name, this.Name);

			dynamic listPage = null;
			// The page is built inside Task.Run and awaited, so it is assigned before PushAsync
			// receives it.
			await Task.Run(() =>
			{
				listPage = new ListViewPageLevel(this.Name, this.Id, 0,
						folderId, new List<string>());
			});
			await App.NavPage.PushAsync(listPage, false);

			PG.hideDialog();
		}
		protected async Task NavigateToSettingView()
		{

			IProgressInterface PG = DependencyService.Get<IProgressInterface>();
			PG.showDialog("Test", "Loading....");
			await App.NavPage.PushAsync(new FolderSettingPage(this.Id, this.Name, true), false);

			PG.hideDialog();
		}
		protected async Task NavigateToCloudSettingView()
		{

			IProgressInterface PG = DependencyService.Get<IProgressInterface>();
			PG.showDialog("Test", "Please wait...Loading your page....");
			// CloudSettingPage takes the name before the id, while FolderSettingPage above takes
			// the id first.
			await App.NavPage.PushAsync(new CloudSettingPage(this.Name, this.Id, false), false);

			PG.hideDialog();
		}
	}
}
