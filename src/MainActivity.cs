/*
 * Main screen of the app. It sets up the toolbar, the navigation drawer and HomeFragment with its
 * WebView, maps drawer items to routes of the single-page site, and sends back presses to the
 * WebView history or to the launcher. On creation it subscribes to App.LocationServiceConnected
 * and tries to start the location service; once the service is connected, it relays location
 * fixes, throttled by speed and time, to the site's user-location API using the WebView's session
 * cookies. Permission results lead to another start attempt, and OnDestroy stops the service. A
 * callback-based StartActivity passes activity results back to the caller, as the file chooser
 * needs.
 */
using Android;
using Android.OS;
using Android.Locations;
using Android.Webkit;
using Android.Content.PM;
using Android.Net;
using Android.Graphics;
using System;
using System.Linq;
using Android.Content;
using Android.Support.V7.App;
using Android.App;
using Android.Runtime;
using Android.Widget;
using Android.Support.V4.Widget;
using Android.Support.Design.Widget;
using System.Threading.Tasks;
using WelsaNor.Droid.Services;

namespace WelsaNor.Droid
{
    /// <summary>
    /// Handling orientation and screen-size changes in code keeps the activity from being recreated
    /// on rotation, so the WebView page and the service binding stay in place.
    /// </summary>
    [Activity(Label = "Fenritor", MainLauncher = true, Icon = "@drawable/logo", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.ScreenSize)]
    public class MainActivity : AppCompatActivity
    {
        private readonly string logTag = "MainActivity";

        /// <summary>
        /// Looked up on every access, and null until HomeFragment's view has been added.
        /// </summary>
        private WebView MainView => FindViewById<WebView>(Resource.Id.webView);
        private DrawerLayout drawerLayout;

        public override void OnBackPressed()
        {
            // Goes to the launcher without finishing when there is no WebView, no history, or the
            // URL ends in "home" or "dashboard" in any case, as with ".../spa/#/home".
            // base.OnBackPressed is never called, so the fragment back stack is left as it is.
            if (MainView == null || !MainView.CanGoBack() || new[] { "home", "dashboard" }.Any(s => (MainView.Url ?? "").ToLower().EndsWith(s)))
            {
                //homescreen
                StartActivity(new Intent(Intent.ActionMain).AddCategory(Intent.CategoryHome));
            }
            else
            {
                MainView.GoBack();
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.main);

            // Create your application here
            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);

            drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawerLayout);

