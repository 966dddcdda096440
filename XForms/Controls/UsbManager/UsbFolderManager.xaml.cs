/*
 * Lists the attached USB flash drives; tapping one opens the file manager at that drive's root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using static XForms.Classes.Resources;

namespace XForms.Controls.UsbManager
{
    public partial class UsbFolderManager : ContentPage
    {
        public ObservableCollection<FileVo> Drives { get; set; }

        public UsbFolderManager()
        {
            Drives = new ObservableCollection<FileVo>(DependencyService.Get<IFileInterface>().GetAllUsbDir());
            InitializeComponent();
            BindingContext = this;
        }

        // The drives list is level 1, so a drive's root opens as level 2 with an empty PathList under DriveRoot (FileVo.Id).
        async void Drive_OnClicked(object sender, EventArgs e)
        {
            FileVo drive = (FileVo)((Button)sender).BindingContext;
            await App.NavPage.PushAsync(new FolderSettingPageLevelManager(new List<string>(), 2, DeviceStorageType.FlashDrive, drive.Id), true);
        }
    }
}
