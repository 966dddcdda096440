/*
 * Takes or selects a picture through the device's media picker, resolved from the XLabs resolver.
 * TakePicture returns the photo's file, or null when cancelled; SelectPicture leaves the picked
 * file's path in PhotoPath, or an empty string when cancelled.
 */
using System.Threading.Tasks;
using XLabs.Ioc;
using XLabs.Platform.Device;
using XLabs.Platform.Services.Media;

namespace XForms.ViewModel
{
    public class CameraViewModel
    {
        public string PhotoPath { get; set; }

        IMediaPicker MediaPicker
        {
            get { return Resolver.Resolve<IDevice>().MediaPicker; }
        }

        public async Task<MediaFile> TakePicture()
        {
            return await MediaPicker.TakePhotoAsync();
        }

        public async Task SelectPicture()
        {
            var file = await MediaPicker.SelectPhotoAsync();
            PhotoPath = file == null ? string.Empty : file.Path;
        }
    }
}
