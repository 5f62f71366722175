/*
 * Coordinates app-wide state through one lazily created instance: it checks or requests the
 * fine-location permission and the GPS provider, shows yes/no dialogs, and starts, binds, unbinds
 * and stops the location service. TryStartLocationService claims the IsLocationRunning flag under
 * a lock, then starts and binds the service on a background task. When the binding connects, the
 * connection's ServiceConnected handler raises LocationServiceConnected, and from then on the
 * LocationService property can return the bound service. StopLocationService reverses these steps.
 * The instance also holds the site URLs, a shared WebViewClient and the time of the last relayed
 * location, each with its own lock object where several threads write it.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Provider;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Util;
using WelsaNor.Droid.Services;
using System;
using System.Linq;

namespace WelsaNor.Droid
{
    public sealed class App
    {
        private static readonly string LogTag = "App";
        public static class Permissions
        {
            public static string AccessFineLocation => Manifest.Permission.AccessFineLocation;
        }
               
        public const string HockeyAppId = "YOUR_HOCKEYAPP_APP_ID";     // App's ID on Hockeyapp

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the value once even if several threads read
        /// Instance at the same time, and the private constructor leaves Instance as the only way
        /// to get an App.
        /// </summary>
        private static readonly Lazy<App> _instance =
            new Lazy<App>(() => new App());

        /// <summary>
        /// The field is static but is assigned in the instance constructor, so it exists only after
        /// Instance has been read; each static method below reads Instance before touching it.
        /// </summary>
        private static LocationServiceConnection locationServiceConnection;

        private App()
        {
            locationServiceConnection = new LocationServiceConnection(null);
            // Subscribers such as MainActivity attach to App.LocationServiceConnected, not to the
            // connection, so they survive without holding a reference to it.
            locationServiceConnection.ServiceConnected += (sender, e) =>
            {
                Log.Debug(LogTag, "Service Connected");
                if (this.LocationServiceConnected != null)
                {
                    this.LocationServiceConnected(this, e);
                }
            };
        }

        #region Permissions

        /// <summary>
        /// Returns true only when the permission is granted and the GPS provider is enabled. When
        /// the permission is missing, the provider check and its dialog are skipped, so a first
        /// call with request true only asks for the permission.
        /// </summary>
        public static bool CheckOrRequestLocation(Context context, Activity activity, bool request = true)
        {
            var hasPermission = CheckOrRequestPermission(context, activity, Permissions.AccessFineLocation, request);
            if (hasPermission)
                hasPermission = CheckOrRequestLocationProviderEnabled(context, activity, request);
            return hasPermission;
        }

        /// <summary>
        /// The request uses request code 2 and its answer arrives later in the activity's
        /// OnRequestPermissionsResult, so false here means "not granted yet", not "denied".
        /// </summary>
        public static bool CheckOrRequestPermission(Context context, Activity activity, string permission, bool request = true)
        {
            if (ContextCompat.CheckSelfPermission(context, permission) != Permission.Granted)
            {
                if (request)
                    ActivityCompat.RequestPermissions(activity, new[] { permission }, 2);
                return false;
            }
            return true;
        }

        public static bool CheckOrRequestLocationProviderEnabled(Context context, Activity activity, bool request = true)
        {
            // Only the GPS provider counts; with network location on but GPS off the result is
            // false.
            bool isLocationProviderEnabled = (Application.Context.GetSystemService(Context.LocationService) as LocationManager).IsProviderEnabled(LocationManager.GpsProvider);
            if(!isLocationProviderEnabled && request)
            {
                string message = "In order to provide you with the best possible experience, Fenritor needs access to your GPS location. Open Location Settings to enable GPS?";
                string title = "GPS Location is Off";

                // The same handler is passed for both buttons, so the Which check tells Yes from
                // No, and only Yes opens the system location settings. The method returns false at
                // once, before the user answers.
                YesNoDialog(activity, message, title, (sender, args) => {
                    if (args.Which == (int)DialogButtonType.Positive)
                    {
                        Intent intent = new Intent(Settings.ActionLocationSourceSettings);
                        ActivityCompat.StartActivity(activity, intent, new Bundle());
                    }
                });
            }
            return isLocationProviderEnabled;
        }

        #region Dialogs

        public static void YesNoDialog(Activity activity, string message, string title, EventHandler<DialogClickEventArgs> onYesNo)
        {
            YesNoDialog(activity, message, title, onYesNo, onYesNo);
        }

        /// <summary>
        /// Does not block: the dialog is shown and the handlers run later, when a button is
        /// pressed.
        /// </summary>
        public static void YesNoDialog(Activity activity, string message, string title, EventHandler<DialogClickEventArgs> onYes, EventHandler<DialogClickEventArgs> onNo)
        {
            var builder = new AlertDialog.Builder(activity);
            builder.SetMessage(message)
                  .SetTitle(title)
                  .SetPositiveButton("Yes", onYes)
                  .SetNegativeButton("No", onNo)
                  .Create()
                  .Show();
        }

        #endregion

        #endregion

        #region Location Service

        /// <summary>
        /// Reading and setting IsLocationRunning happen inside one lock, so two concurrent callers
        /// cannot both start the service. If the permission or GPS is missing, the flag stays false
        /// and a later call, such as after the permission is granted, can try again. An exception
        /// here is logged and counts as not started.
        /// </summary>
        public static bool TryStartLocationService(Context context, Activity activity)
        {
            var startService = false;
            try
            {
                lock(Instance.IsLocationRunningSyncRoot)
                {
                    startService = !Instance.IsLocationRunning;

                    if (startService)
                        startService = CheckOrRequestLocation(context, activity);

                    if (startService)
                        Instance.IsLocationRunning = true;
                }
            }
            catch(Exception ex)
            {
                Log.Debug(LogTag, ex.Message);
            }

            if (startService)
            {
                // The service is started before it is bound, so it keeps running apart from the
                // binding; BindService with AutoCreate then delivers the binder to
                // locationServiceConnection, whose ServiceConnected event fires. A Task keeps this
                // work off the caller's thread.
                var t = new System.Threading.Tasks.Task(() =>
                {
                    //Start the service
                    Application.Context.StartService(new Intent(Application.Context, typeof(LocationService)));

                    // Bindings
                    Intent locationServiceIntent = new Intent(Application.Context, typeof(LocationService));
                    Log.Debug(LogTag, "Calling service binding");

                    // Bind to the service
                    Application.Context.BindService(locationServiceIntent, locationServiceConnection, Bind.AutoCreate);
                });
                t.Start();

                return true;
            }
            return false;
        }

        /// <summary>
        /// Unbinds only when IsLocationRunning is set, and stops the service only once a binder has
        /// arrived. If this runs before binding completes, the service is unbound but not stopped
        /// and the flag stays true.
        /// </summary>
        public static void StopLocationService()
        {
            Log.Debug(LogTag, "StopLocationService");

            //Unbind
            if (Instance.IsLocationRunning)
            {
                Log.Debug(LogTag, "Unbinding from LocationService");
                Application.Context.UnbindService(locationServiceConnection);
            }

            //Stop service
            if (locationServiceConnection.Binder != null)
            {
                Log.Debug(LogTag, "Stopping the LocationService");
                // The LocationService property throws when the binder is null; the check above
                // keeps this call from reaching that case.
                App.Instance.LocationService.StopSelf();
                lock (Instance.IsLocationRunningSyncRoot)
                    Instance.IsLocationRunning = false;
            }
        }

        /// <summary>
        /// Starts with an empty delegate so raising it never meets a null handler list.
        /// </summary>
        public event EventHandler<ServiceConnectedEventArgs> LocationServiceConnected = delegate { };

        /// <summary>
        /// Public lock objects: IsLocationRunning is read and written under the first, and
        /// LocationLastUpdatedUtc under the second, which MainActivity holds while it throttles
        /// location relays.
        /// </summary>
        public object IsLocationRunningSyncRoot = new object();
        public object LocationLastUpdatedUtcSyncRoot = new object();

        #endregion

        #region Properties

        public string BaseDomain => "app.fenritor.example";

        public string BaseUrl => $"https://{BaseDomain}";

        /// <summary>
        /// The part after '#/' is a route inside the single-page site; MainActivity builds the
        /// other routes the same way.
        /// </summary>
        public string InitialUrl => $"{BaseUrl}/spa/#/home";

        public static App Instance => _instance.Value;

        /// <summary>
        /// Created on first access and then shared by every caller of WebViewClient.
        /// </summary>
        private static readonly Lazy<Android.Webkit.WebViewClient> _webViewClient = new Lazy<Android.Webkit.WebViewClient>(() =>
            new Android.Webkit.WebViewClient()
        );
        public Android.Webkit.WebViewClient WebViewClient => _webViewClient.Value;

        public bool IsLocationRunning { get; set; }

        public LocationService LocationService
        {
            get
            {
                // Throws until ServiceConnected has delivered a binder, so callers wait for
                // LocationServiceConnected before reading this property.
                if (locationServiceConnection.Binder == null)
                    throw new Exception("Service not bound yet");

                return locationServiceConnection.Binder.Service;
            }
        }

        /// <summary>
        /// Starts at DateTime.MinValue, so the first location fix always passes the two-second rule
        /// in MainActivity.HandleLocationChanged.
        /// </summary>
        public DateTime LocationLastUpdatedUtc { get; set; }

        #endregion


    }
}
