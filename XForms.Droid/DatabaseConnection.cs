/*
 * Gives shared code, through DependencyService, a new SQLiteConnection to XForms.db3 on each call,
 * in the app's private files folder, which is created first if missing.
 */
using System.IO;
using SQLite;
using Xamarin.Forms;

[assembly: Dependency(typeof(XForms.Droid.DatabaseConnection))]

namespace XForms.Droid
{
    [Android.Runtime.Preserve(AllMembers = true)]
    public class DatabaseConnection : IDatabaseConnection
    {
        public SQLiteConnection DbConnection()
        {
            var folder = Android.App.Application.Context.FilesDir.AbsolutePath;
            Directory.CreateDirectory(folder);
            return new SQLiteConnection(Path.Combine(folder, "XForms.db3"));
        }
    }
}
