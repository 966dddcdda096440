// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init (platform services on the host's main loop, system resources,
// Application.Properties kept in a file in the app's data folder) and FormsApplicationActivity (the app's page on the host screen).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.Host;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }
        public static bool IsInitialized { get; private set; }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new Platform.Android.PlatformServices();
            // The idiom is fixed to Phone here, while Xamarin.Forms on Android picks Tablet or
            // Phone from the device's screen size.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResources>();
            DependencyService.Register<IDeserializer, Platform.Android.Deserializer>();
            Screen.Subscribe();
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsApplicationActivity : global::Android.App.Activity
    {
        Application app;
        bool startSent, paused;

        protected void LoadApplication(Application application)
        {
            app = application;
            Application.Current = application;
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!startSent && app != null) { startSent = true; app.SendStart(); }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (paused) { paused = false; app?.SendResume(); }
        }

        protected override void OnPause()
        {
            paused = true;
            app?.SendSleep();
            base.OnPause();
        }

        public override void OnBackPressed()
        {
            var main = app?.MainPage;
            if (main == null) { base.OnBackPressed(); return; }
            var modals = main.Navigation.ModalStack;
            var menu = (modals.LastOrDefault() ?? main) as FlyoutPage;
            if (menu != null && menu.IsPresented) menu.IsPresented = false;
            else if (modals.Count > 0) { if (!modals.Last().SendBackButtonPressed()) main.Navigation.PopModalAsync(); }
            else if (!main.SendBackButtonPressed()) base.OnBackPressed();
        }
    }

    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => Host.Loop?.OnLoop != true;
        /// <summary>
        /// This is always Light in this stub, while Xamarin.Forms on Android reads the device's
        /// night mode, so a dark system theme is never reported.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;
        public void BeginInvokeOnMainThread(Action action) => Host.Loop?.Post(action);
        public Ticker CreateTicker() => new LoopTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22, NamedSize.Body => 16,
            NamedSize.Caption => 12, NamedSize.Header => 96, NamedSize.Subtitle => 16, NamedSize.Title => 24, _ => 14,
        };
        public Color GetNamedColor(string name) => Color.Default;
        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var r = await new HttpClient().GetAsync(uri, cancellationToken).ConfigureAwait(false);
            return r.IsSuccessStatusCode ? await r.Content.ReadAsStreamAsync().ConfigureAwait(false) : null;
        }
        public IIsolatedStorageFile GetUserStoreForApplication() => new AppStore();
        public void OpenUriAction(Uri uri) => Screen.ShowIntent(new global::Android.Content.Intent(global::Android.Content.Intent.ActionView, global::Android.Net.Uri.Parse(uri.ToString())));
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            long ms = (long)interval.TotalMilliseconds;
            void Tick() { if (callback()) Host.Loop?.Post(Tick, ms, ms <= 2000); }
            Host.Loop?.Post(Tick, ms, ms <= 2000);
        }
        public void QuitApplication() => Host.CurrentActivity?.Finish();
        /// <summary>
        /// No native view is measured here: the request is the constraints capped at 100 by 40,
        /// where Xamarin.Forms asks the view's Android renderer for its measured size.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(Math.Min(widthConstraint, 100), Math.Min(heightConstraint, 40)));
    }

    class LoopTicker : Ticker
    {
        MainLoop.Timer timer;
        protected override void EnableTimer()
        {
            void Tick() { SendSignals(16); if (timer != null) timer = Host.Loop?.Post(Tick, 16, true); }
            timer = Host.Loop?.Post(Tick, 16, true);
        }
        protected override void DisableTimer() { timer?.Cancel(); timer = null; }
    }

    class AppStore : IIsolatedStorageFile
    {
        static string P(string path) => Path.Combine(Host.Setting("XFORMS_APPDATA", "data"), path);
        public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(P(path)); return Task.CompletedTask; }
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(P(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(P(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(P(path))));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(new FileStream(P(path), mode, access));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(P(path), mode, access, share));
    }

    class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// Returns an empty dictionary, so the text styles that Xamarin.Forms on Android provides
        /// under the Device.Styles keys are missing.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    // Application.Properties as JSON in the app's data folder: each value with its type.
    class Deserializer : IDeserializer
    {
        static string FilePath => Path.Combine(Host.Setting("XFORMS_APPDATA", "data"), "PropertyStore.json");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> d = new Dictionary<string, object>();
            if (File.Exists(FilePath))
                foreach (var p in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(FilePath)))
                    d[p.Key] = p.Value[0] == null ? null : JsonSerializer.Deserialize(p.Value[1], Type.GetType(p.Value[0], true));
            return Task.FromResult(d);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            var d = properties.ToDictionary(p => p.Key, p => p.Value == null ? new string[2] : new[] { p.Value.GetType().AssemblyQualifiedName, JsonSerializer.Serialize(p.Value, p.Value.GetType()) });
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(d));
            File.Move(FilePath + ".tmp", FilePath, true);
            return Task.CompletedTask;
        }
    }
}
