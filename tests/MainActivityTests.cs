/*
 * Runs xUnit tests that start MainActivity through an Instrumentation host and check what the app
 * does afterwards. The host records started activities, permission requests, dialogs, services and
 * connections, and each test asserts on those records. Other checks read the WebView's URL, the
 * cookies, and the app's log lines captured from Console. The constructor redirects Console and
 * clears cookies before each test, and Dispose destroys the activity after it. Launch sets the
 * location permission and the GPS provider state before the activity starts, because the activity
 * reads both when it is created. Tests that need the location service then call WaitBound, since
 * the service is bound on a separate task.
 */
using System.Diagnostics;
using System.Globalization;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.Provider;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.Widget;
using Android.Webkit;
using Android.Widget;
using WelsaNor.Droid.Services;

// App is a process-wide singleton: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelsaNor.Droid.Tests;

// Each test starts MainActivity through a new stand-in host, and closes it at its end.
public class MainActivityTests : IDisposable
{
    const string Site = "https://app.fenritor.example";
    const string Home = Site + "/spa/#/home";
    const string FineLocation = Manifest.Permission.AccessFineLocation;
    /// <summary>
    /// A fresh host per test, because xUnit builds a new class instance for each test, so the
    /// recorded lists start empty every time.
    /// </summary>
    readonly Instrumentation host = new();
    /// <summary>
    /// Collects everything written to Console, including the app's "D/MainActivity: ..." lines that
    /// tests search for.
    /// </summary>
    readonly StringWriter log = new();
    MainActivity activity;

    public MainActivityTests()
    {
        Console.SetOut(log);
        // Clears tokens left by an earlier test so a test is logged in only when it sets its own
        // cookie.
        CookieManager.Instance.RemoveAllCookie();
    }

    /// <summary>
    /// Looked up on each use so it follows the current activity after a relaunch.
    /// </summary>
    WebView WebView => activity.FindViewById<WebView>(Resource.Id.webView);

    [Fact]
    public void LaunchShowsTheTitledActionBarAndTheHomePage()
    {
        Launch();

        Assert.Equal("Fenritor", activity.SupportActionBar.Title);
        Assert.True(activity.SupportActionBar.DisplayHomeAsUp);
        Assert.Equal($"fenritor-android-{typeof(App).Assembly.GetName().Version}", WebView.Settings.UserAgentString);
        Assert.True(WebView.Settings.JavaScriptEnabled);
        Assert.Equal(Home, WebView.Url);
        // The home page is pushed above the bundled loading page, so one step back returns to that
        // page.
        WebView.GoBack();
        Assert.Equal("file:///android_asset/loadingPage/loading.html", WebView.Url);
    }

    [Fact]
    public void DrawerItemsLoadTheirPageAndCloseTheDrawer()
    {
        // A token is set so that the logout check at the end proves cookies really get removed.
        CookieManager.Instance.SetCookie(Site, "access_token=a");
        Launch();
        var drawer = activity.FindViewById<DrawerLayout>(Resource.Id.drawerLayout);
        var navigationView = activity.FindViewById<NavigationView>(Resource.Id.navigationView);

        foreach (var page in new[] { "garage", "friends", "blindspots", "rewards", "profile", "home" })
        {
            drawer.OpenDrawer(navigationView);
            // Resolves the item id by reflection from the page name, e.g. "garage" gives
            // Resource.Id.nav_garage_item.
            Pick((int)typeof(Resource.Id).GetField($"nav_{page}_item").GetValue(null));
            Assert.Equal($"{Site}/spa/#/{page}", WebView.Url);
            Assert.False(drawer.IsDrawerOpen(navigationView));
        }

        Pick(Resource.Id.nav_logout_item);
        Assert.False(CookieManager.Instance.HasCookies);
        Assert.Equal(Site, WebView.Url);
    }

    [Fact]
    public void HomeButtonLoadsTheHomePage()
    {
        Launch();
        // Leaves home first, so that the button's effect shows up as a change of URL.
        Pick(Resource.Id.nav_garage_item);

        activity.FindViewById<ImageView>(Resource.Id.homeButton).PerformClick();

        Assert.Equal(Home, WebView.Url);
    }

