// Stand-in for Mono.Android's Android.Content, .Content.PM, .OS, .Runtime, .Widget, .Webkit (and Uri.FromFile):
// intents, contexts, bundles, handlers on the host's main loop, storage folders from the XFORMS_* settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Host;
using Android.OS;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity", JobSchedulerService = "jobscheduler", ConnectivityService = "connectivity";
        public virtual Context ApplicationContext => Host.Host.AppContext;
        public virtual string PackageName => Host.Host.PackageName;
        public virtual Java.IO.File FilesDir => new Java.IO.File(Host.Host.Setting("XFORMS_APPDATA", "data"));
        public virtual void StartActivity(Intent intent) => Host.Host.StartActivity(this, intent, -1);
        public virtual ComponentName StartService(Intent service) => Host.Host.StartService(service);
        public virtual bool StopService(Intent service) => Host.Host.StopService(service.Component?.Type);
        /// <summary>
        /// Only the activity and job scheduler names give a service here; any other name, the
        /// connectivity one included, gives null, while Android returns a ConnectivityManager for
        /// the connectivity name.
        /// </summary>
        public virtual Java.Lang.Object GetSystemService(string name) =>
            name == ActivityService ? new Android.App.ActivityManager() : name == JobSchedulerService ? Host.Host.Jobs : null;
    }

    public class ContextWrapper : Context { }

    public sealed class ComponentName : Java.Lang.Object
    {
        internal readonly Type Type;
        public ComponentName(Context context, Java.Lang.Class cls) { Type = cls.Type; PackageName = context?.PackageName; }
        public ComponentName(Context context, Type type) : this(context, Java.Lang.Class.FromType(type)) { }
        public string PackageName { get; }
        public string ClassName => Type.FullName;
        /// <summary>
        /// Gives package/class, while Android's ComponentName.ToString wraps the same text as
        /// ComponentInfo{package/class}.
        /// </summary>
        public override string ToString() => PackageName + "/" + ClassName;
    }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, GrantWriteUriPermission = 2, ClearTask = 0x8000, ClearTop = 0x4000000, NewTask = 0x10000000, SingleTop = 0x20000000, NoHistory = 0x40000000 }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN", ActionView = "android.intent.action.VIEW", ActionSend = "android.intent.action.SEND",
            ActionSendMultiple = "android.intent.action.SEND_MULTIPLE", ActionChooser = "android.intent.action.CHOOSER", ActionGetContent = "android.intent.action.GET_CONTENT",
            ExtraStream = "android.intent.extra.STREAM", ExtraText = "android.intent.extra.TEXT", ExtraSubject = "android.intent.extra.SUBJECT",
            ExtraIntent = "android.intent.extra.INTENT", ExtraTitle = "android.intent.extra.TITLE";
        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }
        public ComponentName Component { get; set; }
        public ActivityFlags Flags { get; set; }
        public Bundle Extras { get; } = new Bundle();
        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetComponent(ComponentName component) { Component = component; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        Intent Put(string name, object value) { Extras.Put(name, value); return this; }
        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, string[] value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable value) => Put(name, value);
        public Intent PutExtras(Bundle extras) { foreach (var k in extras.KeySet()) Extras.Put(k, extras.Get(k)); return this; }
        public Intent PutParcelableArrayListExtra(string name, IList<IParcelable> value) => Put(name, value);
        public bool HasExtra(string name) => Extras.ContainsKey(name);
        public string GetStringExtra(string name) => Extras.GetString(name);
        public string[] GetStringArrayExtra(string name) => Extras.Get(name) as string[];
        public int GetIntExtra(string name, int defaultValue) => Extras.GetInt(name, defaultValue);
        public long GetLongExtra(string name, long defaultValue) => Extras.Get(name) is long l ? l : defaultValue;
        public bool GetBooleanExtra(string name, bool defaultValue) => Extras.GetBoolean(name, defaultValue);
        public Java.Lang.Object GetParcelableExtra(string name) => Extras.Get(name) as Java.Lang.Object;
        public IList<IParcelable> GetParcelableArrayListExtra(string name) => Extras.Get(name) as IList<IParcelable>;
        public static Intent CreateChooser(Intent target, string title) =>
            new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
        /// <summary>
        /// Lists the action or class, data, type and each extra as key=value, separated by spaces,
        /// unlike Android's "Intent { act=... }" form; a nested intent prints in braces and a list
        /// or array in square brackets.
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string> { Action ?? Component?.ClassName };
            if (Data != null) parts.Add(Data.ToString());
            if (Type != null) parts.Add(Type);
            foreach (var k in Extras.KeySet())
            {
                var v = Extras.Get(k);
                parts.Add(k + "=" + (v is System.Collections.IEnumerable e && !(v is string) ? "[" + string.Join(", ", e.Cast<object>()) + "]" : v is Intent i ? "{" + i + "}" : v));
            }
            return string.Join(" ", parts.Where(p => p != null));
        }
    }

    public class IntentSender : Java.Lang.Object
    {
        public class SendIntentException : Java.Lang.Exception
        {
            public SendIntentException() { }
            public SendIntentException(string message) : base(message) { }
        }
    }

    public interface IDialogInterface
    {
        void Cancel();
        void Dismiss();
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Mcc = 1, Mnc = 2, Locale = 4, Touchscreen = 8, Keyboard = 16, KeyboardHidden = 32, Navigation = 64, Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048 }
}

