/*
 * Models one device entry (folder, file or month group) for the file manager, search and gallery
 * selection pages; the device-side twin of FileOrFolder. Setting Selected keeps the device
 * selection (the stored ResourceVo and App.ResourceVo.SelectedFiles) in step, or, when GalleryId
 * is set, that gallery's selection in App.ResourceVo and in the database. ShowFolderCommand opens
 * a folder or month group one level down, or opens a file. OptionCommand offers rename, info and
 * (root manager items) delete, and sends the message the pages subscribe to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;
using XForms.Classes;
using XForms.DAL;
using static XForms.Classes.Resources;

namespace XForms.Model
{
	public class FileOrFolderSetting : INotifyPropertyChanged
	{
		private bool _Folder;

		private string _name;

		private string _Id;

		private string _imgUrl;

		private int _Index;

		private string _ItemWidth;

		private string _ItemHeight;

		private string _ImageHeight;

		private bool _Selected;

		private bool IsBusy;

		private object syncLock = new object();

		public string GalleryId { get; set; }

		public string GalleryName { get; set; }

		public bool Group { get; set; }

		public string GroupName { get; set; }

		public string GId { get; set; }

		public byte[] thumbnail { get; set; }

		public List<FileVo> Images { get; set; }

		public List<string> PathList { get; set; }

		public DeviceStorageType StorageType { get; set; }

		public string FlashDriveRoot { get; set; }

		public bool Search { get; set; }

		public ICommand ShowFolderCommand { get; set; }

		public ICommand OptionCommand { get; set; }

		public int Index
		{
			get { return this._Index; }
			set
			{
				if (this._Index == value)
				{
					return;
				}
				this._Index = value;
				this.OnPropertyChanged("Index");
			}
		}

		public bool Folder
		{
			get { return this._Folder; }
			set
			{
				if (this._Folder == value)
				{
					return;
				}
				this._Folder = value;
				this.OnPropertyChanged("Folder");
			}
		}

		public string Name
		{
			get { return this._name; }
			set
			{
				if (this._name == value)
				{
					return;
				}
				this._name = value;
				this.OnPropertyChanged("Name");
			}
		}

		public string Id
		{
			get { return this._Id; }
			set
			{
				if (this._Id == value)
				{
					return;
				}
				this._Id = value;
				this.OnPropertyChanged("Id");
			}
		}

		public string ImgUrl
		{
			get { return this._imgUrl; }
			set
			{
				if (this._imgUrl == value)
				{
					return;
				}
				this._imgUrl = value;
				this.OnPropertyChanged("ImgUrl");
			}
		}

		/// <summary>
		/// What an image view shows: the thumbnail bytes (month groups) when there are any, else ImgUrl.
		/// </summary>
		public object ImageSrc
		{
			get { return this.thumbnail != null ? (object)ImageSource.FromStream(() => new MemoryStream(this.thumbnail)) : this.ImgUrl; }
		}

		public string ItemWidth
		{
			get { return this._ItemWidth; }
			set
			{
				if (this._ItemWidth == value)
				{
					return;
				}
				this._ItemWidth = value;
				this.OnPropertyChanged("ItemWidth");
			}
		}

		public string ItemHeight
		{
			get { return this._ItemHeight; }
			set
			{
				if (this._ItemHeight == value)
				{
					return;
				}
				this._ItemHeight = value;
				this.OnPropertyChanged("ItemHeight");
			}
		}

		public string ImageHeight
		{
			get { return this._ImageHeight; }
			set
			{
				if (this._ImageHeight == value)
				{
					return;
				}
				this._ImageHeight = value;
				this.OnPropertyChanged("ImageHeight");
			}
		}

		/// <summary>
		/// As in FileOrFolder, the selection sync runs in OnPropertyChanged only while something
		/// listens, so the pages' object initializers (which set Selected before Id) sync nothing.
		/// </summary>
		public bool Selected
		{
			get { return this._Selected; }
			set
			{
				if (this._Selected == value)
				{
					return;
				}
				this._Selected = value;
				this.OnPropertyChanged("Selected");
			}
		}

		public FileOrFolderSetting()
		{
			this.Images = new List<FileVo>();
			this.ShowFolderCommand = new Command<string>(delegate(string key)
			{
				lock (this.syncLock)
				{
					if (this.IsBusy)
					{
						return;
					}
					this.IsBusy = true;
				}
				try
				{
					if (this.Folder || this.Group)
					{
						this.NavigateToFolder();
					}
					else
					{
						DependencyService.Get<IFileInterface>().OpenFile(this.Id);
					}
				}
				finally
				{
					lock (this.syncLock)
					{
						this.IsBusy = false;
					}
				}
			});
			this.OptionCommand = new Command<string>(async delegate(string key)
			{
				// The root manager (Index 1) alone handles delete; the search page handles info only.
				bool root = this.Index == 1 && string.IsNullOrEmpty(this.GalleryId);
				string[] buttons = this.Search ? new string[] { "Info" } : (root ? new string[] { "Rename", "Info", "Delete" } : new string[] { "Rename", "Info" });
				string action = await App.NavPage.DisplayActionSheet("", "Cancel", "", buttons);
				if (action == "Rename")
				{
					MessagingCenter.Send<FileOrFolderSetting, FileOrFolderSetting>(this, "popRenameDeviceMgr", this);
				}
				else if (action == "Info")
				{
					MessagingCenter.Send<FileOrFolderSetting, FileOrFolderSetting>(this, this.Index == 1 ? "popinfoDeviceMainMgr" : "popinfoDeviceMgr", this);
				}
				else if (action == "Delete")
				{
					MessagingCenter.Send<FileOrFolderSetting, FileOrFolderSetting>(this, "deleteDeviceMgr", this);
				}
			});
		}

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
				if (propertyName == "Selected")
				{
					if (string.IsNullOrEmpty(this.GalleryId))
					{
						this.SyncDeviceSelection();
					}
					else
					{
						this.SyncGallerySelection();
					}
				}
			}
		}

		// The device pages read the stored ResourceVo, so the change is made there and App.ResourceVo
		// takes the same list.
		private void SyncDeviceSelection()
		{
			ResourceVo resourceVo = LocalService.GetResourceVo() ?? App.ResourceVo;
			if (resourceVo.SelectedFiles == null)
			{
				resourceVo.SelectedFiles = new List<FileVo>();
			}
			FileVo fileVo = resourceVo.SelectedFiles.FirstOrDefault<FileVo>((FileVo x) => x.Id == this.Id && x.isFolder == this.Folder);
			if (fileVo == null && this.Selected)
			{
				resourceVo.SelectedFiles.Add(new FileVo() { isFolder = this.Folder, Index = this.Index, Name = this.Name, Id = this.Id, ImgUrl = this.ImgUrl });
			}
			else if (fileVo != null && !this.Selected)
			{
				resourceVo.SelectedFiles.Remove(fileVo);
			}
			LocalService.SetResourceVo(resourceVo);
			App.ResourceVo.SelectedFiles = resourceVo.SelectedFiles;
		}

		private void SyncGallerySelection()
		{
			GalleryVo galleryVo = App.ResourceVo.Galleries.FirstOrDefault<GalleryVo>((GalleryVo x) => x.Name == this.GalleryName && x.GalleryId == this.GalleryId);
			if (galleryVo == null)
			{
				return;
			}
			if (galleryVo.SelectedFiles == null)
			{
				galleryVo.SelectedFiles = new List<FileVo>();
			}
			FileVo fileVo = galleryVo.SelectedFiles.FirstOrDefault<FileVo>((FileVo x) => x.Id == this.Id && x.isFolder == this.Folder);
			if (fileVo == null && this.Selected)
			{
				// Path is the folder the entry sits in, relative to the storage root, as the sync rebuilds it in the cloud.
				fileVo = new FileVo() { Index = this.Index, Id = this.Id, GId = this.GId, isFolder = this.Folder, isGroup = this.Group, Name = this.Name, GroupName = this.GroupName, Path = string.Join("/", (this.PathList ?? new List<string>()).Take(this.Index - 1)), ImgUrl = this.ImgUrl };
				galleryVo.SelectedFiles.Add(fileVo);
				new DataService().AddSelectedFile_Gallery(galleryVo, fileVo);
			}
			else if (fileVo != null && !this.Selected)
			{
				galleryVo.SelectedFiles.Remove(fileVo);
				new DataService().RemoveSelectedFile_Gallery(galleryVo, fileVo);
			}
		}

		/// <summary>
		/// A page at level N shows PathList's first N - 1 entries, so the next level takes those plus
		/// this folder's own name (from Id, as Name may be abbreviated). A month group ("month, year")
		/// opens its folder's files of that month at the same level.
		/// </summary>
		protected async void NavigateToFolder()
		{
			List<string> pathList = (this.PathList ?? new List<string>()).Take(this.Index - 1).ToList();
			Page page;
			if (this.Group)
			{
				string[] monthYear = Utils.GetNameFromPath(this.Id).Split(',');
				int month = Int32.Parse(monthYear.First());
				int year = Int32.Parse(monthYear.Last());
				if (string.IsNullOrEmpty(this.GalleryId))
				{
					page = new FolderSettingPageLevelManager(pathList, this.Index, this.StorageType, year, month, this.FlashDriveRoot);
				}
				else
				{
					page = new FolderSettingPageLevel(this.GalleryId, this.GalleryName, pathList, this.Index, year, month);
				}
			}
			else
			{
				pathList.Add(Utils.GetNameFromPath(this.Id));
				if (string.IsNullOrEmpty(this.GalleryId))
				{
					page = new FolderSettingPageLevelManager(pathList, this.Index + 1, this.StorageType, this.FlashDriveRoot);
				}
				else if (this.Index == 1)
				{
					page = new FolderSettingPageLevelMain(this.GalleryId, this.GalleryName, pathList);
				}
				else
				{
					page = new FolderSettingPageLevel(this.GalleryId, this.GalleryName, pathList, this.Index + 1);
				}
			}
			await App.NavPage.PushAsync(page, true);
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
