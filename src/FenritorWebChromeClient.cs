/*
 * Lets pages in the WebView open the device's file chooser. OnShowFileChooser keeps the page's
 * callback and launches the chooser through MainActivity's callback-based StartActivity;
 * OnActivityResult then hands the parsed result to the page once and clears the callback.
 */
using Android.Webkit;

namespace WelsaNor.Droid
{
    public class FenritorWebChromeClient : WebChromeClient
    {
        private MainActivity Activity { get; set; }

        // For fileUpload's value callback
        private IValueCallback mUploadMessage;

        private static int FILECHOOSER_RESULTCODE = 1;

        /// <summary>
        /// MainActivity calls this from its own OnActivityResult for whatever request code arrives,
        /// so the code check here filters out results meant for other callers.
        /// </summary>
        private void OnActivityResult(int requestCode, Android.App.Result resultCode, Android.Content.Intent data)
        {
            if (requestCode == FILECHOOSER_RESULTCODE)
            {
                if (mUploadMessage == null)
                    return;

                mUploadMessage.OnReceiveValue(FileChooserParams.ParseResult((int)resultCode, data));
                mUploadMessage = null; //just once, as we opened the file browser
            }
        }

        public override bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, WebChromeClient.FileChooserParams fileChooserParams)
        {
            mUploadMessage = filePathCallback;
            var intent = fileChooserParams.CreateIntent();

            Activity.StartActivity(intent, FILECHOOSER_RESULTCODE, OnActivityResult);
            // Returning true tells the WebView that the app shows the chooser itself and will
            // invoke filePathCallback.
            return true;
        }

        public FenritorWebChromeClient(MainActivity activity)
        {
            Activity = activity;
        }
    }
}