    [Fact]
    public void BackGoesBackInTheWebViewAndFromHomeOrTheFirstPageToTheHomeScreen()
    {
        Launch();
        Pick(Resource.Id.nav_garage_item);

        // From garage, Back steps back inside the WebView to Home and starts no activity. A second
        // Back from Home opens the launcher home screen.
        activity.OnBackPressed();
        Assert.Equal(Home, WebView.Url);
        Assert.Empty(host.StartedActivities);
        activity.OnBackPressed();
        var home = Assert.Single(host.StartedActivities).Intent;
        Assert.Equal((Intent.ActionMain, Intent.CategoryHome), (home.Action, home.Categories.Single()));

        // Back from the first page (the loading page) also opens the home screen, so two starts
        // are recorded in all.
        WebView.GoBack();
        activity.OnBackPressed();
        Assert.Equal(2, host.StartedActivities.Count);
    }

    [Fact]
    public void OptionsMenuHidesHelpAndFeedback()
    {
        Launch();

        Assert.False(host.OptionsMenu.FindItem(Resource.Id.nav_help_item).IsVisible);
        Assert.False(host.OptionsMenu.FindItem(Resource.Id.nav_feedback_item).IsVisible);
        Assert.True(host.OptionsMenu.FindItem(Resource.Id.nav_home_item).IsVisible);
    }

    [Fact]
    public void LaunchAsksForThePermissionAndStartsTheServiceOnceGranted()
    {
        Launch(gps: true);
        // GPS is on but nothing is granted, so launch asks for the permission with request code 2.
        // A Denied answer starts no service and triggers no second request.
        activity.OnRequestPermissionsResult(2, new[] { FineLocation }, new[] { Permission.Denied });
        var (permissions, requestCode) = Assert.Single(host.PermissionRequests);
        Assert.Equal((FineLocation, 2), (permissions.Single(), requestCode));
        Assert.Empty(host.Services);

        // The grant is recorded in the host before the result is reported, matching what the
        // activity finds when it checks again.
        host.GrantedPermissions.Add(FineLocation);
        activity.OnRequestPermissionsResult(2, new[] { FineLocation }, new[] { Permission.Granted });
        WaitBound();
        // The service's provider-disabled callback has to reach MainActivity, which logs it.
        Assert.IsType<LocationService>(Assert.Single(host.Services.Values)).OnProviderDisabled(LocationManager.GpsProvider);
        Assert.Contains("D/MainActivity: Location provider disabled event raised", log.ToString());
    }

    [Fact]
    public void GpsOffAsksToOpenTheLocationSettings()
    {
        // Permission is granted but the GPS provider is off, so a dialog is shown instead of
        // starting the service.
        Launch(permission: true);
        var dialog = Assert.Single(host.Dialogs);
        Assert.Equal("GPS Location is Off", dialog.Title);

        dialog.Click(DialogButtonType.Negative);
        Assert.Empty(host.StartedActivities);
        dialog.Click(DialogButtonType.Positive);
        Assert.Equal(Settings.ActionLocationSourceSettings, Assert.Single(host.StartedActivities).Intent.Action);
        Assert.Empty(host.Services);
    }

    [Fact]
    public void MapWaitsForTheLocationWhileDrivebyAndEventsOnlyAskForIt()
    {
        Launch();
        Pick(Resource.Id.nav_map_item);
        Assert.Equal(Home, WebView.Url);
        Pick(Resource.Id.nav_driveby_item);
        Assert.EndsWith("#/driveby", WebView.Url);
        Pick(Resource.Id.nav_events_item);
        Assert.EndsWith("#/events", WebView.Url);
        // Map stays on Home without the permission, while driveby and events still navigate; four
        // permission requests are made by this point.
        Assert.Equal(4, host.PermissionRequests.Count);

        host.GrantedPermissions.Add(FineLocation);
        host.LocationManager.SetTestProviderEnabled(LocationManager.GpsProvider, true);
        // Once the permission is granted and GPS is enabled, map navigates and adds no further
        // request.
        Pick(Resource.Id.nav_map_item);
        Assert.EndsWith("#/map", WebView.Url);
        Assert.Equal(4, host.PermissionRequests.Count);
    }

