/*
 * Hosts the Xamarin.Forms app on Android, registers XLabs device services, and connects two
 * platform features to shared code. For background sync, OnCreate starts SyncJobService with a
 * Messenger wrapping a Handler. The service sends itself back as MessageServiceObj, which sets
 * jobService, and until then ScheduleJob and FinishJob return without doing anything. Scheduled
 * job ids are kept in App.ResourceVo and saved through LocalService, so StopSyncJob can cancel
 * them later. For Google sign-in, a "GoogleSign" message received while the activity is started
 * builds a fresh GoogleApiClient and launches the sign-in intent; OnActivityResult exchanges that
 * result for tokens and stores them as a cloud account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.App.Job;
using Android.Runtime;
using XLabs.Ioc;
using Android.Gms.Ads;
using Android.Gms.Auth.Api;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common.Apis;
using Android.Gms.Common;
using Android.Gms.Drive;
using Xamarin.Forms.Platform.Android;
using XForms.Classes;

namespace XForms.Droid
{
    /// <summary>
    /// Orientation and screen-size changes are handled in place, so rotation does not recreate the
    /// activity or lose the handler, jobService or googleApiClient.
    /// </summary>
    [Activity(Label = "PELBEZA File Manager", Icon = "@drawable/icon_1", MainLauncher = false, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    [Preserve(AllMembers = true)]
    public class MainActivity :FormsApplicationActivity,
    GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener   //  아래에  AddConnectionCallbacks(this)가 있음.
    {
        /// <summary>
        /// Null until the first GoogleSign message arrives; each later message disconnects it and
        /// replaces it, which is why OnStart and OnDestroy reach it through ?.
        /// </summary>
        private GoogleApiClient googleApiClient;
        /// <summary>
        /// Passed to RequestServerAuthCode so the sign-in result carries a server auth code that
        /// CloudService.GetAccessToken exchanges for tokens.
        /// </summary>
        string serverClientId = "YOUR_SERVER_CLIENT_ID.apps.googleusercontent.com";
        string client_secret = "YOUR_CLIENT_SECRET";
  
        /// <summary>
        /// Request code for the sign-in intent; OnActivityResult uses it to tell sign-in results
        /// apart from the resolution flow started with 101.
        /// </summary>
        const int RC_GET_AUTH_CODE = 9003;

        private InterstitialAd mInterstitialAd;
        private ComponentName serviceComponent;
        /// <summary>
        /// Set only by the handler when the service sends MessageServiceObj; EnsurejobService
        /// checks it so job calls made before that point are dropped.
        /// </summary>
        private SyncJobService jobService;
        private Handler handler;

        /// <summary>
        /// Builds a periodic job for SyncJobService and records its id so StopSyncJob can cancel
        /// it. Unmetered selects exactly one network requirement, because the two flags are
        /// opposites. Example: ScheduleJob(false, true, true) with kJobId at 0 schedules job 0 to
        /// run every 120000 ms on unmetered networks while charging, appends 0 to ScheduleJobId and
        /// leaves kJobId at 1.
        /// </summary>
        public void ScheduleJob(bool requiresIdle, bool requiresCharging, bool Unmetered)
        {          
            if (!EnsurejobService())
                return;

            // kJobId++ uses the current value as the id and then increments it, so each call gets
            // a new id.
            JobInfo.Builder builder = new JobInfo.Builder(kJobId++, serviceComponent);

            bool unmeteredOnly = Unmetered;
            bool anyNetwork = !Unmetered;

            // 2 * 1000 * 60 = 120000 milliseconds, a two-minute period.
            builder.SetPeriodic(2 * 1000 * 60);
            if (unmeteredOnly)
                builder.SetRequiredNetworkType(NetworkType.Unmetered);
            if (anyNetwork)
                builder.SetRequiredNetworkType(NetworkType.Any);
            builder.SetRequiresDeviceIdle(requiresIdle);
            builder.SetRequiresCharging(requiresCharging);

            JobInfo jobInfo = builder.Build();

            // The list is created when first needed, so the first job on a fresh ResourceVo does
            // not hit a null list.
            ResourceVo vo = App.ResourceVo;
            if (vo.ScheduleJobId == null)
                vo.ScheduleJobId = new List<int>();

            vo.ScheduleJobId.Add(jobInfo.Id);

            // The id list is saved before the job is handed to the service.
            LocalService.SetResourceVo(vo);
            jobService.ScheduleJob(jobInfo);
        }

        public void Close()
        {
            this.Finish();
        }

        /// <summary>
        /// Returns MemoryInfo.TotalMem, the device's total memory in bytes, not the amount that is
        /// free.
        /// </summary>
        public Int64 CheckMemory()
        {
           
            ActivityManager activityManager = (ActivityManager)this.GetSystemService(Context.ActivityService);
            ActivityManager.MemoryInfo mInfo = new ActivityManager.MemoryInfo();
            activityManager.GetMemoryInfo(mInfo);
            return mInfo.TotalMem;
        }

        /// <summary>
        /// True when JobScheduler reports any pending job for this app, whether or not its id was
        /// recorded in ScheduleJobId.
        /// </summary>
        public Boolean CheckJobStatus()
        {
            var jobscheduler = (JobScheduler)GetSystemService(Context.JobSchedulerService);
 
            var cnt = jobscheduler.AllPendingJobs.Count();
            if (cnt > 0)
                return true;
            else
                return false;           
        }

        bool EnsurejobService() {
            if (jobService == null) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cancels every job of this app directly through JobScheduler; unlike StopSyncJob, it
        /// leaves ScheduleJobId unchanged.
        /// </summary>
        public void CancelAllJobs() {
            var jobscheduler = (JobScheduler)GetSystemService(JobSchedulerService);
            jobscheduler.CancelAll();
        }
         
        /// <summary>
        /// Cancels each recorded id, then clears and saves the list so those ids are not cancelled
        /// again. Returns true when no exception occurs, including when no ids were ever recorded;
        /// any exception is caught and makes the result false.
        /// </summary>
        public Boolean StopSyncJob()
        {
            Boolean ret = false;
            JobScheduler jobScheduler = (JobScheduler)GetSystemService(Context.JobSchedulerService);

            ResourceVo vo = App.ResourceVo;
            try
            {
                if (vo.ScheduleJobId != null)
                {
                    foreach (int jobid in vo.ScheduleJobId)
                    {
                        jobScheduler.Cancel(jobid);
                    }

                    vo.ScheduleJobId.Clear();
                    LocalService.SetResourceVo(vo);
                }
                ret = true;
            }
            catch (Exception ex)
            { 
            }

            return ret;
        }

        /// <summary>
        /// Both overloads forward to the service's CallJobFinished and do nothing until the service
        /// has registered itself.
        /// </summary>
        public void FinishJob() {
             
            if (!EnsurejobService())
                return;            
            jobService.CallJobFinished();

        }

        public void FinishJob(int Jobid)
        {

            if (!EnsurejobService())
                return;
            jobService.CallJobFinished(Jobid); 
        }

        /// <summary>
        /// Posts MessageUncolorStart to the handler. The handler's switch acts only on
        /// MessageServiceObj, so this code falls into the default branch.
        /// </summary>
        public void OnReceivedStartJob(JobParameters args) {
            Android.OS.Message msg = Android.OS.Message.Obtain(handler, MessageUncolorStart);
            handler.SendMessage(msg);
        }

        public void OnReceivedStopJob() {
            // SendMessageDelayed delivers MessageUncolorStop one second later; like the start
            // message, it reaches the handler's default branch.
            Android.OS.Message m = Android.OS.Message.Obtain(handler, MessageUncolorStop);
            handler.SendMessageDelayed(m, 1000); // simulate a delay
        }
        public int kJobId;

        /// <summary>
        /// Codes for msg.What; a MessageServiceObj message carries the service instance in msg.Obj.
        /// </summary>
        public const int MessageUncolorStart = 0;
        public const int MessageUncolorStop = 1;
        public const int MessageServiceObj = 2;

        protected override void OnCreate(Bundle bundle)
        {
            // The resolver is reset and the new container is set before Forms.Init and
            // LoadApplication, so the device, display and network services can be resolved once
            // App is constructed.
            Resolver.ResetResolver(null);
            base.OnCreate(bundle);

            // The service sends its own instance here; it becomes jobService and receives this
            // activity as its UI callback.
            handler = new Handler((msg) => {
                switch (msg.What)
                {
                    case  MessageServiceObj:
                        jobService = (SyncJobService)msg.Obj;
                        jobService.setUiCallback(this);
                        break;
                    default:
                        break;
                } 
            });

            var container = new SimpleContainer();
            container.Register<XLabs.Platform.Device.IDevice>(t => XLabs.Platform.Device.AndroidDevice.CurrentDevice);
            // Display and network are resolved through IDevice, so both come from
            // AndroidDevice.CurrentDevice.
            container.Register<XLabs.Platform.Device.IDisplay>(t => t.Resolve<XLabs.Platform.Device.IDevice>().Display);
            container.Register<XLabs.Platform.Services.INetwork>(t => t.Resolve<XLabs.Platform.Device.IDevice>().Network);



            Resolver.SetResolver(container.GetResolver());


            Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());

            // Uncaught exceptions show a message through IFileInterface; OnDestroy removes this
            // hook so the event does not keep a destroyed activity referenced.
            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironmentUnhandledExceptionRaiser;


       
            // serviceComponent is used by JobInfo.Builder in ScheduleJob; the intent starts the
            // same service and passes a Messenger for the handler so the service can post
            // MessageServiceObj back.
            serviceComponent = new ComponentName(this, Java.Lang.Class.FromType(typeof(SyncJobService)));
            Intent startServiceIntent = new Intent(this, typeof(SyncJobService));
            startServiceIntent.PutExtra("messenger", new Messenger(handler));
            StartService(startServiceIntent);
        }
        void AndroidEnvironmentUnhandledExceptionRaiser(object sender, Android.Runtime.RaiseThrowableEventArgs e)
        {
            Xamarin.Forms.DependencyService.Get<IFileInterface>().ShowMessage("Ooops.. please restart the page.");
            // Marking the exception handled keeps the runtime from treating it as fatal after the
            // message is shown.
            e.Handled = true;
        }

        /// <summary>
        /// Needs googleApiClient to have been built by the GoogleSign subscription; the result
        /// comes back to OnActivityResult under RC_GET_AUTH_CODE.
        /// </summary>
        public void getAuthCode()
        {
            var signInIntent = Auth.GoogleSignInApi.GetSignInIntent(googleApiClient);
            this.StartActivityForResult(signInIntent, RC_GET_AUTH_CODE);
        }

        protected override async void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == RC_GET_AUTH_CODE)
            {
                // On success, the server auth code is exchanged for access and refresh tokens,
                // which are stored as a Google CloudAccountVo with the email as both name and
                // address. The Google session is signed out once the tokens have been taken.
                var result = Auth.GoogleSignInApi.GetSignInResultFromIntent(data);
                if (result.IsSuccess)
                { // Signed in successfully, show authenticated UI.
                    GoogleSignInAccount acct = result.SignInAccount;

                    string  authCode = acct.ServerAuthCode;

                    CloudService service = new CloudService();
                    Token token = await service.GetAccessToken(authCode);

                    CloudAccountVo vo = new CloudAccountVo();
                    vo.accountType = CloudAccountType.Google;
                    vo.accountName = acct.Email;
                    vo.accountEmail = acct.Email;
                    vo.r_token = token.RefreshToken;
                    vo.a_token = token.AccessToken;

                    await Auth.GoogleSignInApi.SignOut(googleApiClient);
                    service.UpdateAccount(vo);
                    acct = null;
                    service = null;
                    vo = null;
                }
                else
                {
                    // Cancel and other failures show different dialogs; both paths then sign out
                    // and hide the IProgressInterface dialog.
                    if (resultCode == Result.Canceled)
                    {
                        Android.App.AlertDialog.Builder confirm = new AlertDialog.Builder(this);

                        confirm.SetTitle("Canceled");
                        confirm.SetMessage("canceled!, please try again.");
                        confirm.SetNegativeButton("Ok", (senderAlert, args) =>
                        {
                            Android.Widget.Toast.MakeText(this, "Canceled!", Android.Widget.ToastLength.Short).Show();
                        });

                        Dialog dialog = confirm.Create();
                        dialog.Show();
                    }
                    else
                    {
                        Android.App.AlertDialog.Builder confirm = new AlertDialog.Builder(this);

                        confirm.SetTitle("Error");
                        confirm.SetMessage("error!, please try again.");
                        confirm.SetNegativeButton("Ok", (senderAlert, args) =>
                        {
                            Android.Widget.Toast.MakeText(this, "Error!", Android.Widget.ToastLength.Short).Show();
                        });

                        Dialog dialog = confirm.Create();
                        dialog.Show();
                    }

                    await Auth.GoogleSignInApi.SignOut(googleApiClient);
                    Xamarin.Forms.DependencyService.Get<IProgressInterface>().hideDialog();
                }
            }
            else if (requestCode == 101)
            {
                // 101 is the request code OnConnectionFailed passes to StartResolutionForResult;
                // after a successful resolution, the client connects again.
                var signInResult = Auth.GoogleSignInApi.GetSignInResultFromIntent(data);

                if (resultCode == Result.Ok)
                { // Signed in successfully, show authenticated UI.
                    var authCode = signInResult.SignInAccount.ServerAuthCode;
                    googleApiClient.Connect();
                }
            }
        }
        /// <summary>
        /// The subscription exists only between OnStart and OnStop, so GoogleSign messages sent
        /// while the activity is stopped are not handled. Each message builds a new client with
        /// Drive scopes and a server auth code request (true forces a refresh token), connects it,
        /// and opens the sign-in intent without waiting for OnConnected.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            Xamarin.Forms.MessagingCenter.Subscribe<string>(this, "GoogleSign", (sender) =>
            {

                var gso = new GoogleSignInOptions.Builder(GoogleSignInOptions.DefaultSignIn)
                .RequestScopes(new Scope("https://www.googleapis.com/auth/drive.appdata"),
                               new Scope("https://www.googleapis.com/auth/drive.file"),
                               new Scope("https://www.googleapis.com/auth/drive"))
               .RequestServerAuthCode(serverClientId, true)
               .RequestEmail()
               .Build();
                googleApiClient?.Disconnect();
                googleApiClient = new GoogleApiClient.Builder(this).AddApi(Auth.GOOGLE_SIGN_IN_API, gso)
                    .AddScope(DriveClass.ScopeFile).AddScope(DriveClass.ScopeAppfolder)
                    .AddConnectionCallbacks(this)
                    .AddOnConnectionFailedListener(this)
                    .Build();
                googleApiClient.Connect();
                getAuthCode();

            }, null);
        }

        /// <summary>
        /// Shows the same toast as the cancel lambda in OnActivityResult.
        /// </summary>
        void OnCanceledClick(object senderAlert, DialogClickEventArgs args)
        {
            Android.Widget.Toast.MakeText(this, "Canceled!", Android.Widget.ToastLength.Short).Show();
        }

        /// <summary>
        /// Shows the same toast as the error lambda in OnActivityResult.
        /// </summary>
        void OnErrorClick(object senderAlert, DialogClickEventArgs args)
        {
            Android.Widget.Toast.MakeText(this, "Error!", Android.Widget.ToastLength.Short).Show();
        }

        protected override void OnStop()
        {
            base.OnStop();
            Xamarin.Forms.MessagingCenter.Unsubscribe<string>(this, "GoogleSign");
        }

        protected override void OnDestroy()
        {
            // Removes the exception hook and disconnects the client, if one was built, before the
            // base teardown.
            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser -= AndroidEnvironmentUnhandledExceptionRaiser;
            googleApiClient?.Disconnect();
            base.OnDestroy();
        }


        /// <summary>
        /// Nothing happens on connect; sign-in continues through the intent started by getAuthCode.
        /// </summary>
        public async void OnConnected(Bundle connectionHint)
        {
        }







        public void OnConnectionSuspended(int cause)
        {
            System.Console.WriteLine("Connection Suspended: {0}", cause);
        }



        /// <summary>
        /// With a resolution, the Play services fix-up screen is started with request code 101,
        /// which OnActivityResult handles; otherwise the Play services error dialog for the error
        /// code is shown. A SendIntentException while starting the resolution is caught, and
        /// nothing further happens.
        /// </summary>
        public void OnConnectionFailed(ConnectionResult result)
        {
            if (result.HasResolution)
            {
                try
                {
                    result.StartResolutionForResult(this, 101);
                }
                catch (IntentSender.SendIntentException e)
                {
                }
            }
            else
            {
                // Show error dialog
                GooglePlayServicesUtil.GetErrorDialog(result.ErrorCode, this, /* request code */ 0).Show();
            }
        }
    }
}
