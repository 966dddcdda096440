/*
 * Launcher activity that opens MainActivity and finishes at once; with NoHistory it leaves no
 * entry behind, so Back never returns to it.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace XForms.Droid
{
    [Activity(Label = "PELBEZA File Manager", Icon = "@drawable/icon_1", MainLauncher = true, NoHistory = true)]
    [Preserve(AllMembers = true)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            StartActivity(new Intent(this, typeof(MainActivity)));
            Finish();
        }
    }
}
