/*
 * Shows the device's directories as selectable folder tiles for one gallery, found in
 * App.ResourceVo by name and id. The two-argument constructor runs Load on a worker thread, and
 * the three-argument one runs LoadDataTask on the main thread. Both take the listing from the
 * platform IFileInterface and post tile building to the main thread, where the bound
 * ObservableCollection is changed. Folders named in RootFolders come first, then every other
 * directory, each marked selected from the gallery's SelectedFiles. Loading ends by hiding the
 * progress dialog and clearing _IsBusy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DLToolkit.Forms.Controls;
using Xamarin.Forms;
using XForms.Model;

namespace XForms
{
	public partial class FolderSettingPage
	{
		/// <summary>
		/// Bound through BindingContext = this and changed by the loaders on the main thread;
		/// replacing the collection raises no change notification.
		/// </summary>
		public ObservableCollection<FileOrFolderSetting> FileOrFolderSettings { get; set; }
		private string _GalleryId;
		private string _GalleryName;
		/// <summary>
		/// Grows by one for each tile added and is not reset between loads.
		/// </summary>
		private int LoadItemCount;
		private int TotalFilesCount;
		private bool _IsBusy;
		private bool _disappearing;
		private bool _loadcomplete;

		public FolderSettingPage(string GalleryId, string GalleryName)
		{
			_GalleryId = GalleryId;
			_GalleryName = GalleryName;
			FileOrFolderSettings = new ObservableCollection<FileOrFolderSetting>();
			InitializeComponent();
			BindingContext = this;
			breadcrumbs.Text = _GalleryName + " - " + breadcrumbs.Text;
			// LoadData is not awaited, so the constructor returns while directories are read on a
			// worker thread.
			LoadData();
		}
		public FolderSettingPage(string GalleryId, string GalleryName,bool task)
		{
			_GalleryId = GalleryId;
			_GalleryName = GalleryName;
			FileOrFolderSettings = new ObservableCollection<FileOrFolderSetting>();
			InitializeComponent();
			BindingContext = this;
			// Both the breadcrumb update and the whole load are posted to the main thread, so the
			// directory listing is read there too.
			Device.BeginInvokeOnMainThread(() =>
			{
				breadcrumbs.Text = _GalleryName + " - " + breadcrumbs.Text;
				LoadDataTask();
			});
			
		}
		protected override void OnAppearing()
		{
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			GC.Collect();
		}

		/// <summary>
		/// Returns the part after the last slash, e.g. "a/b/Photos" gives "Photos".
		/// </summary>
		private string GetNameFromPath(string path)
		{
			return path.Split(new[] { "/" }, StringSplitOptions.None).Last();
		}

		private async void LoadData()
		{
			await Task.Run(() => Load());
		}
		private void LoadDataTask()
		{
			var FileInterface = DependencyService.Get<IFileInterface>();
			var PG = DependencyService.Get<IProgressInterface>();
			var Gallery = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
			var fileOrFolderSettings = new List<FileOrFolderSetting>();
			// Removing root plus a slash leaves a path relative to the root, so only a direct
			// child, compared in lower case, can match a RootFolders name, e.g. root + "/DCIM"
			// becomes "dcim".
			var root = FileInterface.GetRoot() + "/";
			if (Gallery != null)
			{
				// Posted before the build step, so the main thread clears tiles from an earlier
				// load first.
				Device.BeginInvokeOnMainThread(() => FileOrFolderSettings.Clear());
				var AllDirectories = FileInterface.GetAllDirectories();
				Device.BeginInvokeOnMainThread(() =>
				{

					// FilterFolders is a deferred query, so it is re-run by Count, by the loop and
					// by Except.
					var FilterFolders = AllDirectories.Where(x => x.Replace(root, "").ToLower() == RootFolders.RecycleBin
																  || x.Replace(root, "").ToLower() == RootFolders.DCIM
																  || x.Replace(root, "").ToLower() == RootFolders.Download
																  || x.Replace(root, "").ToLower() == RootFolders.Pictures
																  || x.Replace(root, "").ToLower() == RootFolders.Movies
																  || x.Replace(root, "").ToLower() == RootFolders.Music
					);
					if (FilterFolders.Count() != 0)
					{
						foreach (var f in FilterFolders)
						{
							// Selected only when SelectedFiles has a folder entry with the same
							// full path at Index 1, the level these tiles use.
							var selected = Gallery.SelectedFiles.Any(x => x.Id == f && x.isFolder && x.Index == 1);
							var d = new FileOrFolderSetting
							{
								GalleryId = _GalleryId,
								GalleryName = _GalleryName,
								Index = 1,
								Folder = true,
								Selected = selected,
								Name = GetNameFromPath(f),
								Id = f,
								ImgUrl = Classes.Utils.GetImageUrlFromName(GetNameFromPath(f)),
								PathList = new List<string>(),
								ItemWidth = "100",
								ItemHeight = "140"

							};
							FileOrFolderSettings.Add(d);
							LoadItemCount++;

						}
					}
					// Except removes the root folders already shown and also any repeated path, so
					// each remaining directory appears once.
					foreach (var val in AllDirectories.Except(FilterFolders))
					{
						// Only this loop checks _disappearing, and it skips the remaining tiles
						// when the flag is set.
						if (_disappearing) break;
						var selected = Gallery.SelectedFiles.Any(x => x.Id == val && x.isFolder && x.Index == 1);
						var d = new FileOrFolderSetting
						{
							GalleryId = _GalleryId,
							GalleryName = _GalleryName,
							Index = 1,
							Folder = true,
							Selected = selected,
							Name = GetNameFromPath(val),
							Id = val,
							ImgUrl = Classes.Utils.GetImageUrlFromName(GetNameFromPath(val)),
							PathList = new List<string>(),
							ItemWidth = "100",
							ItemHeight = "140"

						};
						FileOrFolderSettings.Add(d);
						LoadItemCount++;

					}
					// Runs only after a matching gallery was found and all tiles were built.
					PG.hideDialog();
					_IsBusy = false;
				});
			}
		}
		/// <summary>
		/// Does the same tile building as LoadDataTask, but is called on the worker thread from
		/// LoadData: only the listing runs there, and the collection is not cleared first.
		/// </summary>
		private async Task Load()
		{
			var FileInterface = DependencyService.Get<IFileInterface>();
			var PG = DependencyService.Get<IProgressInterface>();
			var Gallery = App.ResourceVo.Galleries.FirstOrDefault(x => x.Name == _GalleryName && x.GalleryId == _GalleryId);
			var fileOrFolderSettings = new List<FileOrFolderSetting>();
			var root = FileInterface.GetRoot() + "/";
			if (Gallery != null)
			{
				var AllDirectories = FileInterface.GetAllDirectories();
				Device.BeginInvokeOnMainThread(() =>
				{

					var FilterFolders = AllDirectories.Where(x => x.Replace(root, "").ToLower() == RootFolders.RecycleBin
					                                              || x.Replace(root, "").ToLower() == RootFolders.DCIM
					                                              || x.Replace(root, "").ToLower() ==
					                                              RootFolders.Download
					                                              || x.Replace(root, "").ToLower() ==
					                                              RootFolders.Pictures
					                                              || x.Replace(root, "").ToLower() == RootFolders.Movies
					                                              || x.Replace(root, "").ToLower() == RootFolders.Music
					);
					if (FilterFolders.Count() != 0)
					{
						foreach (var f in FilterFolders)
						{
							var selected = Gallery.SelectedFiles.Any(x => x.Id == f && x.isFolder && x.Index == 1);
							var d = new FileOrFolderSetting
							{
								GalleryId = _GalleryId,
								GalleryName = _GalleryName,
								Index = 1,
								Folder = true,
								Selected = selected,
								Name = GetNameFromPath(f),
								Id = f,
								ImgUrl = Classes.Utils.GetImageUrlFromName(GetNameFromPath(f)),
								PathList = new List<string>(),
								ItemWidth = "100",
								ItemHeight = "140"

							};
							FileOrFolderSettings.Add(d);
							LoadItemCount++;
						}
					}
					foreach (var val in AllDirectories.Except(FilterFolders))
					{
						if (_disappearing) break;
						var selected = Gallery.SelectedFiles.Any(x => x.Id == val && x.isFolder && x.Index == 1);
						var d = new FileOrFolderSetting
						{
							GalleryId = _GalleryId,
							GalleryName = _GalleryName,
							Index = 1,
							Folder = true,
							Selected = selected,
							Name = GetNameFromPath(val),
							Id = val,
							ImgUrl = Classes.Utils.GetImageUrlFromName(GetNameFromPath(val)),
							PathList = new List<string>(),
							ItemWidth = "100",
							ItemHeight = "140"
						};
						FileOrFolderSettings.Add(d);
						LoadItemCount++;

					}
					PG.hideDialog();
					_IsBusy = false;
				});
			}
		}
		/// <summary>
		/// Adds a prebuilt batch on the main thread and then forces a full garbage collection; if
		/// the page is disappearing, it empties the collection and sets the bound property to null
		/// instead.
		/// </summary>
		private void refreshScreen(List<FileOrFolderSetting> lst, int startLoadItemCount)
		{

			if (_disappearing)
			{
				FileOrFolderSettings.Clear();
				FileOrFolderSettings = null;
				return;
			}
			Device.BeginInvokeOnMainThread(() =>
			{

				foreach (var f in lst)
				{
					FileOrFolderSettings.Add(f);
					LoadItemCount++;
				}
				GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

			});
		}

		/// <summary>
		/// Adds a placeholder tile named from the current count, e.g. with 3 tiles it adds "f 3"
		/// with id "13".
		/// </summary>
		private void Button_OnClicked(object sender, EventArgs e)
		{
			var temp = new FileOrFolderSetting
			{
				GalleryId = "1",
				GalleryName = _GalleryName,
				Index = 1,
				Name = "f " + FileOrFolderSettings.Count,
				Id = (10 + FileOrFolderSettings.Count).ToString()
			};
			FileOrFolderSettings.Add(temp);
		}

		protected override bool OnBackButtonPressed()
		{
			return base.OnBackButtonPressed();
		}
	}

	/// <summary>
	/// Lower-case names of top-level folders listed before all others; they are compared against
	/// lower-cased paths relative to the root.
	/// </summary>
	class RootFolders
	{
		public const string RecycleBin = "recycle bin";
		public const string DCIM = "dcim";
		public const string Download = "download";
		public const string Pictures = "pictures";
		public const string Movies = "movies";
		public const string Music = "music";
	}
}
