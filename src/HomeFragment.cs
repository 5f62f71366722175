/*
 * Hosts the app's WebView. It inflates the layout and sets up the WebView with a versioned user
 * agent, JavaScript, and the app's own view and chrome clients, then loads a bundled loading page
 * followed by the site's start page.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Graphics;
using System.Reflection;

namespace WelsaNor.Droid
{
    public class HomeFragment : Fragment
    {
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.home_fragment, container, false);

            var webview = view.FindViewById<WebView>(Resource.Id.webView);
            if (webview != null)
            {
                webview.SetBackgroundColor(new Color(69, 53, 148));

                // The cache is cleared each time the view is created, so the site's assets are
                // fetched again.
                webview.ClearCache(true);
                var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Both casts need the fragment to be attached to a MainActivity; under any other
                // host they throw InvalidCastException.
                var wvc = new FenritorWebViewClient((MainActivity)this.Activity);
                var cwc = new FenritorWebChromeClient((MainActivity)this.Activity);
                webview.Settings.UserAgentString = $"fenritor-android-{version}";
                webview.Settings.JavaScriptEnabled = true;
                webview.Settings.JavaScriptCanOpenWindowsAutomatically = true;
                webview.SetWebViewClient(wvc);
                webview.SetWebChromeClient(cwc);
                // The second LoadUrl follows at once, so the loading page shows only until the
                // remote page starts to replace it.
                webview.LoadUrl("file:///android_asset/loadingPage/loading.html");
                webview.LoadUrl(App.Instance.InitialUrl);
            }

            return view;
        }
    }
}