    [Fact]
    public async Task GpsFixIsPostedToTheApiWhenLoggedIn()
    {
        CookieManager.Instance.SetCookie(Site, "access_token=a");
        CookieManager.Instance.SetCookie(Site, "refresh_token=r");
        Launch(permission: true, gps: true);
        // Resets the last-update time so that throttling does not skip the first fix.
        App.Instance.LocationLastUpdatedUtc = DateTime.MinValue;
        // A culture with a decimal comma: the body regex demands "59.5", so coordinates must be
        // written culture-invariantly.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        using var sent = new SentRequests();

        // The mock fix is not relayed, so the one captured request carries the second fix.
        Fix(1, 1, mock: true);
        Fix(59.5, 10.25);
        // SentRequests fails every send, so the app's error log line marks the point where the
        // attempt has finished.
        Assert.True(SpinWait.SpinUntil(() => log.ToString().Contains("D/MainActivity: Error relaying location"), 5000));
        var request = Assert.Single(sent);
        Assert.Equal($"POST {Site}/api/userlocations", $"{request.Method} {request.RequestUri}");
        Assert.Equal("access_token=a; refresh_token=r", request.Headers.GetValues("cookie").Single());
        Assert.Equal(Site + "/spa/", request.Headers.Referrer.ToString());
        // The point is written latitude first: Fix(59.5, 10.25) gives "POINT(59.5 10.25)".
        Assert.Matches(@"^\[{""Location"":""POINT\(59\.5 10\.25\)"",""Timestamp"":""[-:.\dTZ]+""}]$", await request.Content.ReadAsStringAsync());

        // within 2 seconds at speed 0, then without both tokens
        Fix(1, 2);
        // The first Fix(1, 2) is skipped; now the time is reset and only one of the two tokens is
        // kept, so the next fix is skipped too.
        App.Instance.LocationLastUpdatedUtc = DateTime.MinValue;
        CookieManager.Instance.RemoveAllCookie();
        CookieManager.Instance.SetCookie(Site, "access_token=a");
        Fix(1, 2);
        // Splitting on "Relaying" and skipping the first piece counts its occurrences, which must
        // be exactly one.
        Assert.Single(log.ToString().Split("Relaying").Skip(1));
    }

    [Fact]
    public void ClosingStopsTheServiceSoThatItStartsAgain()
    {
        Launch(permission: true, gps: true);
        var first = App.Instance.LocationService;
        // Kept so that its disconnect callback can be called after the activity is gone.
        var connection = host.Connections.Keys.Single();
        host.Destroy(activity);
        Assert.Empty(host.Connections);
        Assert.Empty(host.Services);

        Launch(permission: true, gps: true);
        // Relaunching creates a new service instance instead of reusing the stopped one.
        Assert.NotSame(first, App.Instance.LocationService);

        // then closing with no service bound does not throw
        host.Destroy(activity);
        connection.OnServiceDisconnected(null);
        Launch();
    }

    [Fact]
    public void LoginFormHidesTheActionBarAndLocksTheDrawer()
    {
        Launch();
        var drawer = activity.FindViewById<DrawerLayout>(Resource.Id.drawerLayout);

        // ScriptResult is what the page script returns. "0" and null both mean the login form is
        // showing, so the action bar is hidden and the drawer is locked closed. "1" shows the bar
        // and unlocks the drawer.
        foreach (var (result, showing, lockMode) in new[] { ("0", false, DrawerLayout.LockModeLockedClosed), (null, false, DrawerLayout.LockModeLockedClosed), ("1", true, DrawerLayout.LockModeUnlocked) })
        {
            WebView.ScriptResult = result;
            WebView.LoadUrl(Home);
            Assert.Equal((showing, lockMode), (activity.SupportActionBar.IsShowing, drawer.DrawerLockMode));
        }
    }

    [Fact]
    public void FailedMainFrameLoadOfTheSiteShowsTheErrorPage()
    {
        Launch();

        // Neither a main-frame error on another host nor a failed sub-resource of the site
        // replaces the page.
        Fail("https://elsewhere.example/", mainFrame: true);
        Fail(Site + "/spa/main.js", mainFrame: false);
        Assert.Equal(Home, WebView.Url);
        // Only a main-frame failure on the site's own URL loads the bundled error page.
        Fail(Site + "/spa/#/garage", mainFrame: true);
        Assert.Equal("file:///android_asset/errorPages/error.html", WebView.Url);
    }

