// Stand-in for RestSharp.Portable.HttpClient: RestClient sends through System.Net.Http, with its factory's handler.
using System.Net;
using System.Text;
using System.Text.Json;

namespace RestSharp.Portable
{
    public enum Method { GET, POST }

    public interface IRestClient
    {
        ICredentials Credentials { get; }
        IWebProxy Proxy { get; }
        CookieContainer CookieContainer { get; }
    }

    public interface IRestRequest { }

    public interface IRestResponse
    {
        HttpStatusCode StatusCode { get; }
        string StatusDescription { get; }
    }

    public class RestRequest(string resource, Method method) : IRestRequest
    {
        internal readonly HttpRequestMessage Message = new(new HttpMethod(method.ToString()), resource.TrimStart('/'));

        public IRestRequest AddOrUpdateHeader(string name, object value)
        {
            Message.Headers.Remove(name);
            Message.Headers.TryAddWithoutValidation(name, value?.ToString());
            return this;
        }

        public IRestRequest AddJsonBody(object obj)
        {
            Message.Content = new StringContent(JsonSerializer.Serialize(obj), Encoding.UTF8, "application/json");
            return this;
        }
    }
}

namespace RestSharp.Portable.HttpClient
{
    using RestSharp.Portable.HttpClient.Impl;

    public class RestClient(string baseUrl) : IRestClient, IDisposable
    {
        record Response(HttpStatusCode StatusCode, string StatusDescription) : IRestResponse;
        public DefaultHttpClientFactory HttpClientFactory { get; set; } = new();
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);
        public ICredentials Credentials { get; set; }
        public IWebProxy Proxy { get; set; }
        public CookieContainer CookieContainer { get; set; }

        public async Task<IRestResponse> Execute(IRestRequest request)
        {
            using var client = HttpClientFactory.CreateClient(this, request);
            client.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
            client.Timeout = Timeout;
            using var response = await client.SendAsync(((RestRequest)request).Message);
            return new Response(response.StatusCode, response.ReasonPhrase);
        }

        public void Dispose() { }
    }
}

namespace RestSharp.Portable.HttpClient.Impl
{
    public class DefaultHttpClientFactory
    {
        public virtual System.Net.Http.HttpClient CreateClient(IRestClient client, IRestRequest request) => new(CreateMessageHandler(client, request), true);
        /// <summary>
        /// This stub's handler ignores the client's Credentials, Proxy and CookieContainer, and
        /// GetProxy and GetCookies are never called. The library's factory applies them to the
        /// handler it builds.
        /// </summary>
        protected virtual HttpMessageHandler CreateMessageHandler(IRestClient client, IRestRequest request) => new HttpClientHandler();
        protected virtual IWebProxy GetProxy(IRestClient client) => client.Proxy;
        protected virtual CookieContainer GetCookies(IRestClient client, IRestRequest request) => client.CookieContainer;
    }
}

namespace RestSharp.Portable.HttpClient.Impl.Http
{
    public class RequestProxyWrapper(IWebProxy proxy) : IWebProxy
    {
        public ICredentials Credentials { get => proxy.Credentials; set => proxy.Credentials = value; }
        public Uri GetProxy(Uri destination) => proxy.GetProxy(destination);
        public bool IsBypassed(Uri host) => proxy.IsBypassed(host);
    }
}