            // set the title text
            SupportActionBar.SetTitle(Resource.String.botToolbarTitle);
            // put a 3-line "hamburger" icon
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);          

            var navigationView = FindViewById<NavigationView>(Resource.Id.navigationView);
            navigationView.NavigationItemSelected += NavigationView_NavigationItemSelected;

            var drawerToggle = new ActionBarDrawerToggle(
                this,
                drawerLayout,
                toolbar,
                Resource.String.openDrawerString,
                Resource.String.closeDrawerString
            );

            drawerLayout.SetDrawerListener(drawerToggle);
            // Makes the hamburger icon match the drawer's current open or closed state.
            drawerToggle.SyncState();

            var trans = FragmentManager.BeginTransaction();
            trans.AddToBackStack(null);
            var fragment = new HomeFragment();

            trans.Add(Resource.Id.container, fragment);
            trans.Commit();

            var homeButton = FindViewById<ImageView>(Resource.Id.homeButton);
            // Loads the start route directly instead of walking back through the history.
            homeButton.Click += (sender, args) =>
            {
                if (MainView != null)
                    MainView.LoadUrl(App.Instance.InitialUrl);
            };

            // Subscribed before TryStartLocationService below so the connection event cannot be
            // missed. The service events are attached only here, because the LocationService
            // property throws until the binder exists.
            App.Instance.LocationServiceConnected += (object sender, ServiceConnectedEventArgs e) =>
            {
                Android.Util.Log.Debug(logTag, "ServiceConnected Event Raised");

                // The async lambda returns void, so HandleLocationChanged catches every exception
                // itself to keep failures from escaping here.
                App.Instance.LocationService.LocationChanged += async (object ss, LocationChangedEventArgs ee) => { await HandleLocationChanged(ss, ee); };
                App.Instance.LocationService.ProviderDisabled += HandleProviderDisabled;
                App.Instance.LocationService.ProviderEnabled += HandleProviderEnabled;
                App.Instance.LocationService.StatusChanged += HandleStatusChanged;
            };

            //Start Location service
            App.TryStartLocationService(this.BaseContext, this);
        }

        protected override void OnPause()
        {
            Android.Util.Log.Debug(logTag, "OnPause: Location app is moving to background");
            MainView?.ClearCache(true);
            base.OnPause();
        }

        protected override void OnResume()
        {
            Android.Util.Log.Debug(logTag, "OnResume: Location app is moving into foreground");
            base.OnResume();
        }

        protected override void OnDestroy()
        {
            Android.Util.Log.Debug(logTag, "OnDestroy: Location app is becoming inactive");

            base.OnDestroy();

            //Stop location handling
            App.StopLocationService();
        }

        /// <summary>
        /// Logged in only when the cookie string for BaseUrl contains both token names. It is a
        /// substring test, so the text counts wherever it appears in the string.
        /// </summary>
        protected bool IsLoggedIn()
        {
            if (CookieManager.Instance.HasCookies)
            {
                var cookie = CookieManager.Instance.GetCookie(App.Instance.BaseUrl);
                return cookie != null &&
                    cookie.Contains("access_token") &&
                    cookie.Contains("refresh_token");
            }

            return false;
        }

        #region Permissions

        /// <summary>
        /// Reacts only to the location permission. After a grant the retry also checks the GPS
        /// provider and may show its dialog.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            if (permissions != null && permissions.Contains(Manifest.Permission.AccessFineLocation))
            {
                var grant = GetPermissionGrant(Manifest.Permission.AccessFineLocation, permissions, grantResults);
                if (grant == Permission.Granted)
                {
                    //Try to start location service - again - and check that the GPS Provider is enabled and that the service started
                    App.TryStartLocationService(this.BaseContext, this);
                }
            }
        }

        /// <summary>
        /// Returns the result at the same index as the permission in the request, or null when the
        /// permission is absent; results must be parallel to permissions.
        /// </summary>
        private Permission? GetPermissionGrant(string permission, string[] permissions, Permission[] results)
        {
            if (permissions != null && permissions.Contains(permission))
            {
                var index = permissions.ToList().IndexOf(permission);
                return results[index];
            }
            return null;
        }

        #endregion

        #region Location Event Handlers

        public async Task HandleLocationChanged(object sender, LocationChangedEventArgs e)
        {
            Location location = e.Location;
            try
            {
                //handle location changed, these can pop quite fast
                if (MainView == null)
                    return;

                if (e.Location.IsFromMockProvider)
                    return;

                // Invariant formatting keeps a decimal point in every locale; latitude comes
                // before longitude, as in "POINT(59.91 10.75)".
                var locationWKT = FormattableString.Invariant($"POINT({location.Latitude} {location.Longitude})");

                var sendLocation = false;
                var now = DateTime.UtcNow;
                lock (App.Instance.LocationLastUpdatedUtcSyncRoot)
                {
                    // Sends when speed in metres per second times the seconds since the last send
                    // reaches 1, or when at least 2 seconds have passed. For example, 0.4 m/s
                    // after 3 s gives 1.2 and sends, while a standstill sends only every 2 s. The
                    // timestamp is tested and updated under the same lock, so two fixes arriving
                    // together cannot both send.
                    sendLocation =
                        new[]
                        {
                            location.Speed * (now - App.Instance.LocationLastUpdatedUtc).TotalSeconds >= 1.0,
                            now - TimeSpan.FromSeconds(2) >= App.Instance.LocationLastUpdatedUtc // send at least every 2 seconds
                        }.Any(send => send);

                    if (sendLocation) App.Instance.LocationLastUpdatedUtc = now;
                }

                if (sendLocation && CookieManager.Instance.HasCookies)
                {
                    var cookie = CookieManager.Instance.GetCookie(App.Instance.BaseUrl);
                    if (this.IsLoggedIn())
                    {
                        Android.Util.Log.Debug(logTag, $"Relaying {locationWKT}");
                        // A new client is built for each relay, with a 2 second timeout and the
                        // native handler factory, and disposed after the call.
                        using (var client = new RestSharp.Portable.HttpClient.RestClient(App.Instance.BaseUrl)
                        {
                            HttpClientFactory = new ModernHttpClientFactory(),
                            Timeout = TimeSpan.FromSeconds(2)
                        })
                        {
                            var request = new RestSharp.Portable.RestRequest("/api/userlocations", RestSharp.Portable.Method.POST);
                            // The WebView's cookie string and a referer to the single-page site go
                            // along with each relay, so the server sees the same session as the
                            // page.
                            request.AddOrUpdateHeader("cookie", cookie);
                            request.AddOrUpdateHeader("referer", App.Instance.BaseUrl + "/spa/");
                            // The body is a JSON array holding one object, and its Timestamp is
                            // the time of sending, not the time of the fix.
                            request.AddJsonBody(
                                new[]
                                {
                                    new { Location = locationWKT, Timestamp = DateTime.UtcNow }
                                });

                            var response = await client.Execute(request);
                            // Only status codes of 400 and above are logged. Network errors and
                            // timeouts throw and end up in the catch below.
                            if ((int)response.StatusCode >= 400)
                            {
                                Android.Util.Log.Debug(logTag, $"Relay point result ({response.StatusCode}) {response.StatusDescription}");
                            }
                        }
                    }
                    else
                    {
                        Android.Util.Log.Debug(logTag, "No cookies, no relay, no deal");
                    }
                }
            }
            catch (Exception ex)
            {
                Android.Util.Log.Debug(logTag, "Error relaying location: " + ex.Message);
            }
        }

        public void HandleProviderDisabled(object sender, ProviderDisabledEventArgs e)
        {
            Android.Util.Log.Debug(logTag, "Location provider disabled event raised");
        }

        public void HandleProviderEnabled(object sender, ProviderEnabledEventArgs e)
        {
            Android.Util.Log.Debug(logTag, "Location provider enabled event raised");
        }

        public void HandleStatusChanged(object sender, StatusChangedEventArgs e)
        {
            Android.Util.Log.Debug(logTag, "Location status changed, event raised");
        }

        #endregion

        public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.NavMenu, menu);
            if(menu != null)
            {
                // The help and feedback items are inflated but always hidden.
                menu.FindItem(Resource.Id.nav_help_item).SetVisible(false);
                menu.FindItem(Resource.Id.nav_feedback_item).SetVisible(false);
            }
            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Holds one pending callback at a time; a second StartActivity before the first result
        /// replaces it.
        /// </summary>
        private Action<int, Android.App.Result, Android.Content.Intent> _resultCallback;

        public void StartActivity(Intent intent, int requestCode, Action<int, Android.App.Result, Android.Content.Intent> resultCallback)
        {
            _resultCallback = resultCallback;
            StartActivityForResult(intent, requestCode);
        }

        /// <summary>
        /// The callback runs for any request code and is then cleared, so each caller checks the
        /// code itself, as FenritorWebChromeClient does.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (_resultCallback != null)
            {
                _resultCallback(requestCode, resultCode, data);
                _resultCallback = null;
            }
        }

        /// <summary>
        /// Builds "{BaseUrl}/spa/#/{page}". Map opens only when the permission and GPS are ready,
        /// while driveby and events open in any case and only prompt. Logout clears every cookie,
        /// loads the base URL and skips the route load. An item not listed leaves page empty and
        /// loads the "#/" root.
        /// </summary>
        private void NavigationView_NavigationItemSelected(object sender, NavigationView.NavigationItemSelectedEventArgs e)
        {
            var gotoUrl = true;
            var url = $"{App.Instance.BaseUrl}/spa/#/";
            var page = "";
            switch (e.MenuItem.ItemId)
            {
                case Resource.Id.nav_home_item:
                    page = "home";
                    break;
                case Resource.Id.nav_garage_item:
                    page = "garage";
                    break;
                case Resource.Id.nav_friends_item:
                    page = "friends";
                    break;
                case Resource.Id.nav_map_item:
                    gotoUrl = App.CheckOrRequestLocation(this.BaseContext, this);
                    page = "map";
                    break;
                case Resource.Id.nav_driveby_item:
                    App.CheckOrRequestLocation(this.BaseContext, this);
                    page = "driveby";
                    break;
                case Resource.Id.nav_events_item:
                    App.CheckOrRequestLocation(this.BaseContext, this);
                    page = "events";
                    break;
                case Resource.Id.nav_blindspots_item:
                    page = "blindspots";
                    break;
                case Resource.Id.nav_rewards_item:
                    page = "rewards";
                    break;
                case Resource.Id.nav_profile_item:
                    page = "profile";
                    break;
                case Resource.Id.nav_logout_item:
                    gotoUrl = false;
                    CookieManager.Instance.RemoveAllCookie();
                    if (MainView != null)
                        MainView.LoadUrl(App.Instance.BaseUrl);
                    page = "loggedout";
                    break;
            }

            if (MainView != null && gotoUrl)
                MainView.LoadUrl($"{url}{page}");

            // The drawer closes after every selection, including logout.
            drawerLayout.CloseDrawers();
        }
    }
}