    [Fact]
    public void FileChooserResultReachesThePageOnce()
    {
        Launch();
        var callback = new Callback();
        var file = new Intent { Data = Android.Net.Uri.Parse("content://media/external/images/1") };

        // Returning true means the activity takes over the callback and starts a content picker
        // with request code 1.
        Assert.True(WebView.WebChromeClient.OnShowFileChooser(WebView, callback, new WebChromeClient.FileChooserParams()));
        var (intent, requestCode) = Assert.Single(host.StartedActivities);
        Assert.Equal((Intent.ActionGetContent, 1), (intent.Action, requestCode));
        // A cancelled pick still answers the page, once, with null.
        host.SendActivityResult(activity, 1, Result.Canceled, null);
        Assert.Null(Assert.Single(callback));
        callback.Clear();

        WebView.WebChromeClient.OnShowFileChooser(WebView, callback, new WebChromeClient.FileChooserParams());
        host.SendActivityResult(activity, 1, Result.Ok, file);
        // The repeated result is ignored: the callback receives a single array holding the picked
        // Uri.
        host.SendActivityResult(activity, 1, Result.Ok, file);
        Assert.Same(file.Data, Assert.Single(Assert.IsType<JavaArray<Java.Lang.Object>>(Assert.Single(callback)).Items));
    }

    public void Dispose() => host.Destroy(activity);

    /// <summary>
    /// Sets permission and GPS state before StartActivity, since the activity checks both at start.
    /// It waits for binding only when both are on, the only case in which the service is started.
    /// </summary>
    void Launch(bool permission = false, bool gps = false)
    {
        if (permission)
            host.GrantedPermissions.Add(FineLocation);
        host.LocationManager.SetTestProviderEnabled(LocationManager.GpsProvider, gps);
        activity = (MainActivity)host.StartActivity(typeof(MainActivity));
        if (permission && gps)
            WaitBound();
    }

    // The app binds the service on a task of its own.
    void WaitBound() => Assert.True(SpinWait.SpinUntil(() => !host.Connections.IsEmpty, 5000));

    /// <summary>
    /// Acts as if the item were chosen from the navigation drawer's menu.
    /// </summary>
    void Pick(int itemId) => activity.FindViewById<NavigationView>(Resource.Id.navigationView).Menu.PerformIdentifierAction(itemId, 0);

    /// <summary>
    /// Pushes a location through the host's GPS test provider; mock marks it as coming from a mock
    /// provider.
    /// </summary>
    void Fix(double latitude, double longitude, bool mock = false) => host.LocationManager.SetTestProviderLocation(LocationManager.GpsProvider,
        new Location(LocationManager.GpsProvider) { Latitude = latitude, Longitude = longitude, IsFromMockProvider = mock });

    /// <summary>
    /// Reports a host-lookup failure for the URL, flagged as main-frame or not.
    /// </summary>
    void Fail(string url, bool mainFrame) => WebView.WebViewClient.OnReceivedError(WebView,
        new WebResourceRequest(Android.Net.Uri.Parse(url), mainFrame), new WebResourceError(ClientError.HostLookup, "net::ERR_NAME_NOT_RESOLVED"));

    /// <summary>
    /// Records each value the page would receive, so tests can count deliveries.
    /// </summary>
    class Callback : List<Java.Lang.Object>, IValueCallback
    {
        public void OnReceiveValue(Java.Lang.Object value) => Add(value);
    }

    // Sees each request as System.Net.Http is about to send it, and fails it there: no test reaches a network.
    sealed class SentRequests : List<HttpRequestMessage>, IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>, IDisposable
    {
        /// <summary>
        /// Holds the AllListeners subscription plus one for each matching listener, so Dispose ends
        /// all of them.
        /// </summary>
        readonly List<IDisposable> subscriptions = new();

        public SentRequests() => subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(this));

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
                subscriptions.Add(listener.Subscribe(this, name => name == "System.Net.Http.Request"));
        }

        public void OnNext(KeyValuePair<string, object> e)
        {
            // The event payload exposes the message through a property named Request, read by
            // reflection.
            Add((HttpRequestMessage)e.Value.GetType().GetProperty("Request").GetValue(e.Value));
            // The exception escapes the listener's Write call inside the handler, so SendAsync
            // fails with it instead of reaching a network.
            throw new HttpRequestException("no network here");
        }

        public void Dispose() => subscriptions.ForEach(s => s.Dispose());
        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }
}
