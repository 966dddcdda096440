/*
 * Models one cloud gallery entry, file or folder, for a bound view. Its change-notifying setters
 * feed the UI, and setting Selected also keeps App.ResourceVo.SelectedCloudFiles in step.
 * ShowFolderCommand either rebuilds PathList and pushes a ListViewPageLevel through
 * NavigateToListView, or sends a "previewFile" message carrying this item. OptionCommand shows an
 * action sheet, then either shows size and date info or downloads the bytes through the gallery's
 * cloud account on a worker task, saves them through IFileInterface and offers to open the saved
 * file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using XForms;

namespace XForms.Model
{
	public class FileOrFolder : INotifyPropertyChanged
	{
		private bool _Folder;

		private string _name;

		private string _Id;

		private string _imgUrl;

		private int _Index;

		private string _ItemWidth;

		private string _ItemHeight;

		private bool _Selected;

		/// <summary>
		/// Only ShowFolderCommand uses this flag. The finally block clears it when
		/// NavigateToListView reaches its first await, not when navigation ends.
		/// </summary>
		private bool IsBusy;

		private object syncLock = new object();

		public ICommand AddImagesCommand
		{
			get;
			set;
		}

		public string GalleryID
		{
			get;
			set;
		}

		public string GalleryName
		{
			get;
			set;
		}

		public ICommand ShowFolderCommand
		{
			get;
			set;
		}

		/// <summary>
		/// Like the other notifying setters, an unchanged value returns early, so no
		/// PropertyChanged is raised. Index decides how much of PathList is kept and is passed on
		/// as Index + 1. The value -2 selects the pop-then-push branch of NavigateToListView.
		/// </summary>
		public int Index
		{
			get
			{
				return this._Index;
			}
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

		public bool TitleVisible
		{
			get
			{
				return this.Folder;
			}
		}

		public bool Folder
		{
			get
			{
				return this._Folder;
			}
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

		public string FullName
		{
			get;
			set;
		}

		public bool FromRoot
		{
			get;
			set;
		}

		public string Name
		{
			get
			{
				return this._name;
			}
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
			get
			{
				return this._Id;
			}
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

		public byte[] byteArray
		{
			get;
			set;
		}

		public string ImgUrl
		{
			get
			{
				return this._imgUrl;
			}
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

		public string ItemWidth
		{
			get
			{
				return this._ItemWidth;
			}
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
			get
			{
				return this._ItemHeight;
			}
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

		public ICommand OptionCommand
		{
			get;
			set;
		}

		public List<string> PathList
		{
			get;
			set;
		}

		public long? fileSize
		{
			get;
			set;
		}

		public DateTime? LastModified
		{
			get;
			set;
		}

		/// <summary>
		/// Raising PropertyChanged here also adds this item to, or removes it from, the shared
		/// SelectedCloudFiles list in OnPropertyChanged.
		/// </summary>
		public bool Selected
		{
			get
			{
				return this._Selected;
			}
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

		public FileOrFolder()
		{
			// Accepts a key but does nothing.
			this.AddImagesCommand = new Command<string>(delegate(string key)
			{
			});
			this.ShowFolderCommand = new Command<string>(delegate(string key)
			{
				// The check and the set happen together under syncLock, so two overlapping
				// executions cannot both get past it.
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
					if (this.Folder)
					{
						// For folders this keeps the first Index entries of PathList (Index + 1
						// when FromRoot) and appends Name. PathList must not be null here. For
						// example, FromRoot false, Index 1 and ["a","b","c"] gives Take(1) =
						// ["a"], then ["a", Name]. Index -1 with FromRoot false gives Take(-1), an
						// empty list, then [Name].
						if (this.Index >= -1)
						{
							if (this.FromRoot)
							{
								if (this.PathList.Count > this.Index + 1)
								{
									this.PathList = this.PathList.Take<string>(this.Index + 1).ToList<string>();
								}
							}
							else if (this.PathList.Count > this.Index)
							{
								this.PathList = this.PathList.Take<string>(this.Index).ToList<string>();
							}
							if (this.FromRoot)
							{
								if (this.PathList.Count > 0 && this.PathList.Count > this.Index + 1)
								{
									this.PathList.RemoveAt(this.PathList.Count - 1);
								}
							}
							else if (this.PathList.Count > 0 && this.PathList.Count > this.Index)
							{
								this.PathList.RemoveAt(this.PathList.Count - 1);
							}
							this.PathList.Add(this.Name);
							// Name is added a second time only when the list is still short. For
							// example, FromRoot with Index 3 and ["a"] becomes ["a", Name] and
							// then, since 2 < 4, ["a", Name, Name].
							if (this.FromRoot)
							{
								if (this.PathList.Count < this.Index + 1)
								{
									this.PathList.Add(this.Name);
								}
							}
							else if (this.PathList.Count < this.Index)
							{
								this.PathList.Add(this.Name);
							}
						}
						this.NavigateToListView();
					}
					else
					{
						// Files are not navigated to. Subscribers to "previewFile" receive this
						// item as both sender and argument.
						MessagingCenter.Send<FileOrFolder, FileOrFolder>(this, "previewFile", this);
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
				IFileInterface FI = DependencyService.Get<IFileInterface>();
				IProgressInterface PG = DependencyService.Get<IProgressInterface>();
				string action;
				// Folders are offered only "Info", and files also get "Download". Any other
				// answer, including Cancel, does nothing.
				if (this.Folder)
				{
					action = await App.NavPage.DisplayActionSheet("", "Cancel", "", new string[] { "Info" });
				}
				else
				{
					action = await App.NavPage.DisplayActionSheet("", "Cancel", "", new string[] { "Info", "Download" });
				}
				if (action == "Info")
				{
					// string.Concat turns a null fileSize or LastModified into empty text. For
					// example, fileSize 2048 gives "Size: 2048 bytes, Last Modified: " followed by
					// the date.
					FI.ShowDialog(this.FullName, string.Concat("Size: ", this.fileSize, " bytes, Last Modified: ", this.LastModified));
				}
				else if (action == "Download")
				{
					// The download and save run on a worker thread. Awaiting keeps the command
					// running until they finish.
					await Task.Run(delegate()
					{
						PG.showDialog("Process", "Loading....");
						try
						{
						// The gallery is matched on both name and id. Its stored cloud tokens
						// build a security-type account, and DownloadFile(Id) is called on that
						// account.
						GalleryVo galleryVo = App.ResourceVo.Galleries.FirstOrDefault<GalleryVo>((GalleryVo x) => x.Name == this.GalleryName && x.GalleryId == this.GalleryID);
						byte[] fileBytes = (new Cloud.Classes.CloudServicev2(new Cloud.Classes.CloudAccountVo()
						{
							accountType = Cloud.Classes.CloudAccountType.security,
							accountName = galleryVo.Cloud.accountName,
							accountEmail = galleryVo.Cloud.accountEmail,
							accountNote = galleryVo.Cloud.accountNote,
							r_token = galleryVo.Cloud.r_token,
							a_token = galleryVo.Cloud.a_token
						})).DownloadFile(this.Id);
						// The file is saved under FullName. A null or empty path counts as
						// failure.
						string path = FI.DownloadFile(this.FullName, fileBytes);
						if (!string.IsNullOrEmpty(path))
						{
							FI.ShowDialog("success", "download complete.");
							// The prompt is sent to the UI thread and is not awaited, so
							// hideDialog runs without waiting for the user's answer.
							Device.BeginInvokeOnMainThread(async () => {
								if (await App.NavPage.DisplayActionSheet("Open the file?", "Cancel", "", new string[] { "Yes", "No" }) == "Yes")
								{
									FI.OpenFile(path);
								}
							});
						}
						else
						{
							FI.ShowDialog("Error", "process failed, please try again.");
						}
						}
						catch (Exception)
						{
							FI.ShowDialog("Error", "process failed, please try again.");
						}
						PG.hideDialog();
					});
				}
			});
		}

		/// <summary>
		/// Handlers are called only when at least one is attached. The Selected sync sits inside
		/// that check, so it runs only while something listens.
		/// </summary>
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
				if (propertyName == "Selected")
				{
					ResourceVo resourceVo = App.ResourceVo;
					if (resourceVo.SelectedCloudFiles == null)
					{
						resourceVo.SelectedCloudFiles = new List<FileVo>();
					}
					// Entries are matched by Id and folder flag together, so a file and a folder
					// with the same Id stay separate. An existing entry is never added twice.
					FileVo fileVo = resourceVo.SelectedCloudFiles.FirstOrDefault<FileVo>((FileVo x) => x.Id == this.Id && x.isFolder == this.Folder);
					if (fileVo == null)
					{
						if (this.Selected)
						{
							resourceVo.SelectedCloudFiles.Add(new FileVo()
							{
								isFolder = this.Folder,
								Index = this.Index,
								Name = this.Name,
								Id = this.Id,
								ImgUrl = this.ImgUrl
							});
						}
					}
					else if (!this.Selected)
					{
						resourceVo.SelectedCloudFiles.Remove(fileVo);
					}
				}
			}
		}

		/// <summary>
		/// As async void, this returns to the caller at its first await, and the caller cannot
		/// await it.
		/// </summary>
		protected async void NavigateToListView()
		{
			IProgressInterface PG = DependencyService.Get<IProgressInterface>();
			dynamic page = null;
			// Index -2 first pops the current page. It then pushes a page built with Index + 1,
			// which is -1, and true, with no Id or PathList.
			if (this._Index == -2)
			{
				PG.showDialog("Test", "Loading....");
				await App.NavPage.PopAsync();
				PG.hideDialog();
				PG.showDialog("Test", "Loading....");
				// The page is built inside Task.Run, then pushed after the await.
				await Task.Run(delegate()
				{
					page = new ListViewPageLevel(this.GalleryName, this.GalleryID, this.Index + 1, true);
				});
				await App.NavPage.PushAsync(page, true);
				PG.hideDialog();
			}
			else
			{
				PG.showDialog("Test", "Loading....");
				await Task.Run(delegate()
				{
					// The FromRoot case uses the constructor overload that also receives the
					// FromRoot flag.
					if (this.FromRoot)
					{
						page = new ListViewPageLevel(this.GalleryName, this.GalleryID, this.Index + 1, this.Id, this.PathList, this.FromRoot);
					}
					else
					{
						page = new ListViewPageLevel(this.GalleryName, this.GalleryID, this.Index + 1, this.Id, this.PathList);
					}
				});
				await App.NavPage.PushAsync(page, true);
				PG.hideDialog();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