namespace Android.Net
{
    public partial class Uri : Android.OS.IParcelable
    {
        public static Uri FromFile(Java.IO.File file) => Parse("file://" + file.AbsolutePath);
    }
}

namespace Android.OS
{
    public interface IParcelable { }

    public class Bundle : Java.Lang.Object, IParcelable
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();
        internal void Put(string key, object value) => map[key] = value;
        public object Get(string key) => map.TryGetValue(key, out var v) ? v : null;
        public ICollection<string> KeySet() => map.Keys;
        public bool ContainsKey(string key) => map.ContainsKey(key);
        public void PutString(string key, string value) => Put(key, value);
        public string GetString(string key) => Get(key) as string;
        public void PutInt(string key, int value) => Put(key, value);
        public int GetInt(string key, int defaultValue = 0) => Get(key) is int i ? i : defaultValue;
        public void PutBoolean(string key, bool value) => Put(key, value);
        public bool GetBoolean(string key, bool defaultValue = false) => Get(key) is bool b ? b : defaultValue;
    }

    public sealed class Looper : Java.Lang.Object
    {
        public static Looper MainLooper { get; } = new Looper();
    }

    public class Handler : Java.Lang.Object
    {
        readonly Action<Message> handler;
        public Handler() { }
        /// <summary>
        /// The looper argument is ignored, so every handler posts to the host's main loop, whereas
        /// an Android Handler runs its work on the thread of the looper it was given, or of the
        /// calling thread when none is given.
        /// </summary>
        public Handler(Looper looper) { }
        public Handler(Action<Message> handler) { this.handler = handler; }
        public virtual void HandleMessage(Message msg) => handler?.Invoke(msg);
        public bool Post(Action action) => PostDelayed(action, 0);
        /// <summary>
        /// Returns false only when the host has no main loop; Android returns false when the target
        /// looper is exiting.
        /// </summary>
        public bool PostDelayed(Action action, long delayMillis) { Host.Host.Loop?.Post(action, delayMillis, delayMillis <= 2000); return Host.Host.Loop != null; }
        public bool SendMessage(Message msg) => SendMessageDelayed(msg, 0);
        public bool SendEmptyMessage(int what) => SendMessage(Message.Obtain(this, what));
        public bool SendMessageDelayed(Message msg, long delayMillis) { msg.Target = this; return PostDelayed(() => HandleMessage(msg), delayMillis); }
        public Message ObtainMessage(int what) => Message.Obtain(this, what);
        public Message ObtainMessage(int what, Java.Lang.Object obj) => Message.Obtain(this, what, obj);
    }

    public sealed class Message : Java.Lang.Object, IParcelable
    {
        public int What, Arg1, Arg2;
        public Java.Lang.Object Obj;
        public Handler Target { get; set; }
        public static Message Obtain() => new Message();
        public static Message Obtain(Handler h) => new Message { Target = h };
        public static Message Obtain(Handler h, int what) => new Message { Target = h, What = what };
        public static Message Obtain(Handler h, int what, Java.Lang.Object obj) => new Message { Target = h, What = what, Obj = obj };
        public void SendToTarget() => Target.SendMessage(this);
    }

    public sealed class Messenger : Java.Lang.Object, IParcelable
    {
        readonly Handler target;
        public Messenger(Handler target) { this.target = target; }
        public void Send(Message message) => target.SendMessage(message);
    }

    public static class Environment
    {
        public const string DirectoryDcim = "DCIM", DirectoryDownloads = "Download", DirectoryPictures = "Pictures", DirectoryMovies = "Movies", DirectoryMusic = "Music",
            MediaMounted = "mounted";
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Host.Host.Setting("XFORMS_SD", "sd"));
        public static Java.IO.File DataDirectory => new Java.IO.File(Host.Host.Setting("XFORMS_INTERNAL", "internal"));
        public static Java.IO.File StorageDirectory => new Java.IO.File(Host.Host.Setting("XFORMS_USB", "usb"));
        public static string ExternalStorageState => Directory.Exists(ExternalStorageDirectory.Path) ? MediaMounted : "removed";
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(ExternalStorageDirectory, type);
    }

    public class StatFs : Java.Lang.Object
    {
        readonly DriveInfo drive;
        public StatFs(string path)
        {
            var full = Path.GetFullPath(path).TrimEnd('/') + "/";
            // A path under no ready drive makes First throw InvalidOperationException, where
            // Android's StatFs throws IllegalArgumentException for a path it cannot read.
            drive = DriveInfo.GetDrives().Where(d => { try { return d.IsReady && full.StartsWith(d.RootDirectory.FullName.TrimEnd('/') + "/"); } catch (IOException) { return false; } })
                .OrderByDescending(d => d.RootDirectory.FullName.Length).First();
        }
        public long TotalBytes => drive.TotalSize;
        public long AvailableBytes => drive.AvailableFreeSpace;
        public long FreeBytes => drive.TotalFreeSpace;
    }

    public static class Build
    {
        public static readonly string Manufacturer = "stand-in", Model = "Android stand-in (" + System.Environment.MachineName + ")";
        public static class VERSION { public static readonly string Release = "stand-in"; }
    }
}

