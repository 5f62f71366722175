using Android.Webkit;
using System;
using System.Text.Json;

namespace WelsaNor.Droid
{
    // Hands the value that Android gives an IValueCallback on to an Action; WebView.EvaluateJavascript's result comes JSON-encoded
    public class ValueCallback<T> : Java.Lang.Object, IValueCallback
    {
        private readonly Action<T> onValue;

        public ValueCallback(Action<T> onValue)
        {
            this.onValue = onValue;
        }

        public void OnReceiveValue(Java.Lang.Object value)
        {
            onValue(JsonSerializer.Deserialize<T>(value.ToString()));
        }
    }
}
