// Stand-in for ModernHttpClient's NativeMessageHandler: on this machine, the framework's own HttpClientHandler.
namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler { }
}