namespace Android.Runtime
{
    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;
        internal static bool Raise(Exception e)
        {
            var args = new RaiseThrowableEventArgs(e);
            UnhandledExceptionRaiser?.Invoke(null, args);
            return args.Handled;
        }
        internal static void Reset() => UnhandledExceptionRaiser = null;
    }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception e) { Exception = e; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class ResourceIdManager
    {
        // Resource ids of the app are its own constants here: there are no library resources to renumber.
        public static void UpdateIdValues() { }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        public string Text { get; private set; }
        public ToastLength Duration { get; private set; }
        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast { Text = text, Duration = duration };
        /// <summary>
        /// Only the text is passed on, so Duration has no effect on how long the toast shows,
        /// unlike Android, where Long shows it for longer than Short.
        /// </summary>
        public void Show() => Screen.ShowToast(Text);
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap : Java.Lang.Object
    {
        /// <summary>
        /// This table holds only these extensions; Android's built-in map knows many more, and both
        /// give null for an extension they lack.
        /// </summary>
        static readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif", ["bmp"] = "image/bmp", ["webp"] = "image/webp",
            ["mp4"] = "video/mp4", ["3gp"] = "video/3gpp", ["mkv"] = "video/x-matroska", ["avi"] = "video/avi", ["mov"] = "video/quicktime", ["webm"] = "video/webm",
            ["mp3"] = "audio/mpeg", ["wav"] = "audio/x-wav", ["ogg"] = "audio/ogg", ["m4a"] = "audio/mp4", ["pdf"] = "application/pdf", ["txt"] = "text/plain",
            ["htm"] = "text/html", ["html"] = "text/html", ["xml"] = "text/xml", ["csv"] = "text/comma-separated-values", ["json"] = "application/json",
            ["zip"] = "application/zip", ["apk"] = "application/vnd.android.package-archive", ["doc"] = "application/msword",
            ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document", ["xls"] = "application/vnd.ms-excel",
            ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ["ppt"] = "application/vnd.ms-powerpoint",
            ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        };
        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();
        public string GetMimeTypeFromExtension(string extension) => extension != null && types.TryGetValue(extension.ToLowerInvariant(), out var t) ? t : null;
        public string GetExtensionFromMimeType(string mimeType) => types.FirstOrDefault(p => p.Value == mimeType).Key;
        public static string GetFileExtensionFromUrl(string url) { var e = Path.GetExtension((url ?? "").Split('?', '#')[0]); return e.Length > 0 ? e.Substring(1) : ""; }
    }
}
