// Stand-in for XLabs.Platform: the device (display, network, media picker) and its media types.
// The picker asks the host screen (Android stand-in) for a file path through MediaPicker.Ask; it copies nothing.
using System;
using System.IO;
using System.Threading.Tasks;
using XLabs.Platform.Services;
using XLabs.Platform.Services.Media;

namespace XLabs.Platform.Device
{
    public interface IDisplay { }

    public interface IDevice
    {
        IDisplay Display { get; }
        INetwork Network { get; }
        IMediaPicker MediaPicker { get; }
    }

    public class AndroidDevice : IDevice
    {
        public static IDevice CurrentDevice { get; } = new AndroidDevice();
        public IDisplay Display { get; } = new DeviceDisplay();
        public INetwork Network { get; } = new DeviceNetwork();
        public IMediaPicker MediaPicker { get; } = new MediaPicker();
        class DeviceDisplay : IDisplay { }
        class DeviceNetwork : INetwork { }
    }
}

namespace XLabs.Platform.Services
{
    public interface INetwork { }
}

namespace XLabs.Platform.Services.Media
{
    public class MediaFile
    {
        public MediaFile(string path) { Path = path; }
        public string Path { get; }
        public Stream Source => File.OpenRead(Path);
    }

    public interface IMediaPicker
    {
        Task<MediaFile> TakePhotoAsync();
        Task<MediaFile> SelectPhotoAsync();
    }

    public class MediaPicker : IMediaPicker
    {
        // Set by the host: shows the prompt and returns a file path, or empty when cancelled.
        public static Func<string, string> Ask = Android.Host.Screen.Ask;

        public Task<MediaFile> TakePhotoAsync() => Pick("Camera: path of the photo taken");
        public Task<MediaFile> SelectPhotoAsync() => Pick("Gallery: path of the photo to select");

        static Task<MediaFile> Pick(string prompt)
        {
            var path = Ask?.Invoke(prompt);
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : new MediaFile(path));
        }
    }
}
