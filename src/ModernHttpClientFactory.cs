/*
 * Gives RestSharp.Portable clients a ModernHttpClient NativeMessageHandler in place of the default
 * handler. It carries over the proxy, cookie container and credentials that the base factory finds
 * for the client and request. MainActivity uses it on the client that relays location updates.
 */
using ModernHttpClient;
using RestSharp.Portable;
using RestSharp.Portable.HttpClient.Impl;
using RestSharp.Portable.HttpClient.Impl.Http;
using System.Net;
using System.Net.Http;

namespace WelsaNor.Droid
{
    // Class based on post form StackOverlow: https://stackoverflow.com/questions/36075466/restsharp-portable-and-xamarin-or-there-was-an-error-sending-this-request-into
    // Used as a replacement for the default HttpClientFactory when trying to make
    // a SSL REST call to secure webpage.
    public class ModernHttpClientFactory : DefaultHttpClientFactory
    {
        protected override HttpMessageHandler CreateMessageHandler(IRestClient client, IRestRequest request)
        {
            // Each value comes from the base factory or the client and may be null; only non-null
            // values are applied below.
            var proxy = this.GetProxy(client);
            var cookies = this.GetCookies(client, request);
            var credentials = client.Credentials;

            var nativehandler = new NativeMessageHandler();
            // A proxy is set only when the native handler supports proxies and the client has one
            // configured.
            if (nativehandler.SupportsProxy)
            {
                if (proxy != null)
                {
                    nativehandler.UseProxy = true;
                    nativehandler.Proxy = new RequestProxyWrapper(proxy);
                }
            }

            // Without a container, cookies travel only as explicit headers, which is how the
            // location relay sends them.
            if (cookies != null)
            {
                nativehandler.UseCookies = true;
                nativehandler.CookieContainer = cookies;
            }

            if (credentials != null)
                nativehandler.Credentials = credentials;

            return nativehandler;
        }
    }
}
