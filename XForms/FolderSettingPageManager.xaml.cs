/*
 * Shows the top-level folders of the SD card or internal storage in a popup page and lets the user
 * create, rename, delete and inspect them. Either constructor fills FileOrFolderSettings through
 * LoadTask, which asks IFileInterface for directory paths and turns each into a bound item on the
 * UI thread. Item menus elsewhere talk to the page through MessagingCenter messages;
 * SubscribeMessages registers handlers that open the rename and info popups or delete a folder.
 * OnDisappearing removes those handlers and sets _disappearing, which stops loading loops and
 * tells OnAppearing to register the handlers again. Create and rename run from popup buttons;
 * creating reloads the whole list, renaming patches the matching item in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XForms.Classes;
using static XForms.Classes.Resources;

namespace XForms
{
    public partial class FolderSettingPageManager : FormsPopup.PopupPage
    {
        /// <summary>
        /// Counts items added to FileOrFolderSettings by LoadTask and refreshScreen; it is only
        /// ever incremented, never reset, so a reload keeps counting on top of the earlier total.
        /// </summary>
        private int LoadItemCount;
        private int TotalFilesCount;
        public ObservableCollection<Model.FileOrFolderSetting> FileOrFolderSettings { get; set; }
        /// <summary>
        /// Passed as the current directory to every IFileInterface exists, create and rename call;
        /// nothing in this page adds to it, so those calls always receive an empty list.
        /// </summary>
        public List<string> PathList { get; set; }
        /// <summary>
        /// Set true while LoadTask builds the list and false once the UI-thread work has been
        /// queued.
        /// </summary>
        private bool _IsBusy = false;
        /// <summary>
        /// True between OnDisappearing and the next OnAppearing; loading loops and refreshScreen
        /// check it to stop filling the list of a page that has gone.
        /// </summary>
        private bool _disappearing = false;
        private bool _loadcomplete = false;
        private XForms.Classes.Resources.DeviceStorageType _deviceStorageType;
        XForms.ViewModel.CameraViewModel cameraOps;
        #region Constructors
        public FolderSettingPageManager(XForms.Classes.Resources.DeviceStorageType deviceStorageType)
        {
            // Shows a progress dialog; LoadTask hides it once it starts, so it stays up only until
            // the background load begins.
            DependencyService.Get<IProgressInterface>().showDialog("Test", "Loading....");
            PathList = new List<string>();
            FileOrFolderSettings = new ObservableCollection<Model.FileOrFolderSetting>();
            _deviceStorageType = deviceStorageType;
            InitializeComponent();
            this.BindingContext = this;

            if (_deviceStorageType == Classes.Resources.DeviceStorageType.SD)
            {
                breadcrumbs.Text = "Device Storage(SD card)";
            }
            else if (_deviceStorageType == Classes.Resources.DeviceStorageType.Internal)
            {
                breadcrumbs.Text = "Device Storage(Internal)";
            }
            cameraOps = new XForms.ViewModel.CameraViewModel();
           
             // LoadData runs the load on a thread pool thread and is not awaited, so the
             // constructor returns before the list is filled.
             LoadData();
              SubscribeMessages();
        }
        /// <summary>
        /// Variant that shows no progress dialog and does all setup inside a UI-thread callback, so
        /// LoadTask runs on the UI thread here rather than in the background.
        /// </summary>
        public FolderSettingPageManager(XForms.Classes.Resources.DeviceStorageType deviceStorageType,bool task)
        {
            DependencyService.Get<IProgressInterface>();
            PathList = new List<string>();
            FileOrFolderSettings = new ObservableCollection<Model.FileOrFolderSetting>();
            _deviceStorageType = deviceStorageType;
            InitializeComponent();
            this.BindingContext = this;
            Device.BeginInvokeOnMainThread(() =>
            {
                // If the parent page has no content yet, ReInitialize runs before the breadcrumb
                // text is set and the list is loaded.
                if (this.getPopupPageInitializer().ParentPage.Content == null)
                {
                    ReInitialize();
                }
                if (_deviceStorageType == Classes.Resources.DeviceStorageType.SD)
                {
                    breadcrumbs.Text = "Device Storage(SD card)";
                }
                else if (_deviceStorageType == Classes.Resources.DeviceStorageType.Internal)
                {
                    breadcrumbs.Text = "Device Storage(Internal)";
                }
                cameraOps = new XForms.ViewModel.CameraViewModel();

                LoadTask();
                SubscribeMessages();
            });
          
        }
        #endregion
        /// <summary>
        /// Handlers are registered again only after OnDisappearing removed them, so a page shown
        /// for the first time keeps the set registered by its constructor instead of gaining a
        /// second copy.
        /// </summary>
        protected override void OnAppearing()
        {
            if (_disappearing)
                SubscribeMessages();
            _disappearing = false;
        }
        protected override void OnDisappearing()
        {
            // The flag is set before unsubscribing so any loop still running in LoadTask breaks at
            // its next item.
            _disappearing = true;
            Xamarin.Forms.MessagingCenter.Unsubscribe<Model.FileOrFolderSetting, Model.FileOrFolderSetting>(this, "deleteDeviceMgr");
            Xamarin.Forms.MessagingCenter.Unsubscribe<Model.FileOrFolderSetting, Model.FileOrFolderSetting>(this, "popRenameDeviceMgr");
            Xamarin.Forms.MessagingCenter.Unsubscribe<Model.FileOrFolderSetting, Model.FileOrFolderSetting>(this, "popinfoDeviceMainMgr");
            base.OnDisappearing();
            // Forces a garbage collection each time the page leaves the screen.
            GC.Collect();
        }

        /// <summary>
        /// Takes the text after the last slash, e.g. "/root/Music" gives "Music"; a path ending in
        /// a slash gives an empty name.
        /// </summary>
        private string GetNameFromPath(string path)
        {
            return path.Split(new string[] { "/" }, StringSplitOptions.None).Last();
        }
        /// <summary>
        /// Runs SubscribeMessages on a thread pool thread and awaits it.
        /// </summary>
        private async void SubscribeMessagesAsync()
        {
           await Task.Run(() =>
            {
                SubscribeMessages();
            });
            
        }
        /// <summary>
        /// Registers three handlers keyed by message name with this page as subscriber; each
        /// handler acts only on messages whose Index is 1.
        /// </summary>
        private void SubscribeMessages()
        {
            //-----------------FOLDER Delete------------
            Xamarin.Forms.MessagingCenter.Subscribe<Model.FileOrFolderSetting,Model.FileOrFolderSetting>(this, "deleteDeviceMgr", async (sender, arg) =>
            {
                // Index 1 marks items created by this page's loaders, so messages carrying other
                // Index values are ignored.
                if (arg.Index == 1)
                {
                    IFileInterface FI = DependencyService.Get<IFileInterface>();
                    // Cancel or dismissing the sheet matches neither branch, so nothing is
                    // deleted.
                    string firstAction = await App.NavPage.DisplayActionSheet("", "Cancel", "", "Move it to Recycle Bin", "Delete the files Permanently");
                    if (firstAction == "Delete the files Permanently")
                    {


                        // The second argument selects permanent deletion here and a move to the
                        // recycle bin in the other branch.
                        FI.DeleteFolder(arg.Id, true);

                        // Removes the first folder item with the same Id; if none matches, Remove
                        // gets null and the collection is left as it was.
                        FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == arg.Id && x.Folder == true));

                    }

                    else if (firstAction == "Move it to Recycle Bin")
                    {

                        FI.DeleteFolder(arg.Id, false);

                        FileOrFolderSettings.Remove(FileOrFolderSettings.FirstOrDefault(x => x.Id == arg.Id && x.Folder == true));

                    }
                }
            });
            // Marks on App that this page's handlers are registered.
            App.isFolderManagerRegistered = true;
            //-----------------FOLDER RENAME---------------
            Xamarin.Forms.MessagingCenter.Subscribe<Model.FileOrFolderSetting, Model.FileOrFolderSetting>(this, "popRenameDeviceMgr", (sender, arg) =>
            {
                if (arg.Index == 1)
                {
                    // The old name is kept in fName so popRenameOk_OnClicked can find the item to
                    // rename, while the entry starts with the same text for editing.
                    fName.Text = arg.Name;
                    folderNameEntry_.Text = arg.Name;
                    // Stores the bool as "True" or "False", the exact strings
                    // popRenameOk_OnClicked compares against.
                    isFolder.Text = arg.Folder.ToString();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        popup2.Show();
                    });
                }
            });
            //---------------------Folder info--------------
            Xamarin.Forms.MessagingCenter.Subscribe<Model.FileOrFolderSetting, Model.FileOrFolderSetting>(this, "popinfoDeviceMainMgr", (sender, arg) =>
            {
                IFileInterface FI = DependencyService.Get<IFileInterface>();

                FileVo fileVo;

                // Folder and file lookups use different IFileInterface calls, chosen by the item's
                // Folder flag.
                if (arg.Folder == true)
                {
                    fileVo = FI.GetDirectoryInfo(arg.Id);
                }
                else
                {
                    fileVo = FI.GetFileInfo(arg.Id);
                }

                if (arg.Index == 1)
                {
                    info_Name.Text = fileVo.Name;
                    // Folders show an empty size; a file of 2048 bytes shows "2048 bytes".
                    info_Size.Text = arg.Folder == true ? "" : fileVo.Size.ToString() + " bytes";
                    info_Lastmodified.Text = fileVo.LastModified.ToString();
                    info_Path.Text = fileVo.Id;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        popup3.Show();
                    });
                }
            });

        }
        /// <summary>
        /// Builds the whole folder list from scratch: clear, fetch paths for the chosen storage,
        /// drop one path, then add one item per remaining path on the UI thread.
        /// </summary>
        private void LoadTask()
        {
            string[] AllDirectories = new string[0];

            Device.BeginInvokeOnMainThread(() =>
            {
                // Clearing is queued on the UI thread ahead of the add callback, so the old items
                // are gone before new ones arrive.
                FileOrFolderSettings.Clear();
            });
            DependencyService.Get<IProgressInterface>().hideDialog();
            List<Model.FileOrFolderSetting> LoadFoldersOnly = new List<Model.FileOrFolderSetting>();
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            if (_deviceStorageType == Classes.Resources.DeviceStorageType.SD)
            {
                AllDirectories = FI.GetAllDirectories();
            }
            else if (_deviceStorageType == Classes.Resources.DeviceStorageType.Internal)
            {
                AllDirectories = FI.GetAllInternalDirectories();
            }
            // Paths are compared with the root plus a trailing slash, so "/root/" + "Music" and
            // the directory path "/root/Music" line up.
            var rootPath = FI.GetRoot() + "/";
            string[] removeList = { rootPath + ".Sky_thumb" };
            // Removes the path equal to the root plus ".Sky_thumb"; Except also drops duplicate
            // paths, since it returns distinct items.
            AllDirectories = AllDirectories.Except(removeList).ToArray();
            var length = AllDirectories.Count();
            _IsBusy = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (_deviceStorageType == Classes.Resources.DeviceStorageType.SD)
                {
                    // Strips the root and compares lower case, so "/root/DCIM" becomes "dcim" and
                    // counts as one of the six folders listed first on SD storage.
                    var matches = AllDirectories.Where((x) => ((x.Replace(rootPath, "")).ToLower() == "recycle bin" || (x.Replace(rootPath, "")).ToLower() == "dcim" || (x.Replace(rootPath, "")).ToLower() == "download" || (x.Replace(rootPath, "")).ToLower() == "pictures" || (x.Replace(rootPath, "")).ToLower() == "movies" || (x.Replace(rootPath, "")).ToLower() == "music"));

                    if (matches.Count() != 0)
                    {
                        // These listed folders are added before all others and this loop does not
                        // check _disappearing.
                        foreach (string directory in matches)
                        {

                            Model.FileOrFolderSetting fileOrFolder = new Model.FileOrFolderSetting
                            {
                                Index = 1,
                                Folder = true,
                                Name = GetNameFromPath(directory),
                                Id = directory,
                                ImgUrl = XForms.Classes.Utils.GetImageUrlFromName(GetNameFromPath(directory)),
                                PathList = new List<string>(),
                                ItemWidth = "80",
                                ItemHeight = "120",
                                StorageType = Classes.Resources.DeviceStorageType.SD
                            };


                            FileOrFolderSettings.Add(fileOrFolder);

                            LoadItemCount++;

                        }


                    }

                    // Adds every other SD directory after the listed ones, in the order the file
                    // interface returned them, stopping early if the page disappears.
                    foreach (string directory in AllDirectories.Except(matches))
                    {
                        if (_disappearing)
                        {
                            break;
                        }

                        Model.FileOrFolderSetting fileOrFolder = new Model.FileOrFolderSetting
                        {
                            Index = 1,
                            Folder = true,
                            Name = GetNameFromPath(directory),
                            Id = directory,
                            ImgUrl = XForms.Classes.Utils.GetImageUrlFromName(GetNameFromPath(directory)),
                            PathList = new List<string>(),
                            ItemWidth = "80",
                            ItemHeight = "120",
                            StorageType = Classes.Resources.DeviceStorageType.SD
                        };

                        FileOrFolderSettings.Add(fileOrFolder);

                        LoadItemCount++;

                    }
                }
                else if (_deviceStorageType == Classes.Resources.DeviceStorageType.Internal)
                {
                    // Internal storage has no folders listed first; directories appear in the
                    // returned order.
                    foreach (string directory in AllDirectories)
                    {
                        if (_disappearing)
                        {
                            break;
                        }

                        // Same item shape as the SD branch except StorageType, which tells later
                        // operations which storage the item belongs to.
                        Model.FileOrFolderSetting fileOrFolder = new Model.FileOrFolderSetting
                        {
                            Index = 1,
                            Folder = true,
                            Name = GetNameFromPath(directory),
                            Id = directory,
                            ImgUrl = XForms.Classes.Utils.GetImageUrlFromName(GetNameFromPath(directory)),
                            PathList = new List<string>(),
                            ItemWidth = "80",
                            ItemHeight = "120",
                            StorageType = Classes.Resources.DeviceStorageType.Internal
                        };

                        FileOrFolderSettings.Add(fileOrFolder);

                        LoadItemCount++;

                    }
                }

            });
            _IsBusy = false;


        }
        /// <summary>
        /// Fire-and-forget wrapper: Load runs on the thread pool and any caller continues at once.
        /// </summary>
        private async void LoadData()
        {

            await Task.Run(() =>
            {
                return Load();
            });
        }

        /// <summary>
        /// Calls LoadTask synchronously inside an async method, so the returned task is already
        /// complete when Task.Run gets it.
        /// </summary>
        async Task Load()
        {
            
            LoadTask();


        }

        /// <summary>
        /// Appends a prepared list to the collection on the UI thread; if the page has disappeared,
        /// it clears the collection and sets it to null instead.
        /// </summary>
        private void refreshScreen(List<Model.FileOrFolderSetting> lst, int startLoadItemCount)
        {
            if (_disappearing)
            {
                FileOrFolderSettings.Clear();
                FileOrFolderSettings = null;
                return;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                foreach (Model.FileOrFolderSetting fileOrFolder in lst)
                {

                    FileOrFolderSettings.Add(fileOrFolder);
                    LoadItemCount++;

                }
                // Forces a full collection of every generation after each batch is added.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            });


        }
        #region event
        private async void btnAdd_OnClicked(object sender, EventArgs e)
        {
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            // Called before the action sheet appears; its result is not used here.
            LocalService.GetResourceVo();

            // Only "Create Folder" opens popup1; Cancel or dismissing does nothing.
            string firstAction = await App.NavPage.DisplayActionSheet("", "Cancel", "", "Create Folder");
            if (firstAction == "Create Folder")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    popup1.Show();
                });

            }

        }
        private void popCancel_OnClicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup1.Hide();
            });

        }
        private void popOk_OnClicked(object sender, EventArgs e)
        {
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            // Whitespace-only names pass this check because it does not trim.
            if (string.IsNullOrEmpty(folderNameEntry.Text))
            {
                messageLabel.Text = "Name is empty.";
                return;
            }
            // The existence check uses the trimmed name, while CreateFolder below receives the
            // text as typed.
            if (FI.IsFolderExists(folderNameEntry.Text.Trim(), PathList, _deviceStorageType))
            {
                {
                    messageLabel.Text = "Folder name exists in current directory.";
                    return;
                }
            }


            if (FI.CreateFolder(folderNameEntry.Text, PathList, _deviceStorageType))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    popup1.Hide();
                });
                // On success the popup closes and the whole list is reloaded, so the new folder
                // appears in its sorted place.
                LoadData();
            }
            else
            {
                messageLabel.Text = "Folder create failed.";
            }

        }
        private void popRenameOk_OnClicked(object sender, EventArgs e)
        {
            IFileInterface FI = DependencyService.Get<IFileInterface>();
            if (string.IsNullOrEmpty(folderNameEntry_.Text))
            {
                messageLabel_.Text = "Name is empty.";
                return;
            }
            // The isFolder text chooses folder or file rules; any other text skips both checks and
            // falls through to "Rename failed."
            if ((isFolder.Text == "True") && (FI.IsFolderExists(folderNameEntry_.Text.Trim(), PathList, _deviceStorageType)))
            {
                messageLabel_.Text = "Same folder name.";
                return;
            }
            if ((isFolder.Text == "False") && (FI.IsFileExists(folderNameEntry_.Text.Trim(), PathList, _deviceStorageType)))
            {
                messageLabel_.Text = "Same file name.";
                return;
            }

            // RenameFolder only runs when the item is a folder, because the && stops evaluation
            // when the first test fails.
            if (isFolder.Text == "True" && FI.RenameFolder(fName.Text, folderNameEntry_.Text.Trim(), PathList, _deviceStorageType))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    popup2.Hide();
                });
                // Info is read back by the new name so the item's Id holds the renamed path.
                FileVo fileVo = FI.GetDirectoryInfo(folderNameEntry_.Text.Trim(), PathList);

                // Finds the item by its old name; if two folders share it, only the first is
                // updated.
                var fileOrFolder = FileOrFolderSettings.FirstOrDefault(x => x.Name == fName.Text && x.Folder == true);
                if (fileOrFolder != null)
                {
                    fileOrFolder.Id = fileVo.Id;
                    fileOrFolder.Name = folderNameEntry_.Text.Trim();
                }

            }
            else if (isFolder.Text == "False" && FI.RenameFile(fName.Text, folderNameEntry_.Text.Trim(), PathList, _deviceStorageType))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    popup2.Hide();
                });
                FileVo fileVo = FI.GetFileInfo(folderNameEntry_.Text.Trim(), PathList);

                var fileOrFolder = FileOrFolderSettings.FirstOrDefault(x => x.Name == fName.Text && x.Folder == false);
                if (fileOrFolder != null)
                {
                    fileOrFolder.Id = fileVo.Id;
                    fileOrFolder.Name = folderNameEntry_.Text.Trim();
                }

            }
            else
            {
                // Reached when the rename call returns false or isFolder holds neither expected
                // string; popup2 stays open showing the message.
                messageLabel_.Text = "Rename failed.";
                return;
            }
            // Hides popup2 once more after either successful branch.
            Device.BeginInvokeOnMainThread(() =>
            {
                popup2.Hide();
            });

        }
        private void popRenameCancel_OnClicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup2.Hide();
            });

        }
        private void popInfoMain_OnClick(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup3.Hide();
            });
        }
        /// <summary>
        /// Tapping popup3 closes it just as its button does.
        /// </summary>
        private void Popup3_Tapped(object sender, FormsPopup.PopupTappedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                popup3.Hide();
            });
        }
        /// <summary>
        /// Adds a bare item whose name and Id come from the current count; with 3 items it gets
        /// Name "f 3" and Id "13".
        /// </summary>
        private void Button_OnClicked(object sender, System.EventArgs e)
        {
            Model.FileOrFolderSetting fileOrFolder = new Model.FileOrFolderSetting
            {
                Index = 1,
                Name = "f " + FileOrFolderSettings.Count,
                Id = (10 + FileOrFolderSettings.Count).ToString()
            };

            FileOrFolderSettings.Add(fileOrFolder);
        }

        /// <summary>
        /// Leaves back button handling to the base popup page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {          

            return base.OnBackButtonPressed();
          
        }
        #endregion


    }
}
