/*
 * Shows and updates a native Android progress dialog for shared Xamarin.Forms code, registered
 * through the Dependency attribute as the IProgressInterface implementation. Every method posts
 * its work to the main thread, since Android views can only be changed there. Each show method
 * builds a new dialog into the one progress field, which setDialogMessage, setProgress and
 * hideDialog then act on; they do nothing while it is null.
 */
using System;
using Android.App;
using Android.Runtime;
using Xamarin.Forms;
using static XForms.Classes.Resources;

[assembly: Dependency(typeof(XForms.Droid.Progress))]

namespace XForms.Droid
{
    /// <summary>
    /// Preserve keeps every member through linking, so the dependency lookup can still construct
    /// and call this class.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class Progress : Java.Lang.Object, IProgressInterface
    {
        /// <summary>
        /// Holds the most recently shown dialog; it is replaced on each show call and never reset
        /// to null, so it still points at a dismissed dialog after hideDialog.
        /// </summary>
        ProgressDialog progress;

        public void showDialog(string title, string message, int start, int Count)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Determinate bar from start out of Count: with start 0 and Count 10, a later
                // setProgress(5) fills half the bar.
                progress = new ProgressDialog(Forms.Context)
                {
                    Indeterminate = false,
                    Max = Count,
                    Progress = start
                };
                progress.SetProgressStyle(ProgressDialogStyle.Horizontal);
                progress.SetMessage(message);
                progress.SetCancelable(true);
                progress.Show();
            });
        }

        public void showDialogandPage(string title, string message, string Page)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                progress = new ProgressDialog(Forms.Context)
                {
                    Indeterminate = false
                };
                progress.SetProgressStyle(ProgressDialogStyle.Spinner);
                progress.SetMessage(message);
                progress.SetCancelable(true);
                progress.Show();
                // Only the exact string PageManager navigates; any other value leaves the spinner
                // showing until hideDialog.
                if (Page=="PageManager")
                {
                    FolderSettingPageManager page = new FolderSettingPageManager(DeviceStorageType.Tablet);
                    App.NavPage.PushAsync(page,true);
                    // PushAsync is not awaited, so the spinner is dismissed as soon as the push
                    // starts, not when the page appears.
                    progress.Dismiss();
                }
            });
        }

        public void showDialog(string title, string message)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                progress = new ProgressDialog(Forms.Context)
                {
                    Indeterminate = false
                };
                progress.SetProgressStyle(ProgressDialogStyle.Spinner);
                progress.SetMessage(message);
                progress.SetCancelable(true);
                progress.Show();
            });
        }

        public void showDialogNoCancelable(string title, string message)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                progress = new ProgressDialog(Forms.Context)
                {
                    Indeterminate = false
                };
                progress.SetProgressStyle(ProgressDialogStyle.Spinner);
                progress.SetMessage(message);
                // Unlike showDialog, this dialog cannot be cancelled by the user, so it stays
                // until hideDialog.
                progress.SetCancelable(false);
                progress.Show();
            });
        }

        public void setDialogMessage(string message)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (progress != null)
                {
                    progress.SetMessage(message);
                }
            });
        }

        public void setProgress(int val)
        {
            // Values of zero or less are dropped before posting, so this cannot move the bar back
            // to zero.
            if (val>0)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Exceptions from setting the value are swallowed, so a failed update is lost
                    // without notice.
                    try
                    {
                        if (progress != null)
                        {
                            progress.Progress = val;
                        }
                    }
                    catch (Exception)
                    {

                    }
                });
            }
            
        }

        public void hideDialog()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (progress != null)
                    {
                        progress.Hide();
                        progress.Dismiss();
                    }

                }
                catch (Exception)
                {

                }


            });
        }
    }
}
