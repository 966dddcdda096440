/*
 * Shows whether the background sync job is running and lets the user reschedule, stop or cancel it
 * through the platform's IFileInterface service, which is fetched from DependencyService on every
 * call. Each action calls the service first and then refresh. refresh asks the service for the job
 * status and writes "Started" or "Stopped" into the Status label, so the label shows the state
 * after the action.
 */
using System;
using PCLStorage;
using Xamarin.Forms;

namespace XForms
{
    public partial class SettingPage : ContentPage
    {
        public SettingPage()
        {
            InitializeComponent();
            // Runs after InitializeComponent because the named Status label is only assigned
            // there, and calling it earlier would hit a null label.
            refresh();
        }

        public void refresh()
        {
            bool status = DependencyService.Get<IFileInterface>().CheckScheduleJobStatus();
            SetStatus(status);
        }

        public void SetStatus(bool started)
        {
            if (started)
                Status.Text = "Started";
            else
                Status.Text = "Stopped";
        }

        /// <summary>
        /// All three switch handlers stop the job and reschedule it with the current state of every
        /// switch, not just the one toggled. For example, idle on, charging off and WiFi on gives
        /// ScheduleJob(true, false, true).
        /// </summary>
        void requiresWIFI_Toggled(object sender, System.EventArgs e)
        {
            IFileInterface fileInterface = DependencyService.Get<IFileInterface>();
            fileInterface.StopSyncJob();
            fileInterface.ScheduleJob(requiresIdle.IsToggled, requiresCharging.IsToggled, requiresWIFI.IsToggled);
            refresh();
        }

        void requiresIdle_Toggled(object sender, System.EventArgs e)
        {
            IFileInterface fileInterface = DependencyService.Get<IFileInterface>();
            fileInterface.StopSyncJob();
            fileInterface.ScheduleJob(requiresIdle.IsToggled, requiresCharging.IsToggled, requiresWIFI.IsToggled);
            refresh();
        }

        void requiresCharging_Toggled(object sender, System.EventArgs e)
        {
            IFileInterface fileInterface = DependencyService.Get<IFileInterface>();
            fileInterface.StopSyncJob();
            fileInterface.ScheduleJob(requiresIdle.IsToggled, requiresCharging.IsToggled, requiresWIFI.IsToggled);
            refresh();
        }

        async void RestartJob_OnClicked(object sender, EventArgs e)
        {
            IFileInterface fileInterface = DependencyService.Get<IFileInterface>();
            fileInterface.StopSyncJob();
            fileInterface.ScheduleJob();
            refresh();
        }

        async void CancelAllSchedule_OnClicked(object sender, EventArgs e)
        {
            IFileInterface fileInterface = DependencyService.Get<IFileInterface>();
            fileInterface.CancelAllJobs();
            refresh();
        }

        async void Schedule_OnClicked(object sender, EventArgs e)
        {
            IFileInterface fileInterface = DependencyService.Get<IFileInterface>();
            fileInterface.StopSyncJob(); //To check if any Schedule task exists and stop it
            fileInterface.ScheduleJob();
            refresh();
        }

        async void StopJob_OnClicked(object sender, EventArgs e)
        {
            IFileInterface fileInterface = DependencyService.Get<IFileInterface>();
            fileInterface.StopSyncJob();
            refresh();
        }
    }
}
