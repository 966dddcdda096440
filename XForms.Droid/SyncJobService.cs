/*
 * Runs the background gallery backup for the JobScheduler and reports to MainActivity.
 * OnStartCommand posts the service itself back through the passed Messenger, and OnStartJob stores
 * the job's parameters in current and runs Sync on a pool thread. Sync marks the "SyncTask" status
 * Running, refreshes each selected item's modification time, and loads the bytes of files changed
 * since their last upload. It then syncs each gallery through CloudService and stores Complete or
 * Error. The shared current field keeps a job from being finished twice: OnStopJob clears it, and
 * Sync finishes only if it still holds the same parameters.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.OS;
using Android.Runtime;
using XForms.Classes;
using XForms.DAL;

namespace XForms.Droid
{
    /// <summary>
    /// The backup job: MainActivity starts it with a "messenger" extra and gets it back through
    /// MessageServiceObj; each scheduled run syncs the started galleries that have an account.
    /// </summary>
    [Service(Exported = true, Permission = "android.permission.BIND_JOB_SERVICE")]
    [Preserve(AllMembers = true)]
    public class SyncJobService : JobService
    {
        MainActivity activity;
        JobParameters current;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            var callback = (Messenger)intent.GetParcelableExtra("messenger");
            Message m = Message.Obtain();
            m.What = MainActivity.MessageServiceObj;
            m.Obj = this;
            callback.Send(m);
            // NotSticky: if the process is killed, the system does not restart the service to
            // redeliver this intent.
            return StartCommandResult.NotSticky;
        }

        public void setUiCallback(MainActivity activity)
        {
            this.activity = activity;
        }

        public void ScheduleJob(JobInfo jobInfo)
        {
            var jobScheduler = (JobScheduler)GetSystemService(JobSchedulerService);
            jobScheduler.Schedule(jobInfo);
        }

        public override bool OnStartJob(JobParameters args)
        {
            current = args;
            activity?.OnReceivedStartJob(args);
            Task.Run(() => Sync(args));
            // True means the work goes on in the background task, so the job stays active until
            // JobFinished is called.
            return true;
        }

        public override bool OnStopJob(JobParameters args)
        {
            current = null;
            activity?.OnReceivedStopJob();
            // False asks the system not to reschedule a job it stopped.
            return false;
        }

        public void CallJobFinished()
        {
            // Clearing current before JobFinished makes a second call, from Sync or from the id
            // overload, return early.
            var args = current;
            if (args == null)
                return;
            current = null;
            JobFinished(args, false);
            activity?.OnReceivedStopJob();
        }

        public void CallJobFinished(int jobId)
        {
            if (current != null && current.JobId == jobId)
                CallJobFinished();
        }

        void Sync(JobParameters args)
        {
            var db = new DataService();
            var status = TaskRunStatus.Complete;
            db.SetTaskStatus("SyncTask", TaskRunStatus.Running);
            try
            {
                var FI = Xamarin.Forms.DependencyService.Get<IFileInterface>();
                foreach (var gallery in db.ListAllGallery().Where(g => g.Start && g.Cloud != null))
                {
                    foreach (var f in gallery.SelectedFiles.Where(f => !f.isGroup))
                    {
                        f.LastModified = (f.isFolder ? FI.GetDirectoryInfo(f.Id) : FI.GetFileInfo(f.Id)).LastModified;
                        if (!f.isFolder && f.LastUploaded < f.LastModified)
                            f.byteArray = FI.ReadFile(f.Id);
                    }
                    // A failed gallery marks the run Error, but the loop goes on to the next
                    // gallery.
                    if (!new CloudService(gallery.Cloud).Sync(gallery))
                        status = TaskRunStatus.Error;
                }
            }
            catch (Exception)
            {
                // Any exception ends the remaining galleries; the status is still written below.
                status = TaskRunStatus.Error;
            }
            db.SetTaskStatus("SyncTask", status);
            if (current == args)
                CallJobFinished();
        }
    }
}
