/*
 * Keeps the binder of a bound LocationService so a caller can reach the service, and raises
 * ServiceConnected once the system hands the binder over; the binder is cleared again on
 * disconnect.
 */
using Android.Content;
using Android.OS;
using System;

namespace WelsaNor.Droid.Services
{
    public class LocationServiceConnection : Java.Lang.Object, IServiceConnection
    {
        public event EventHandler<ServiceConnectedEventArgs> ServiceConnected = delegate { };

        public LocationServiceConnection(LocationServiceBinder binder)
        {
            Binder = binder;
        }

        public LocationServiceBinder Binder { get; private set; }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            // A binder of another type leaves Binder null, while the event still carries the raw
            // IBinder.
            Binder = service as LocationServiceBinder;
            ServiceConnected(this, new ServiceConnectedEventArgs { Binder = service });
        }

        public void OnServiceDisconnected(ComponentName name) => Binder = null;
    }

    public class ServiceConnectedEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
    }
}
