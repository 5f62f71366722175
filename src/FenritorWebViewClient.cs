/*
 * Ties the WebView's page state to the native toolbar and drawer. After each page load it runs a
 * script that reports whether a login form is on the page; on login pages it hides the action bar
 * and locks the drawer closed, and on other pages it shows and unlocks them. When loading a page
 * of the site fails, it loads a bundled error page.
 */
using Android.Graphics;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Webkit;
using System.Text.RegularExpressions;

namespace WelsaNor.Droid
{
    class FenritorWebViewClient : WebViewClient
    {
        private AppCompatActivity Activity { get; set; }

        /// <summary>
        /// Wrapping the script in an immediately invoked function lets it use return statements,
        /// and EvaluateJavascript passes the returned value to the callback.
        /// </summary>
        protected string BuildJavascript(string command)
        {
            return $"(function(){{ {command} }})();";
        }
        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);

            var javascript = @"
                if (document.getElementsByClassName('login-wrapper').length > 0)
                {
                    return '0';
                }
                else
                {
                    return '1';
                }";

            // Each branch acts only when the action bar's current state differs, so loading
            // several pages of the same kind in a row changes nothing.
            view.EvaluateJavascript(BuildJavascript(javascript), new ValueCallback<string>((val) =>
            {
                var drawer = Activity.FindViewById<DrawerLayout>(Resource.Id.drawerLayout);
                var navigationView = Activity.FindViewById<NavigationView>(Resource.Id.navigationView);

                if (val != null)
                {
                    if (Activity?.SupportActionBar != null && drawer != null && navigationView != null)
                    {
                        // Hide actionbar when not logged in
                        if (val == "0" && Activity.SupportActionBar.IsShowing)
                        {
                            Activity.SupportActionBar.Hide();
                            drawer.SetDrawerLockMode(DrawerLayout.LockModeLockedClosed);
                        }
                        // Show actionbar when logged in
                        else if (val == "1" && !Activity.SupportActionBar.IsShowing)
                        {
                            Activity.SupportActionBar.Show();
                            drawer.SetDrawerLockMode(DrawerLayout.LockModeUnlocked);
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// The error page replaces the view only when the failing URL is null or matches the
        /// pattern for the site itself: a scheme, one subdomain label, the site's domain, and
        /// optionally a path starting with "spa". Failures on other hosts leave the current page
        /// alone.
        /// </summary>
        public override void OnReceivedError(WebView view, [GeneratedEnum] ClientError errorCode, string description, string failingUrl)
        {
            var baseUrlPattern = @"https?\:\/\/[^\.]+\.fenritor\.example\/?(spa.*)?$";
            if (failingUrl == null || Regex.IsMatch(failingUrl, baseUrlPattern))
            {
                view.LoadUrl("file:///android_asset/errorPages/error.html");
            }
        }

        /// <summary>
        /// This overload only defers to the base class, so the error page comes only from the
        /// overload above.
        /// </summary>
        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            base.OnReceivedError(view, request, error);
        }

        public FenritorWebViewClient(AppCompatActivity activity)
        {
            Activity = activity;
        }
    }
}
