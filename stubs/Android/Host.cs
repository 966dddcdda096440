// The Android stand-in's launcher: the main loop (one thread with its SynchronizationContext), activity and service
// lifecycles, and the start of the app's [Activity(MainLauncher = true)] activity, as a phone gives them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;

namespace Android.Host
{
    public sealed class MainLoop : SynchronizationContext
    {
        public sealed class Timer
        {
            internal long Due, Seq; internal Action Action; internal bool Waits, Cancelled;
            public void Cancel() => Cancelled = true;
        }

        readonly object gate = new object();
        readonly List<Timer> items = new List<Timer>();
        readonly Thread thread;
        long seq, quietSince = Environment.TickCount64;
        int asyncOps;
        bool busy, stopped, synced = true;

        internal MainLoop()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool OnLoop => Thread.CurrentThread == thread;

        public Timer Post(Action action, long delayMs = 0, bool waits = true)
        {
            var t = new Timer { Action = action, Waits = waits };
            lock (gate)
            {
                t.Due = Environment.TickCount64 + Math.Max(0, delayMs);
                t.Seq = seq++;
                items.Add(t);
                Monitor.PulseAll(gate);
            }
            return t;
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));
        public override void Send(SendOrPostCallback d, object state) { if (OnLoop) d(state); else Host.Run(() => d(state)); }
        /// <summary>
        /// The base SynchronizationContext returns a new instance here, but this stub returns the
        /// loop itself, so a captured copy still posts to the main thread.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
        public override void OperationStarted() => Interlocked.Increment(ref asyncOps);
        public override void OperationCompleted() => Interlocked.Decrement(ref asyncOps);

