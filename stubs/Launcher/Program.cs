// The phone's launcher (stand-in): starts the Google replacement on 127.0.0.1, points the app at it, and runs the app on the text screen.
using System;
using System.IO;

static class Program
{
    static int Main()
    {
        var port = int.TryParse(Environment.GetEnvironmentVariable("XFORMS_GOOGLE_PORT"), out var p) ? p : 5199;
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".xforms", "google");
        using (var google = GoogleServer.Server.Start(port, data))
        {
            Environment.SetEnvironmentVariable("XFORMS_GOOGLE", google.BaseUrl);
            typeof(XForms.Droid.MainActivity).ToString();
            return Android.Host.Host.RunConsole(Console.In, Console.Out);
        }
    }
}
