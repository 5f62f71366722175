// Stand-in for Mono.Android's Android.Webkit: a WebView that renders nothing and runs no JavaScript.
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;

namespace Android.Webkit
{
    public enum ClientError { FileNotFound = -14, HostLookup = -2 }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IWebResourceRequest
    {
        bool IsForMainFrame { get; }
        Android.Net.Uri Url { get; }
    }

    public class WebResourceRequest(Android.Net.Uri url, bool isForMainFrame) : Java.Lang.Object, IWebResourceRequest
    {
        public bool IsForMainFrame { get; } = isForMainFrame;
        public Android.Net.Uri Url { get; } = url;
    }

    public class WebResourceError(ClientError errorCode, string description) : Java.Lang.Object
    {
        public ClientError ErrorCode { get; } = errorCode;
        public string Description { get; } = description;
    }

    public class WebSettings : Java.Lang.Object
    {
        public string UserAgentString { get; set; }
        public bool JavaScriptEnabled { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, [GeneratedEnum] ClientError errorCode, string description, string failingUrl) { }

        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            if (request.IsForMainFrame)
                OnReceivedError(view, error.ErrorCode, error.Description, request.Url.ToString());
        }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;

        public class FileChooserParams : Java.Lang.Object
        {
            public Intent CreateIntent() => new Intent(Intent.ActionGetContent);
            public static Android.Net.Uri[] ParseResult(int resultCode, Intent data) => resultCode == (int)Result.Ok && data?.Data != null ? new[] { data.Data } : null;
        }
    }

    public class WebView : Android.Views.View
    {
        const string AssetsUrl = "file:///android_asset/";
        readonly List<string> history = new();
        int index = -1;
        public WebSettings Settings { get; } = new();
        public WebViewClient WebViewClient { get; private set; } = new();
        public WebChromeClient WebChromeClient { get; private set; } = new();
        public string Url => index < 0 ? null : history[index];

        // What the page's script returns, set by the host; EvaluateJavascript answers it as JSON text.
        public string ScriptResult { get; set; }

        public void SetWebViewClient(WebViewClient client) => WebViewClient = client;
        public void SetWebChromeClient(WebChromeClient client) => WebChromeClient = client;
        public void ClearCache(bool includeDiskFiles) { }
        public bool CanGoBack() => index > 0;
        /// <summary>
        /// The script is never run: the callback gets ScriptResult as JSON text, so a string
        /// arrives quoted and an unset result as null, where Android runs the script and passes
        /// back its result.
        /// </summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback) => resultCallback?.OnReceiveValue(JsonSerializer.Serialize(ScriptResult));

        public void GoBack()
        {
            index--;
            Load(Url);
        }

        public void LoadUrl(string url)
        {
            history.RemoveRange(++index, history.Count - index);
            history.Add(url);
            Load(url);
        }

        void Load(string url)
        {
            WebViewClient.OnPageStarted(this, url, null);
            // Only a missing asset file gives an error; any other address counts as loaded with no
            // network access, unlike Android, which fails, for example, when the host cannot be
            // found.
            if (url.StartsWith(AssetsUrl) && !File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", url.Substring(AssetsUrl.Length))))
                WebViewClient.OnReceivedError(this, new WebResourceRequest(Android.Net.Uri.Parse(url), true), new WebResourceError(ClientError.FileNotFound, "net::ERR_FILE_NOT_FOUND"));
            WebViewClient.OnPageFinished(this, url);
        }
    }

    // Keeps the name=value pair of each cookie set, per host.
    public class CookieManager : Java.Lang.Object
    {
        readonly Dictionary<string, Dictionary<string, string>> cookies = new();
        public static CookieManager Instance { get; } = new();
        public bool HasCookies => cookies.Count > 0;
        public void RemoveAllCookie() => cookies.Clear();

        /// <summary>
        /// Attributes after the first ';', such as expiry or path, are ignored, though Android's
        /// cookie store honors them.
        /// </summary>
        public void SetCookie(string url, string value)
        {
            var pair = value.Split(';')[0].Split('=', 2);
            var host = new System.Uri(url).Host;
            cookies[host] = cookies.GetValueOrDefault(host) ?? new();
            cookies[host][pair[0].Trim()] = pair.Length > 1 ? pair[1] : "";
        }

        public string GetCookie(string url) =>
            cookies.TryGetValue(new System.Uri(url).Host, out var pairs) ? string.Join("; ", pairs.Select(p => $"{p.Key}={p.Value}")) : null;
    }
}