        void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                Action next = null;
                bool sync = false;
                lock (gate)
                {
                    while (next == null)
                    {
                        if (stopped) return;
                        items.RemoveAll(i => i.Cancelled);
                        long now = Environment.TickCount64;
                        var t = items.Where(i => i.Due <= now).OrderBy(i => i.Due).ThenBy(i => i.Seq).FirstOrDefault();
                        if (t != null) { items.Remove(t); next = t.Action; break; }
                        if (!synced) { synced = sync = true; next = Screen.Sync; break; }
                        long wait = items.Count == 0 ? 1000 : Math.Min(1000, items.Min(i => i.Due) - now);
                        Monitor.Wait(gate, (int)Math.Max(1, wait));
                    }
                    busy = true;
                }
                try { next(); }
                catch (Exception e) { Host.Unhandled(e); }
                lock (gate) { busy = false; if (!sync) synced = false; quietSince = Environment.TickCount64; Monitor.PulseAll(gate); }
            }
        }

        internal bool Idle
        {
            get
            {
                lock (gate)
                {
                    if (stopped) return true;
                    if (busy || !synced || items.Any(i => !i.Cancelled && i.Waits)) return false;
                    if (asyncOps > 0 && !Screen.Waiting) return false;
                    return Environment.TickCount64 - quietSince >= 60;
                }
            }
        }

        internal void Stop()
        {
            lock (gate) { stopped = true; Monitor.PulseAll(gate); }
            if (!OnLoop) thread.Join(5000);
        }
    }

    public static class Host
    {
        static readonly List<Activity> activities = new List<Activity>();
        static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        static int startId;

        internal static MainLoop Loop { get; private set; }
        internal static Android.App.Job.JobScheduler Jobs { get; private set; }
        internal static Context AppContext { get; private set; }
        internal static string PackageName { get; private set; }
        public static Activity CurrentActivity { get { lock (activities) return activities.LastOrDefault(); } }
        public static bool Exited { get; private set; } = true;
        /// <summary>The exception that ended the program (no UnhandledExceptionRaiser handler marked it handled).</summary>
        public static Exception Crash { get; private set; }

        internal static string Setting(string name, string folder)
        {
            var v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".xforms", folder) : v;
        }

        /// <summary>Starts the app as a phone does: its [Activity(MainLauncher = true)] activity, on a new main loop; returns when idle.</summary>
        public static void Start()
        {
            Stop();
            var launcher = FindLauncher();
            foreach (var s in new[] { ("XFORMS_SD", "sd"), ("XFORMS_INTERNAL", "internal"), ("XFORMS_USB", "usb"), ("XFORMS_APPDATA", "data") })
                Directory.CreateDirectory(Setting(s.Item1, s.Item2));
            Screen.Reset();
            Crash = null;
            Exited = false;
            PackageName = launcher.Assembly.GetName().Name.ToLowerInvariant();
            AppContext = new Android.App.Application();
            Jobs = new Android.App.Job.JobScheduler();
            Loop = new MainLoop();
            Loop.Post(() => StartActivity(AppContext, new Intent(AppContext, launcher) { Action = Intent.ActionMain }, -1));
            WaitIdle();
        }

        static Type FindLauncher()
        {
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic));
            var entry = Assembly.GetEntryAssembly();
            if (entry != null) queue = new Queue<Assembly>(new[] { entry }.Concat(queue));
            while (queue.Count > 0)
            {
                var a = queue.Dequeue();
                var n = a.GetName().Name;
                if (!seen.Add(n) || n.StartsWith("System") || n.StartsWith("Microsoft") || n == "netstandard" || n == "mscorlib") continue;
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                var t = types.FirstOrDefault(x => typeof(Activity).IsAssignableFrom(x) && !x.IsAbstract && x.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                if (t != null) return t;
                foreach (var r in a.GetReferencedAssemblies())
                    if (!seen.Contains(r.Name)) try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { }
            }
            throw new InvalidOperationException("No [Activity(MainLauncher = true)] activity in the loaded app assemblies");
        }

        /// <summary>Finishes the activities, stops services, jobs and the main loop. A later Start() is a fresh start (files stay).</summary>
        public static void Stop()
        {
            var loop = Loop;
            if (loop != null)
            {
                try
                {
                    Run(() =>
                    {
                        Jobs.CancelAll();
                        List<Activity> all;
                        lock (activities) { all = activities.ToList(); activities.Clear(); }
                        for (int i = all.Count - 1; i >= 0; i--) { all[i].finishing = true; all[i].Destroy(); }
                        foreach (var s in services.Values.ToList()) s.OnDestroy();
                    });
                }
                catch (Exception) { }
                loop.Stop();
            }
            Loop = null;
            Exited = true;
            lock (activities) activities.Clear();
            services.Clear();
            Android.Runtime.AndroidEnvironment.Reset();
            Screen.Unsubscribe();
            var clear = typeof(Xamarin.Forms.MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingMethodException("MessagingCenter.ClearSubscribers");
            clear.Invoke(clear.IsStatic ? null : Xamarin.Forms.MessagingCenter.Instance, null);
        }

        /// <summary>Runs on the main loop and waits. An exception goes to AndroidEnvironment.UnhandledExceptionRaiser as on a phone; if unhandled the program ends and it is rethrown here.</summary>
        public static void Run(Action action) => Run<object>(() => { action(); return null; });

        public static T Run<T>(Func<T> func)
        {
            var loop = Loop ?? throw new InvalidOperationException("The host is not started");
            if (loop.OnLoop) return func();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                loop.Post(() =>
                {
                    try { result = func(); }
                    catch (Exception e) { error = e; if (!Unhandled(e)) { done.Set(); return; } error = null; }
                    finally { done.Set(); }
                });
                while (!done.Wait(100)) if (Loop != loop) throw new InvalidOperationException("The host stopped", Crash);
            }
            if (error != null) throw new InvalidOperationException("The app died of an unhandled exception", error);
            return result;
        }

        /// <summary>Waits until the main loop has nothing to run (posted work, due timers, async continuations) for a short while.</summary>
        public static bool WaitIdle(int timeoutMs = 10000)
        {
            var loop = Loop;
            if (loop == null) return true;
            if (loop.OnLoop) throw new InvalidOperationException("WaitIdle on the main loop");
            long end = Environment.TickCount64 + timeoutMs;
            while (Environment.TickCount64 < end)
            {
                if (Screen.HasPending && Screen.TakeAnswer(out var answer)) loop.Post(() => Screen.Answer(answer));
                else if (loop.Idle) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        // Returns true when a handler marked it handled; otherwise the program dies, as on a phone.
        internal static bool Unhandled(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            bool handled = false;
            try { handled = Android.Runtime.AndroidEnvironment.Raise(e); }
            catch (Exception inner) { e = inner; }
            if (handled) { Screen.Log.Add("Handled exception: " + e.Message); return true; }
            Screen.Print("FATAL EXCEPTION: " + e);
            Crash = e;
            Exited = true;
            lock (activities) activities.Clear();
            Loop?.Stop();
            Loop = null;
            return false;
        }

        internal static void StartActivity(Context from, Intent intent, int requestCode)
        {
            var caller = from as Activity;
            var type = intent.Component?.Type;
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
            {
                Screen.ShowIntent(intent);
                // An intent without an activity type is shown on the screen and, when a result was
                // asked for, answered at once with Canceled; Android instead opens a matching app,
                // or throws ActivityNotFoundException when none handles the intent.
                if (caller != null && requestCode >= 0) Loop.Post(() => caller.DeliverResult(requestCode, Result.Canceled, null));
                return;
            }
            var a = (Activity)Activator.CreateInstance(type, true);
            a.Intent = intent;
            if (requestCode >= 0) { a.caller = caller; a.requestCode = requestCode; }
            Activity below;
            lock (activities) { below = activities.LastOrDefault(); activities.Add(a); }
            Loop.Post(() =>
            {
                // The covered activity is only paused, while Android also stops an activity that a
                // new full-screen activity hides.
                below?.Pause();
                Screen.Log.Add("Activity: " + a.Title);
                a.Create();
                if (a.finishing) return;
                a.Start();
                if (!a.finishing && CurrentActivity == a) a.Resume();
            });
        }

        internal static void Finish(Activity a)
        {
            if (a.finishing) return;
            a.finishing = true;
            bool last;
            lock (activities) { activities.Remove(a); last = activities.Count == 0; }
            Loop.Post(() =>
            {
                a.Destroy();
                if (a.caller != null && !a.caller.finishing) a.caller.DeliverResult(a.requestCode, a.resultCode, a.resultData);
                var top = CurrentActivity;
                if (top != null && top.created && !top.resumed && !top.finishing) { if (!top.started) top.Start(); top.Resume(); }
                // Finishing the last activity counts as the app exiting here, while Android may
                // keep the process and its services alive.
                if (last && CurrentActivity == null) { Exited = true; Screen.Print("The app has exited."); }
            });
        }

        internal static ComponentName StartService(Intent intent)
        {
            var type = intent.Component.Type;
            int id = ++startId;
            Loop.Post(() => GetService(type).OnStartCommand(intent, 0, id));
            return intent.Component;
        }

        internal static Service GetService(Type type)
        {
            if (services.TryGetValue(type, out var s)) return s;
            services[type] = s = (Service)Activator.CreateInstance(type, true);
            s.OnCreate();
            return s;
        }

        internal static bool StopService(Type type)
        {
            if (type == null || !services.Remove(type, out var s)) return false;
            Loop.Post(s.OnDestroy);
            return true;
        }

        /// <summary>The launcher's REPL: prints the page when idle and reads commands (tap N, type N text, toggle N, pick N item, back, menu, quit).</summary>
        public static int RunConsole(TextReader input, TextWriter output)
        {
            Screen.In = input;
            Screen.Out = TextWriter.Synchronized(output);
            try
            {
                if (Loop == null) Start();
                while (!Exited)
                {
                    long since = Environment.TickCount64;
                    while (!WaitIdle(500) && !Exited && (Screen.Asking || Environment.TickCount64 - since < 30000)) { }
                    if (Exited) break;
                    output.WriteLine(Screen.Render());
                    output.Write(Screen.HasPending ? "answer> " : "> ");
                    output.Flush();
                    var line = input.ReadLine();
                    if (line == null || line.Trim() == "quit") break;
                    string err;
                    try { err = Screen.Do(line); } catch (InvalidOperationException) when (Crash != null) { break; }
                    if (err != null) output.WriteLine(err);
                }
                return Crash == null ? 0 : 1;
            }
            finally
            {
                Stop();
                Screen.In = null;
                Screen.Out = null;
            }
        }
    }
}
