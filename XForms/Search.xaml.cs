/*
 * Searches device storage by text, date range and file kind, then shows the matches in a flow list
 * view. Results are sorted newest first and added in batches of Resources.FilesLoadSize. The user
 * can select, cut, copy, share or delete files. AllFiles holds the whole result, while
 * LoadItemCount and TotalFilesCount drive paging when the last visible item appears. Selection and
 * cut/copy state live in the shared ResourceVo from LocalService. MessagingCenter handlers
 * registered in refreshDevice are removed in OnDisappearing and registered again in OnAppearing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using PCLStorage;

using FormsPopup;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

using XForms.Model;
using XForms.Classes;
using XForms.DAL;
using XForms.ViewModel;


using XLabs.Platform.Services.Media;

using FFImageLoading;
using FFImageLoading.Forms;


namespace XForms
{
	public partial class Search : PopupPage
	{
		/// <summary>
		/// Both counts are reset on every new load; paging stops once LoadItemCount reaches
		/// TotalFilesCount.
		/// </summary>
		private int LoadItemCount; //Files count being shown in Listview
		private int TotalFilesCount; //Total Files Count
		/// <summary>
		/// Full, unpaged result of the last search; each batch re-sorts it by LastModified
		/// descending and skips the items already shown.
		/// </summary>
		private List<FileVo> AllFiles;

		/// <summary>
		/// True while a batch is being added; OnItemAppearing ignores end-of-list events while it
		/// is set, so batches are not requested twice.
		/// </summary>
		private bool _IsBusy;
		/// <summary>
		/// Set by OnDisappearing; the item-adding loops break on it so no more entries are added
		/// once the page is gone.
		/// </summary>
		private bool _disappearing;
		private bool _loadcomplete;
		private bool refreshing=false;
		/// <summary>
		/// Tells OnAppearing that the handlers were removed and must be registered again.
		/// </summary>
		private bool _unsubscribed;

		private string _ItemWidth;
		private int _CurrentYear;
		private int _CurrentMonth;
		/// <summary>
		/// Compared with FileOrFolderSetting.Index when matching selections and info requests.
		/// </summary>
		private int Index = 0;

		private bool filter = false;

		public List<String> PathList { get; set; }
		public String ItemWidth { get; set; }

		private string driveRoot;
		private Classes.Resources.DeviceStorageType _deviceStorageType;

		private CameraViewModel cameraOps;
		/// <summary>
		/// Bound to the list through BindingContext = this; each entry is one shown file.
		/// </summary>
		public ObservableCollection<FileOrFolderSetting> FileOrFolderSettings { get; set; }

		/// <summary>
		/// Creates the collection before InitializeComponent so bindings find it, then resets
		/// selection and badges, registers message handlers and shows the current cut/copy counts.
		/// </summary>
		public Search()
		{
			FileOrFolderSettings = new ObservableCollection<FileOrFolderSetting>();
			InitializeComponent();
			this.BindingContext = this;

			IProgressInterface PG = DependencyService.Get<IProgressInterface>();

			// When the parent page has no content, the popup setup is run again before the
			// controls are used.
			if (getPopupPageInitializer().ParentPage.Content == null)
				ReInitialize();

			refresh();
			refreshDevice();
			Initial ();
		}

		private void Initial()
		{
			// Badges show a count only when it is non-zero; e.g. 3 cut and 0 copied gives btnCut
			// "3" and an empty btnCopy.
			ResourceVo Resource = XForms.Classes.LocalService.GetResourceVo();
			int totalCut = Resource.SelectedFiles.Where(x => x.Cut == true).Count();
			int totalCopies = Resource.SelectedFiles.Where(x => x.Copied == true).Count();

			btnCut.Text = totalCut != 0 ? totalCut.ToString() : "";
			btnCopy.Text = totalCopies != 0 ? totalCopies.ToString() : "";
		}

		/// <summary>
		/// Registers four handlers keyed to this page; OnDisappearing removes exactly these four.
		/// </summary>
		void refreshDevice()
		{		
			IProgressInterface PG = DependencyService.Get<IProgressInterface>();	

			// Removes the entry of each selected file; FirstOrDefault gives null for files not
			// shown, and removing null from the collection just returns false.
			MessagingCenter.Subscribe<FolderSettingPageLevelManager, string>(this, "reload", (sender, arg) => {
				foreach (FileVo f in XForms.Classes.LocalService.GetResourceVo().SelectedFiles){
					FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id));
				}
			});

			// Clears the selection mark on every shown item.
			MessagingCenter.Subscribe<FolderSettingPageLevelManager, string>(this, "refreshDeviceMgr", (sender, arg) => {
				foreach (var item in FileOrFolderSettings) {						
					item.Selected = false;
				}
			});

			MessagingCenter.Subscribe<FolderSettingPageLevelManager, string>(this, "setCutCopyCountDeviceMgr", (sender, arg) => {
				ResourceVo Resource = XForms.Classes.LocalService.GetResourceVo();
				int totalCut = Resource.SelectedFiles.Where(x => x.Cut == true).Count();
				int totalCopies = Resource.SelectedFiles.Where(x => x.Copied == true).Count();

				btnCut.Text = totalCut != 0 ? totalCut.ToString() : "";
				btnCopy.Text = totalCopies != 0 ? totalCopies.ToString() : "";
			});

			// Fetches folder or file details depending on arg.Folder, and fills the info popup
			// only when the tapped item's Index equals this page's Index.
			MessagingCenter.Subscribe<FileOrFolderSetting, FileOrFolderSetting>(this, "popinfoDeviceMgr", (sender, arg) => {
				IFileInterface FileService = DependencyService.Get<IFileInterface>();

				FileVo file;
				if (arg.Folder)
					file = FileService.GetDirectoryInfo(arg.Id);
				else
					file = FileService.GetFileInfo(arg.Id);

				if(arg.Index==Index){
					info_Name.Text = file.Name;
					// Folders get an empty size; a 2048-byte file shows "2048 bytes".
					info_Size.Text = (arg.Folder ) ? "" : file.Size.ToString() + " bytes" ;
					info_Lastmodified.Text = file.LastModified.ToString();
					info_Path.Text = file.Id;

					// The popup is shown on the main thread because handlers may run elsewhere.
					Device.BeginInvokeOnMainThread(() => {
						popup3.Show();
					});
				}
			});
			App.isFolderLevelManagerRegistered = true;
		}

		/// <summary>
		/// Infinite scroll: reacts only when the item that appeared is the last one in the bound
		/// list; Math.Max keeps the index from going negative.
		/// </summary>
		async void OnItemAppearing(object Sender, ItemVisibilityEventArgs e)
		{
			var FO = e.Item; //Single Item
			var ItemsList = ((DLToolkit.Forms.Controls.FlowListView)Sender).ItemsSource as IList;

			if (!_IsBusy && ItemsList != null && e.Item == ItemsList[Math.Max(ItemsList.Count - 1, 0)])
			{
				
				// Nothing to do while a refresh is adding items or when every result is already
				// shown.
				if (refreshing == true || LoadItemCount >=TotalFilesCount)
					return;

				// LoadMoreFiles runs on a worker thread, and it posts the actual list changes back
				// to the main thread.
				await Task.Run(() => LoadMoreFiles());

				IProgressInterface PG = DependencyService.Get<IProgressInterface>();
				PG.hideDialog ();
			}
		}

		/// <summary>
		/// Tapping a kind's label ticks its checkbox; the boxes are read in Load when the search
		/// runs.
		/// </summary>
		protected void OnTapGestureRecognizerTappedForPicture(object sender, EventArgs args)
		{
			ckImage.Checked = true;
		}

		protected void OnTapGestureRecognizerTappedForMovie(object sender, EventArgs args)
		{
			ckVideo.Checked = true;
		}

		protected void OnTapGestureRecognizerTappedForDocument(object sender, EventArgs args)
		{
			ckDocument.Checked = true;
		}

		/// <summary>
		/// Builds the list from GetFilesList over PathList, and clears SelectedFiles first, so
		/// every item starts unselected.
		/// </summary>
		void LoadDataTask()
		{
			_disappearing = false;
			ItemWidth = "80";
			var StorageRepository = new DataService();
			IFileInterface FileService = DependencyService.Get<IFileInterface>();
			IProgressInterface PG = DependencyService.Get<IProgressInterface>();

			// A null search text is sent as an empty string; the text is trimmed otherwise.
			AllFiles = FileService.GetFilesList(PathList, 1, _deviceStorageType, searchEntry.Text!=null?searchEntry.Text.Trim():string.Empty,dtFrom.Date,dtTo.Date);

		    ResourceVo Resource = XForms.Classes.LocalService.GetResourceVo();
			Resource.SelectedFiles.Clear();
			XForms.Classes.LocalService.SetResourceVo(Resource);

			TotalFilesCount = AllFiles.Count();
			LoadItemCount = 0;
			_IsBusy = true;
			// The clear is queued before the add block, so the old entries are gone before the
			// first batch is added.
			Device.BeginInvokeOnMainThread(() => {
                FileOrFolderSettings.Clear();
            });
			refreshing = false;
			string Count = string.Empty;
			Device.BeginInvokeOnMainThread(() => {				
				// Only the newest FilesLoadSize files are added here; the rest come from
				// LoadMoreFiles.
				foreach (var f in AllFiles.OrderByDescending(x => x.LastModified).Take(Classes.Resources.FilesLoadSize))
				{
					if (_disappearing)
						break;

                    bool Selected = false;

					var settings = new FileOrFolderSetting { Folder = false, Selected = Selected, Name = f.Name, Id = f.Id, ImgUrl = Utils.GetThumbImageUrlFromPath(f.Id), ItemWidth = ItemWidth, ItemHeight = "120", StorageType=_deviceStorageType, Search=true};
					FileOrFolderSettings.Add(settings);
					LoadItemCount++;
				}				
				_IsBusy = false;
				_loadcomplete = true;
			});		

			GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized);
		}

		/// <summary>
		/// Restores the handlers if the page was left earlier, then opens the search popup each
		/// time the page appears.
		/// </summary>
		protected override void OnAppearing()
		{
			if (_unsubscribed)
				refreshDevice();
			_unsubscribed = false;
			Device.BeginInvokeOnMainThread(() => {
				this.popup4.Show();
				
			});		
		}

		/// <summary>
		/// Adds the next batch. Skip reads LoadItemCount when the main-thread action runs, so with
		/// 120 results and a batch size of 50, the calls show items 51–100 and then 101–120.
		/// </summary>
		async Task LoadMoreFiles()
		{
			_IsBusy = true;
			IProgressInterface PG = DependencyService.Get<IProgressInterface>();

			ResourceVo Resource = App.ResourceVo;
			IFileInterface LocalFile;
			_loadcomplete = false;
			if (TotalFilesCount > LoadItemCount)
			{
				
				PG.showDialog("Test","Loading more....");
				List<FileOrFolderSetting> ScanSettings = new List<FileOrFolderSetting>();
				refreshing=false;
				LocalFile = DependencyService.Get<IFileInterface>();
				int load = LoadItemCount;

				Device.BeginInvokeOnMainThread(() => {
					foreach (var f in AllFiles.OrderByDescending(x => x.LastModified).Skip(LoadItemCount).Take(Classes.Resources.FilesLoadSize))
					{
						if (_disappearing)
							break;					

                        // Selection is recomputed from the shared SelectedFiles, so files chosen
                        // earlier stay marked in new batches.
                        var Selected = Resource.SelectedFiles.Any(x => x.Id == f.Id && !x.isFolder && x.Index == Index);

                        var settings = new FileOrFolderSetting { Index=Index, Folder = false, Selected = Selected, Name = f.Name, Id = f.Id, ImgUrl = Utils.GetThumbImageUrlFromPath(f.Id), ItemWidth = ItemWidth, ItemHeight = "120",Search=true };
						FileOrFolderSettings.Add(settings);
						LoadItemCount++;
					}

					_IsBusy = false;
					_loadcomplete = true;			
					PG.hideDialog ();

				});
			}
		}
	

		/// <summary>
		/// Appends prebuilt entries; refreshing stays true until they are added, which keeps
		/// OnItemAppearing from paging meanwhile.
		/// </summary>
		void refreshScreen(List<FileOrFolderSetting> lst, int startLoadItemCount)
		{
			refreshing = true;
			Device.BeginInvokeOnMainThread(() => {
				foreach (var settings in lst)
				{
					FileOrFolderSettings.Add(settings);
					LoadItemCount++;
				}
				GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized);
				refreshing = false;
			});
		}
		/// <summary>
		/// Reads thumbnail bytes for an item by its path Id and name.
		/// </summary>
		private byte[] FetchImage(FileOrFolderSetting item)
		{
			return DependencyService.Get<IFileInterface>().GetThumbnailBytes(item.Id, item.Name);
		}

		void Button_OnClicked(object sender, EventArgs e)
		{
			// Widens the first two entries to 300.
			FileOrFolderSettings[0].ItemWidth = "300";
			FileOrFolderSettings[1].ItemWidth = "300";
		}

		/// <summary>
		/// Marks every selected file as cut and not copied, since the two states are exclusive. It
		/// then saves the resource and broadcasts the new counts.
		/// </summary>
		void cut_OnClicked(object sender, EventArgs e)
		{
			ResourceVo Resource = XForms.Classes.LocalService.GetResourceVo();

			foreach (FileVo f in Resource.SelectedFiles){
				f.Copied = false;
				f.Cut = true;
			}

			int totalCut = Resource.SelectedFiles.Where(x => x.Cut == true).Count();
			btnCut.Text = totalCut != 0 ? totalCut.ToString() : "";
			btnCopy.Text = "";
			XForms.Classes.LocalService.SetResourceVo(Resource);
			MessagingCenter.Send(this, "setCutCopyCountDeviceMgr", "setCutCopyCount");
		}

		/// <summary>
		/// Mirror of cut: every selected file becomes copied and not cut.
		/// </summary>
		void copy_OnClicked(object sender, EventArgs e)
		{
			ResourceVo Resource = XForms.Classes.LocalService.GetResourceVo();

			foreach (FileVo f in Resource.SelectedFiles){
				f.Copied = true;
				f.Cut = false;
			}

			int totalCopies = Resource.SelectedFiles.Where(x => x.Copied == true).Count();
			btnCopy.Text = totalCopies != 0 ? totalCopies.ToString() : "";
			btnCut.Text = "";
			XForms.Classes.LocalService.SetResourceVo(Resource);
			MessagingCenter.Send(this, "setCutCopyCountDeviceMgr", "setCutCopyCount");
		}

		/// <summary>
		/// Asks whether to recycle or permanently delete the selection. True is passed for
		/// permanent deletion and false for the recycle bin. Any other answer, including Cancel,
		/// does nothing.
		/// </summary>
		async void trash_OnClicked(object sender, EventArgs e)
		{
			IFileInterface FileService = DependencyService.Get<IFileInterface>();
			ResourceVo Resource = XForms.Classes.LocalService.GetResourceVo();
			IProgressInterface PG = DependencyService.Get<IProgressInterface>();

			// With an empty selection only an alert is shown.
			if(Resource.SelectedFiles.Count == 0){
				FileService.ShowDialog ("Alert","no files selected.");
				return;
			}

			string action = await App.NavPage.DisplayActionSheet("", "Cancel", "", "Move it to Recycle Bin", "Delete the files Permanently");

			if (action == "Delete the files Permanently"){
				foreach (FileVo f in Resource.SelectedFiles){
					
					if (f.isFolder){
						if (FileService.DeleteFolder(f.Id , true)){
							// An entry is removed only when the delete reports success, matched by
							// Id and folder flag.
							FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id && x.Folder == true));
						}
					}else{
						if (FileService.DeleteFile(f.Id , true)){
							FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id && x.Folder == false));
						}
					}
				}
				// Tells other pages to drop the deleted files, then refresh clears selection and
				// badges.
				MessagingCenter.Send(this, "reload", "reload_trash");
				refresh();
			}
			else if (action == "Move it to Recycle Bin"){
				foreach (FileVo f in Resource.SelectedFiles){
					if (f.isFolder){
						if (FileService.DeleteFolder(f.Id ,  false)){
							FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id && x.Folder == true));
						}
					}else{
						if (FileService.DeleteFile(f.Id ,  false)){
							FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == f.Id && x.Folder == false));
						}
					}
				}
				MessagingCenter.Send(this, "reload", "reload_trash");
				refresh();
			}
		}

		private void refresh_OnClicked(object sender, EventArgs e)
		{
			refresh();
		}

		/// <summary>
		/// Resets the device manager state in LocalService, unmarks shown items, broadcasts the
		/// reset and empties both badges.
		/// </summary>
		private void refresh()
		{
			XForms.Classes.LocalService.RefreshDeviceMgr (XForms.Classes.LocalService.GetResourceVo());
			foreach (var item in FileOrFolderSettings) {						
				item.Selected = false;
			}
			MessagingCenter.Send(this, "setCutCopyCountDeviceMgr", "setCutCopyCount");
			MessagingCenter.Send(this, "refreshDeviceMgr", "refresh");

			btnCopy.Text = "";
			btnCut.Text = "";
		}

		/// <summary>
		/// Shares only files; selected folders are filtered out before the ids are passed on.
		/// </summary>
		private async void btnShare_OnClicked(object sender, EventArgs e){

			ResourceVo Resource = XForms.Classes.LocalService.GetResourceVo();
			IFileInterface FileService = DependencyService.Get<IFileInterface>();
			if(Resource.SelectedFiles.Count == 0){
				FileService.ShowDialog ("Alert","no files selected.");
				return;
			}
				
			if(Resource.SelectedFiles.Count() > 0)
			FileService.Share ("Share",Resource.SelectedFiles.Where(x => x.isFolder == false).Select(x => x.Id).ToList());

		}


		/// <summary>
		/// Closes the info popup on the main thread.
		/// </summary>
		private void popInfo_OnClicked(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() => {
				popup3.Hide();
			});
		}

		private void Popup3_Tapped(object sender, PopupTappedEventArgs e)
		{
			Device.BeginInvokeOnMainThread(() => {
				popup3.Hide();
			});
		}

		private void popsearch_OnClicked(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() => {
				this.popup4.Show();

			});		
		}

		/// <summary>
		/// Marks only entries already shown; results not yet paged in are not affected.
		/// </summary>
		private void selectAll_OnClicked(object sender, EventArgs e)
		{
			foreach (var item in FileOrFolderSettings) {		
			item.Selected = true;		
			}
		}

		/// <summary>
		/// Runs Load on a worker thread, so the OK handler returns at once.
		/// </summary>
		private async void LoadData()
		{
			_disappearing = false;
			ItemWidth = "80";
			await Task.Run(() => Load());
		}

		/// <summary>
		/// Closes the search popup, shows progress and runs SearchStorageFiles with the text, the
		/// dates and the four kind checkboxes. It then adds the newest batch, keeping earlier
		/// selections.
		/// </summary>
		private async Task Load()
		{
			_disappearing = false;
			ItemWidth = "80";
			Device.BeginInvokeOnMainThread(() => {
				this.popup4.Hide();
			});	
			var StorageRepository = new DataService();
			IFileInterface FileService = DependencyService.Get<IFileInterface>();
			IProgressInterface PG = DependencyService.Get<IProgressInterface>();
			PG.showDialog("Test","Loading....");
			AllFiles = FileService.SearchStorageFiles(searchEntry.Text!=null?searchEntry.Text.Trim():string.Empty,dtFrom.Date,dtTo.Date,ckImage.Checked,ckVideo.Checked,ckDocument.Checked,ckAll.Checked);

			ResourceVo Resource = XForms.Classes.LocalService.GetResourceVo();

			TotalFilesCount = AllFiles.Count();
			LoadItemCount = 0;
			_IsBusy = true;
			Device.BeginInvokeOnMainThread(() => {
				FileOrFolderSettings.Clear();
			});
			refreshing = false;
			string Count = string.Empty;
			Device.BeginInvokeOnMainThread(() => {				
			foreach (var f in AllFiles.OrderByDescending(x => x.LastModified).Take(Classes.Resources.FilesLoadSize))
				{
					if (_disappearing)
						break;

					bool Selected = Resource.SelectedFiles.Any(x => x.Id == f.Id && !x.isFolder && x.Index==Index);
	

					var settings = new FileOrFolderSetting { Folder = false, Selected = Selected, Name = f.Name, Id = f.Id, ImgUrl = Utils.GetThumbImageUrlFromPath(f.Id), ItemWidth = ItemWidth, ItemHeight = "120",StorageType=_deviceStorageType,Search=true};
					FileOrFolderSettings.Add(settings);
					LoadItemCount++;
				}				

				_IsBusy = false;
				_loadcomplete = true;
			});
			 PG.hideDialog();
			GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized);
		}

		/// <summary>
		/// Shows the clear-filter button and starts the search.
		/// </summary>
		private void popSearchOk_OnClicked(object sender, EventArgs e)
		{
			filter = true;
			clearFilter.IsVisible = true;
			LoadData();

		}

		private void popSearchCancel_OnClicked(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() => {
				this.popup4.Hide();
			});		
		}

		/// <summary>
		/// Empties the list and resets selection state, leaving the page without results until the
		/// next search.
		/// </summary>
		private void clearSearch_OnClicked(object sender, EventArgs e)
		{
			IProgressInterface PG = DependencyService.Get<IProgressInterface>();
			filter = false;
			clearFilter.IsVisible = false;
			FileOrFolderSettings.Clear();
			refresh();
			PG.hideDialog();
		}

		protected override bool OnBackButtonPressed()
		{
			return base.OnBackButtonPressed(); 
		}	
		/// <summary>
		/// Flags in-flight loops to stop and removes the four handlers. _unsubscribed is set so
		/// OnAppearing registers them again, and the device manager state is reset.
		/// </summary>
		protected override void OnDisappearing()
		{		
			_disappearing = true;
			MessagingCenter.Unsubscribe<FolderSettingPageLevelManager, string>(this, "reload");
			MessagingCenter.Unsubscribe<FolderSettingPageLevelManager, string>(this, "refreshDeviceMgr");
			MessagingCenter.Unsubscribe<FolderSettingPageLevelManager, string>(this, "setCutCopyCountDeviceMgr");
			MessagingCenter.Unsubscribe<FileOrFolderSetting, FileOrFolderSetting>(this, "popinfoDeviceMgr");
			_unsubscribed = true;
			XForms.Classes.LocalService.RefreshDeviceMgr (XForms.Classes.LocalService.GetResourceVo());
			base.OnDisappearing();
			GC.Collect();
		}
	}
}
