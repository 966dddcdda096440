// Test base: each test starts the app as the launcher does (SplashActivity, MainActivity, the real App) on
// temporary storage, and acts on the real pages through the host's main loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Host;
using Xamarin.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace XForms.Tests
{
    public abstract class AppTest : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "xft-" + Guid.NewGuid().ToString("N"));
        GoogleServer.Server google;

        protected string Sd => Path.Combine(Root, "sd");
        protected string Usb => Path.Combine(Root, "usb");
        protected string AppData => Path.Combine(Root, "data");

        protected AppTest()
        {
            foreach (var (name, folder) in new[] { ("XFORMS_SD", "sd"), ("XFORMS_INTERNAL", "internal"), ("XFORMS_USB", "usb"), ("XFORMS_APPDATA", "data") })
                Environment.SetEnvironmentVariable(name, Path.Combine(Root, folder));
            Environment.SetEnvironmentVariable("XFORMS_GOOGLE", null);
            Environment.SetEnvironmentVariable("XFORMS_JOB_PERIOD_MS", null);
        }

        /// <summary>Starts the Google replacement on 127.0.0.1 and points the app at it.</summary>
        protected GoogleServer.Server Google()
        {
            google = GoogleServer.Server.Start(0, Path.Combine(Root, "google"));
            Environment.SetEnvironmentVariable("XFORMS_GOOGLE", google.BaseUrl);
            return google;
        }

        protected void Start() { System.Reflection.Assembly.Load(typeof(XForms.Droid.SplashActivity).Assembly.GetName()); Host.Start(); }

        protected void Idle() => Check(Host.WaitIdle(20000), "the main loop did not go idle");

        /// <summary>Makes a page on the main loop and pushes it on the app's navigation page (what a home tile does).</summary>
        protected T Open<T>(Func<T> make) where T : Page
        {
            var page = Host.Run(() => { var p = make(); App.NavPage.PushAsync(p); return p; });
            Idle();
            return page;
        }

        protected void OnLoop(Action action) { Host.Run(action); Idle(); }

        protected T OnLoop<T>(Func<T> func) { var r = Host.Run(func); Idle(); return r; }

        /// <summary>Answers the next action sheet, alert, prompt or dialog.</summary>
        protected void Answer(params string[] answers) { foreach (var a in answers) Screen.Answers.Enqueue(a); }

        protected static IEnumerable<Element> Views(Element e) =>
            new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Views));

        protected static T Named<T>(Page page, string name) where T : Element => page.FindByName<T>(name);

        /// <summary>Clicks the button with this text (or x:Name) on the page, popups included.</summary>
        protected void Click(Page page, string text)
        {
            var button = Host.Run(() => Views(page).OfType<Button>().FirstOrDefault(b => b.Text == text || b.StyleId == text));
            Check(button != null, "no button " + text);
            OnLoop(() => button.SendClicked());
        }

        protected void Type(Entry entry, string text) => OnLoop(() => entry.Text = text);

        protected static void Check(bool ok, string what) { if (!ok) throw new Xunit.Sdk.XunitException(what); }

        public virtual void Dispose()
        {
            Host.Stop();
            google?.Dispose();
            Environment.SetEnvironmentVariable("XFORMS_GOOGLE", null);
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
