// Stand-in for Mono.Android's Android.App (activities, services, dialogs, ActivityManager) and Android.App.Job
// (JobScheduler runs scheduled jobs on the host's main loop; XFORMS_JOB_PERIOD_MS overrides a periodic job's period).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Host;

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }
    public enum StartCommandResult { Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }
    [Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label, Icon, Theme, Name;
        public bool MainLauncher, NoHistory, Exported;
        public Android.Content.PM.ConfigChanges ConfigurationChanges;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name, Label, Permission;
        public bool Exported, Enabled;
    }

    public class Application : ContextWrapper
    {
        public static Context Context => Host.Host.AppContext;
    }

    public class Activity : ContextWrapper
    {
        internal bool created, started, resumed, finishing;
        internal Activity caller;
        internal int requestCode = -1;
        internal Result resultCode = Result.Canceled;
        internal Intent resultData;
        public Intent Intent { get; set; }
        public bool IsFinishing => finishing;
        public string Title => GetType().GetCustomAttributes(typeof(ActivityAttribute), true).Cast<ActivityAttribute>().FirstOrDefault()?.Label ?? GetType().Name;
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnBackPressed() => Finish();
        public virtual void Finish() => Host.Host.Finish(this);
        public void SetResult(Result resultCode) => SetResult(resultCode, null);
        public void SetResult(Result resultCode, Intent data) { this.resultCode = resultCode; resultData = data; }
        public virtual void StartActivityForResult(Intent intent, int requestCode) => Host.Host.StartActivity(this, intent, requestCode);
        public void RunOnUiThread(Action action) { if (Host.Host.Loop?.OnLoop == true) action(); else Host.Host.Loop?.Post(action); }
        internal void Create() { created = true; OnCreate(null); }
        internal void Start() { started = true; OnStart(); }
        internal void Resume() { resumed = true; OnResume(); }
        internal void Pause() { if (resumed) { resumed = false; OnPause(); } }
        internal void Stop() { Pause(); if (started) { started = false; OnStop(); } }
        internal void Destroy() { Stop(); if (created) { created = false; OnDestroy(); } }
        internal void DeliverResult(int code, Result result, Intent data) => OnActivityResult(code, result, data);
    }

    public class Service : ContextWrapper
    {
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }
        public void StopSelf() => Host.Host.StopService(GetType());
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        internal readonly List<(string text, int which, EventHandler<DialogClickEventArgs> handler)> buttons = new List<(string, int, EventHandler<DialogClickEventArgs>)>();
        internal string title, message;
        internal bool cancelable = true;
        public Dialog(Context context) { }
        public bool IsShowing { get; private set; }
        public void SetTitle(string title) => this.title = title;
        public virtual void SetMessage(string message) { this.message = message; if (IsShowing) Screen.DialogChanged(this); }
        public void SetCancelable(bool flag) => cancelable = flag;
        public virtual void Show() { if (!IsShowing) { IsShowing = true; Screen.ShowDialog(this); } }
        public void Hide() { if (IsShowing) { IsShowing = false; Screen.HideDialog(this); } }
        /// <summary>
        /// Dismiss and Cancel only hide the dialog in this stub; in Android, Hide keeps the window
        /// for a later Show while Dismiss removes it, and Cancel also calls the cancel listener
        /// before dismissing.
        /// </summary>
        public void Dismiss() => Hide();
        public void Cancel() => Hide();
        internal void Click(int i) { var b = buttons[i]; Dismiss(); b.handler?.Invoke(this, new DialogClickEventArgs(b.which)); }
    }

    public class AlertDialog : Dialog
    {
        public AlertDialog(Context context) : base(context) { }

        public class Builder
        {
            readonly AlertDialog dialog;
            public Builder(Context context) { dialog = new AlertDialog(context); }
            public Builder SetTitle(string title) { dialog.title = title; return this; }
            public Builder SetMessage(string message) { dialog.message = message; return this; }
            public Builder SetCancelable(bool cancelable) { dialog.cancelable = cancelable; return this; }
            Builder Button(string text, int which, EventHandler<DialogClickEventArgs> handler) { dialog.buttons.RemoveAll(b => b.which == which); dialog.buttons.Add((text, which, handler)); return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(text, -1, handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(text, -2, handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(text, -3, handler);
            /// <summary>
            /// Create hands back the same dialog on every call, so builder changes made after
            /// Create still reach it; Android's Builder.Create makes a new AlertDialog each time.
            /// </summary>
            public AlertDialog Create() => dialog;
            public AlertDialog Show() { dialog.Show(); return dialog; }
        }
    }

    public enum ProgressDialogStyle { Spinner = 0, Horizontal = 1 }

    public class ProgressDialog : AlertDialog
    {
        int progress;
        public ProgressDialog(Context context) : base(context) { }
        public bool Indeterminate { get; set; }
        public int Max { get; set; } = 100;
        public ProgressDialogStyle Style { get; private set; }
        public int Progress { get => progress; set { progress = value; if (IsShowing) Screen.DialogChanged(this); } }
        public void SetProgressStyle(ProgressDialogStyle style) => Style = style;
        internal string Text => message + (Style == ProgressDialogStyle.Horizontal && !Indeterminate ? " " + progress + "/" + Max : "");
    }

    public class ActivityManager : Java.Lang.Object
    {
        public class MemoryInfo : Java.Lang.Object
        {
            public long TotalMem, AvailMem, Threshold;
            public bool LowMemory;
        }

        public void GetMemoryInfo(MemoryInfo outInfo)
        {
            var kb = File.ReadLines("/proc/meminfo").Select(l => l.Split(':')).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => long.Parse(p[1].Trim().Split(' ')[0]) * 1024);
            outInfo.TotalMem = kb["MemTotal"];
            outInfo.AvailMem = kb.TryGetValue("MemAvailable", out var a) ? a : kb["MemFree"];
            // The low-memory threshold is fixed here at a sixteenth of total memory, so 8 GiB of
            // memory gives 512 MiB; Android takes it from the system's memory settings instead.
            outInfo.Threshold = outInfo.TotalMem / 16;
            outInfo.LowMemory = outInfo.AvailMem < outInfo.Threshold;
        }
    }
}

namespace Android.App.Job
{
    public enum NetworkType { None = 0, Any = 1, Unmetered = 2, NotRoaming = 3, Cellular = 4 }

    public class JobInfo : Java.Lang.Object
    {
        public int Id { get; private set; }
        public ComponentName Service { get; private set; }
        public bool IsPeriodic { get; private set; }
        public long IntervalMillis { get; private set; }
        public long MinLatencyMillis { get; private set; }
        public NetworkType NetworkType { get; private set; }
        public bool IsRequireDeviceIdle { get; private set; }
        public bool IsRequireCharging { get; private set; }
        public bool IsPersisted { get; private set; }
        public override string ToString() => "JobInfo{" + Id + "/" + Service?.ClassName + (IsPeriodic ? " every " + IntervalMillis + "ms" : "") + " net=" + NetworkType + " idle=" + IsRequireDeviceIdle + " charging=" + IsRequireCharging + "}";

        public class Builder
        {
            readonly JobInfo info = new JobInfo();
            public Builder(int jobId, ComponentName jobService) { info.Id = jobId; info.Service = jobService; }
            /// <summary>
            /// The interval is kept as given, whereas Android raises any periodic interval below 15
            /// minutes to 15 minutes.
            /// </summary>
            public Builder SetPeriodic(long intervalMillis) { info.IsPeriodic = true; info.IntervalMillis = intervalMillis; return this; }
            public Builder SetMinimumLatency(long minLatencyMillis) { info.MinLatencyMillis = minLatencyMillis; return this; }
            public Builder SetRequiredNetworkType(NetworkType networkType) { info.NetworkType = networkType; return this; }
            public Builder SetRequiresDeviceIdle(bool requiresDeviceIdle) { info.IsRequireDeviceIdle = requiresDeviceIdle; return this; }
            public Builder SetRequiresCharging(bool requiresCharging) { info.IsRequireCharging = requiresCharging; return this; }
            public Builder SetPersisted(bool isPersisted) { info.IsPersisted = isPersisted; return this; }
            /// <summary>
            /// Build accepts any combination of settings here, while Android's Build throws
            /// IllegalArgumentException for some of them, such as a periodic job that also set a
            /// minimum latency.
            /// </summary>
            public JobInfo Build() { var i = info; return new JobInfo { Id = i.Id, Service = i.Service, IsPeriodic = i.IsPeriodic, IntervalMillis = i.IntervalMillis, MinLatencyMillis = i.MinLatencyMillis, NetworkType = i.NetworkType, IsRequireDeviceIdle = i.IsRequireDeviceIdle, IsRequireCharging = i.IsRequireCharging, IsPersisted = i.IsPersisted }; }
        }
    }

    public class JobParameters : Java.Lang.Object
    {
        internal JobParameters(int jobId) { JobId = jobId; }
        public int JobId { get; }
    }

    public abstract class JobService : Service
    {
        public abstract bool OnStartJob(JobParameters @params);
        public abstract bool OnStopJob(JobParameters @params);
        public void JobFinished(JobParameters @params, bool wantsReschedule) => Host.Host.Jobs?.Finished(@params, wantsReschedule);
    }

    // The stand-in device is always plugged in, idle when asked and on an unmetered network, so a job's constraints hold.
    public class JobScheduler : Java.Lang.Object
    {
        public const int ResultSuccess = 1, ResultFailure = 0;
        class Job { public JobInfo Info; public MainLoop.Timer Timer; public JobParameters Running; }
        readonly Dictionary<int, Job> jobs = new Dictionary<int, Job>();

        public IList<JobInfo> AllPendingJobs { get { lock (jobs) return jobs.Values.Select(j => j.Info).ToList(); } }
        public JobInfo GetPendingJob(int jobId) { lock (jobs) return jobs.TryGetValue(jobId, out var j) ? j.Info : null; }

        public int Schedule(JobInfo job)
        {
            Cancel(job.Id);
            var j = new Job { Info = job };
            lock (jobs) jobs[job.Id] = j;
            Arm(j, job.IsPeriodic ? Period(job) : job.MinLatencyMillis);
            Screen.Print("Job scheduled: " + job);
            return ResultSuccess;
        }

        static long Period(JobInfo job) => long.TryParse(System.Environment.GetEnvironmentVariable("XFORMS_JOB_PERIOD_MS"), out var p) && p > 0 ? p : job.IntervalMillis;

        void Arm(Job j, long delay) => j.Timer = Host.Host.Loop?.Post(() => Run(j), delay, false);

        void Run(Job j)
        {
            lock (jobs) if (!jobs.TryGetValue(j.Info.Id, out var cur) || cur != j) return;
            if (j.Info.IsPeriodic) Arm(j, Period(j.Info));
            if (j.Running != null) return;
            var svc = (JobService)Host.Host.GetService(j.Info.Service.Type);
            var p = j.Running = new JobParameters(j.Info.Id);
            Screen.Log.Add("Job started: " + j.Info.Id);
            if (!svc.OnStartJob(p)) Finished(p, false);
        }

        internal void Finished(JobParameters p, bool reschedule)
        {
            Job j;
            lock (jobs) if (!jobs.TryGetValue(p.JobId, out j) || j.Running != p) return;
            j.Running = null;
            Screen.Log.Add("Job finished: " + p.JobId);
            if (!j.Info.IsPeriodic)
            {
                // A rescheduled one-off job waits the larger of its minimum latency and 30
                // seconds, the same on every retry; Android's default backoff starts at 30 seconds
                // and doubles with each retry.
                if (reschedule) Arm(j, Math.Max(j.Info.MinLatencyMillis, 30000));
                else lock (jobs) jobs.Remove(p.JobId);
            }
        }

        public void Cancel(int jobId)
        {
            Job j;
            lock (jobs) { if (!jobs.TryGetValue(jobId, out j)) return; jobs.Remove(jobId); }
            j.Timer?.Cancel();
            Screen.Log.Add("Job cancelled: " + jobId);
            if (j.Running != null) { var p = j.Running; j.Running = null; ((JobService)Host.Host.GetService(j.Info.Service.Type)).OnStopJob(p); }
        }

        public void CancelAll() { foreach (var id in AllPendingJobs.Select(i => i.Id).ToList()) Cancel(id); }
    }
}
