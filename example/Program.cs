// The start: the stand-in host launches the app's main activity, prints what the screen shows and closes it.
using System.Reflection;
using Android.App;
using Android.Support.V7.App;
using Android.Webkit;
using WelsaNor.Droid;

var host = new Instrumentation();
var launcher = typeof(App).Assembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
var activity = (AppCompatActivity)host.StartActivity(launcher);

Console.WriteLine($"Title: {activity.SupportActionBar.Title}, action bar showing: {activity.SupportActionBar.IsShowing}");
Console.WriteLine($"WebView: {activity.FindViewById<WebView>(Resource.Id.webView).Url}");
foreach (var request in host.PermissionRequests)
    Console.WriteLine($"Asks for: {string.Join(", ", request.Permissions)}");
foreach (var dialog in host.Dialogs)
    Console.WriteLine($"Dialog: {dialog.Title}");
host.Destroy(activity);
