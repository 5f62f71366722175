// Stand-in for Mono.Android's Android.App and AppCompat, with Instrumentation, the host's part: it starts an
// activity as Android does, runs services and keeps what the app asked of the system.
using System.Collections.Concurrent;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    public enum StartCommandFlags { Redelivery = 1 }

    public enum StartCommandResult { Sticky = 1 }

    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public sealed class ServiceAttribute : Attribute { }

    public class Application : Context
    {
        public static Context Context { get; internal set; }
    }

    public class Activity : Context
    {
        View content;

        public Activity() { FragmentManager = new FragmentManager(this); }

        public FragmentManager FragmentManager { get; }
        public LayoutInflater LayoutInflater { get; } = new();
        public MenuInflater MenuInflater { get; } = new();

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnDestroy() { }
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnBackPressed() { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

        public void SetContentView(int layoutResID) => content = LayoutInflater.Inflate(layoutResID, null, false);
        public T FindViewById<T>(int id) where T : View => content?.FindViewById<T>(id);
        public void StartActivityForResult(Intent intent, int requestCode) => Instrumentation.Current.StartedActivities.Add((intent, requestCode));
    }

    public class Fragment : Java.Lang.Object
    {
        public Activity Activity { get; internal set; }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
    }

    public class FragmentManager(Activity activity)
    {
        internal readonly List<(int ContainerViewId, Fragment Fragment)> Pending = new();
        public FragmentTransaction BeginTransaction() => new(this);

        public bool ExecutePendingTransactions()
        {
            var added = Pending.ToList();
            Pending.Clear();
            foreach (var (containerViewId, fragment) in added)
            {
                fragment.Activity = activity;
                fragment.OnCreate(null);
                var container = activity.FindViewById<ViewGroup>(containerViewId);
                container.AddView(fragment.OnCreateView(activity.LayoutInflater, container, null));
            }
            return added.Count > 0;
        }
    }

    public class FragmentTransaction(FragmentManager manager)
    {
        readonly List<(int, Fragment)> added = new();
        /// <summary>
        /// The name is ignored and nothing is kept on a back stack, unlike Android, where Back
        /// would undo the transaction.
        /// </summary>
        public FragmentTransaction AddToBackStack(string name) => this;

        public FragmentTransaction Add(int containerViewId, Fragment fragment)
        {
            added.Add((containerViewId, fragment));
            return this;
        }

        public int Commit()
        {
            manager.Pending.AddRange(added);
            return 0;
        }
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }

        /// <summary>
        /// Destroys the service at once even while connections are bound, unlike Android, which
        /// keeps a bound service alive until its clients unbind.
        /// </summary>
        public void StopSelf()
        {
            if (Instrumentation.Current.Services.TryRemove(new(GetType(), this)))
                OnDestroy();
        }
    }

    // The host presses a button with Click.
    public class AlertDialog : Java.Lang.Object
    {
        readonly Dictionary<DialogButtonType, EventHandler<DialogClickEventArgs>> buttons = new();
        public string Title { get; private set; }
        public void Show() => Instrumentation.Current.Dialogs.Add(this);
        public void Click(DialogButtonType which) => buttons[which](this, new DialogClickEventArgs((int)which));

        public class Builder(Context context)
        {
            readonly AlertDialog dialog = new();
            /// <summary>
            /// The message is dropped here; an Android dialog shows it.
            /// </summary>
            public Builder SetMessage(string message) => this;
            public Builder SetTitle(string title) => Set(() => dialog.Title = title);
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(() => dialog.buttons[DialogButtonType.Positive] = handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(() => dialog.buttons[DialogButtonType.Negative] = handler);
            public AlertDialog Create() => dialog;

            Builder Set(Action set)
            {
                set();
                return this;
            }
        }
    }

    public class Instrumentation
    {
        public Instrumentation()
        {
            Current = this;
            Application.Context = new Application();
        }

        public static Instrumentation Current { get; private set; }

        public HashSet<string> GrantedPermissions { get; } = new();
        public List<(string[] Permissions, int RequestCode)> PermissionRequests { get; } = new();
        public List<(Intent Intent, int RequestCode)> StartedActivities { get; } = new();
        public List<AlertDialog> Dialogs { get; } = new();
        public LocationManager LocationManager { get; } = new();
        public IMenu OptionsMenu { get; private set; }
        public ConcurrentDictionary<Type, Service> Services { get; } = new();
        public ConcurrentDictionary<IServiceConnection, Service> Connections { get; } = new();

        public Activity StartActivity(Type activityClass)
        {
            var activity = (Activity)Activator.CreateInstance(activityClass);
            activity.OnCreate(null);
            activity.FragmentManager.ExecutePendingTransactions();
            activity.OnResume();
            activity.OnCreateOptionsMenu(OptionsMenu = new MenuBuilder());
            return activity;
        }

        public void SendActivityResult(Activity activity, int requestCode, Result resultCode, Intent data) => activity.OnActivityResult(requestCode, resultCode, data);

        public void Destroy(Activity activity)
        {
            // Goes from pause straight to destroy; Android calls OnStop in between.
            activity.OnPause();
            activity.OnDestroy();
        }

        // A service is created once, and destroyed when it stops itself.
        internal Service Run(Intent intent)
        {
            lock (Services)
            {
                if (!Services.TryGetValue(intent.Component.Type, out var service))
                {
                    service = Services[intent.Component.Type] = (Service)Activator.CreateInstance(intent.Component.Type);
                    service.OnCreate();
                }
                return service;
            }
        }
    }
}

namespace Android.Support.V7.App
{
    using Android.App;
    using Android.Support.V4.Widget;

    public class AppCompatActivity : Activity
    {
        public ActionBar SupportActionBar { get; private set; }
        /// <summary>
        /// The toolbar is ignored and each call gives a fresh ActionBar, while Android wraps the
        /// toolbar passed in.
        /// </summary>
        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar) => SupportActionBar = new ActionBar();
    }

    public class ActionBar
    {
        public string Title { get; private set; }
        public bool DisplayHomeAsUp { get; private set; }
        public bool IsShowing { get; private set; } = true;
        public void SetTitle(int resId) => Title = Res.String(resId);
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => DisplayHomeAsUp = showHomeAsUp;
        /// <summary>
        /// Does nothing in this stub; Android shows or hides the home icon.
        /// </summary>
        public void SetDisplayShowHomeEnabled(bool showHome) { }
        public void Hide() => IsShowing = false;
        public void Show() => IsShowing = true;
    }

    public class ActionBarDrawerToggle(Activity activity, DrawerLayout drawerLayout, Android.Support.V7.Widget.Toolbar toolbar, int openDrawerContentRes, int closeDrawerContentRes)
        : Java.Lang.Object, DrawerLayout.IDrawerListener
    {
        /// <summary>
        /// Does nothing here; on Android it matches the drawer indicator to whether the drawer is
        /// open.
        /// </summary>
        public void SyncState() { }
    }
}
