/*
 * Relays GPS fixes from the system LocationManager to .NET subscribers. Starting the service
 * registers it as a listener for the GPS provider, and each ILocationListener callback is raised
 * again as the matching event. A bound client reaches the running instance through
 * LocationServiceBinder and subscribes there. locationManager is set only by OnStartCommand and
 * read again by OnDestroy to unregister.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using System;

namespace WelsaNor.Droid.Services
{
    // Listens to the GPS provider once started, and raises what it hears
    [Service]
    public class LocationService : Service, ILocationListener
    {
        private LocationManager locationManager;

        /// <summary>
        /// Each event starts with an empty handler, so the callbacks below can raise it with no
        /// null check, even before anyone subscribes.
        /// </summary>
        public event EventHandler<LocationChangedEventArgs> LocationChanged = delegate { };
        public event EventHandler<ProviderDisabledEventArgs> ProviderDisabled = delegate { };
        public event EventHandler<ProviderEnabledEventArgs> ProviderEnabled = delegate { };
        public event EventHandler<StatusChangedEventArgs> StatusChanged = delegate { };

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            locationManager = GetSystemService(Context.LocationService) as LocationManager;
            // A minimum time and distance of 0 ask for every fix the provider reports; Sticky has
            // Android recreate the service after it is killed, so OnStartCommand runs again and
            // updates resume.
            locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 0, 0, this);
            return StartCommandResult.Sticky;
        }

        public override IBinder OnBind(Intent intent) => new LocationServiceBinder(this);

        public override void OnDestroy()
        {
            // The null check covers a service that was only bound and never started, where
            // locationManager was never set.
            locationManager?.RemoveUpdates(this);
            base.OnDestroy();
        }

        public void OnLocationChanged(Location location) => LocationChanged(this, new LocationChangedEventArgs(location));

        public void OnProviderDisabled(string provider) => ProviderDisabled(this, new ProviderDisabledEventArgs(provider));

        public void OnProviderEnabled(string provider) => ProviderEnabled(this, new ProviderEnabledEventArgs(provider));

        public void OnStatusChanged(string provider, Availability status, Bundle extras) => StatusChanged(this, new StatusChangedEventArgs(provider, status, extras));
    }

    public class LocationServiceBinder : Binder
    {
        public LocationServiceBinder(LocationService service)
        {
            Service = service;
        }

        public LocationService Service { get; }
    }
}
