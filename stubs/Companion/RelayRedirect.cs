// Stands in for the network between this PC and the Pocket Vibe relay: sends requests for the named hosts
// (relay.example, relay-sandbox.example) to the stand-in relay on this machine, keeping the Host header.
namespace PocketVibe.Stubs;

public sealed class RelayRedirect(Uri target, params string[] hosts) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is { } uri && hosts.Contains(uri.Host))
        {
            request.Headers.Host = uri.Host;
            request.RequestUri = new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
        }
        return base.SendAsync(request, cancellationToken);
    }
}
