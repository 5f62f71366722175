// Stand-in for Mono.Android's plain types and the Support v4 helpers; they hand on to the host, Instrumentation.
using System.Collections.Concurrent;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Java.Lang
{
    public class Object
    {
        public static implicit operator Object(string value) => value == null ? null : new String(value);
        public static implicit operator Object(Object[] value) => value == null ? null : new Android.Runtime.JavaArray<Object>(value);
    }

    public sealed class String(string value) : Object
    {
        public override string ToString() => value;
    }
}

namespace Android.Runtime
{
    public sealed class GeneratedEnumAttribute : Attribute { }

    public sealed class ResourceDesignerAttribute(string fullName) : Attribute
    {
        public string FullName { get; } = fullName;
        public bool IsApplication { get; set; }
    }

    public class JavaArray<T>(T[] items) : Java.Lang.Object
    {
        public T[] Items { get; } = items;
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }
    public interface IBinder { }
    public class Binder : Java.Lang.Object, IBinder { }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenLayout = 256, ScreenSize = 1024 }
}

namespace Android.Content
{
    public enum Bind { AutoCreate = 1 }

    public enum DialogButtonType { Negative = -2, Positive = -1 }

    public class DialogClickEventArgs(int which) : EventArgs
    {
        public int Which { get; } = which;
    }

    public class ComponentName(Type type) : Java.Lang.Object
    {
        internal Type Type { get; } = type;
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string CategoryHome = "android.intent.category.HOME";

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Component = new ComponentName(type); }

        public string Action { get; }
        public ComponentName Component { get; }
        public List<string> Categories { get; } = new();
        public Android.Net.Uri Data { get; set; }

        public Intent AddCategory(string category)
        {
            Categories.Add(category);
            return this;
        }
    }

    public class Context : Java.Lang.Object
    {
        public const string LocationService = "location";

        static Instrumentation Host => Instrumentation.Current;
        public Context BaseContext => this;
        /// <summary>
        /// Only the location service is known here; any other name gives null, where Android
        /// returns that system service.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name == LocationService ? Host.LocationManager : null;
        public void StartActivity(Intent intent) => Host.StartedActivities.Add((intent, -1));

        public ComponentName StartService(Intent service)
        {
            // Runs OnStartCommand at once with startId always 1; Android delivers it later on the
            // main thread and counts startId up with each start.
            Host.Run(service).OnStartCommand(service, 0, 1);
            return service.Component;
        }

        public bool BindService(Intent service, IServiceConnection conn, Bind flags)
        {
            var running = Host.Run(service);
            // The connection is told before BindService returns and the flags are ignored; on
            // Android the callback comes later on the main thread.
            conn.OnServiceConnected(service.Component, running.OnBind(service));
            Host.Connections[conn] = running;
            return true;
        }

        /// <summary>
        /// Only forgets the connection: the service is never destroyed here, whereas Android
        /// destroys a service that was only bound once its last client unbinds.
        /// </summary>
        public void UnbindService(IServiceConnection conn) => _ = Host.Connections.TryRemove(conn, out _) ? conn : throw new ArgumentException("Service not registered");
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static void Debug(string tag, string msg) => Console.WriteLine($"D/{tag}: {msg}");
    }
}

namespace Android.Net
{
    public class Uri(string uriString) : Java.Lang.Object
    {
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => uriString;
    }
}

namespace Android.Graphics
{
    public class Bitmap : Java.Lang.Object { }
    public record struct Color(int R, int G, int B);
}

namespace Android.Locations
{
    public enum Availability { Available = 2 }

    public class Location(string provider) : Java.Lang.Object
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public float Speed { get; set; }
        public bool IsFromMockProvider { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class LocationChangedEventArgs(Location location) : EventArgs { public Location Location { get; } = location; }
    public class ProviderDisabledEventArgs(string provider) : EventArgs { }
    public class ProviderEnabledEventArgs(string provider) : EventArgs { }
    public class StatusChangedEventArgs(string provider, Availability status, Bundle extras) : EventArgs { }

    // The host turns a provider on and hands out its fixes with Android's test-provider calls.
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        readonly HashSet<string> enabled = new();
        readonly ConcurrentDictionary<ILocationListener, string> listeners = new();

        public bool IsProviderEnabled(string provider) => enabled.Contains(provider);
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener) => listeners[listener] = provider;
        public void RemoveUpdates(ILocationListener listener) => listeners.TryRemove(listener, out _);
        public void SetTestProviderEnabled(string provider, bool enabled) => _ = enabled ? this.enabled.Add(provider) : this.enabled.Remove(provider);

        public void SetTestProviderLocation(string provider, Location location)
        {
            foreach (var listener in listeners.Where(l => l.Value == provider))
                listener.Key.OnLocationChanged(location);
        }
    }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        /// <summary>
        /// Only records the request; Android asks the user and then calls the activity's
        /// OnRequestPermissionsResult, which never happens here.
        /// </summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => Instrumentation.Current.PermissionRequests.Add((permissions, requestCode));
        public static void StartActivity(Activity activity, Intent intent, Bundle options) => activity.StartActivity(intent);
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) =>
            Instrumentation.Current.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
    }
}
