/*
 * Tests DesktopRuntimeProtocol. It builds command-line arguments that make the app server listen
 * on loopback with a hashed token, parses the server's "listening on" line, and carries
 * newline-delimited JSON objects between streams and a WebSocket. The WebSocket tests join two
 * sockets over a real loopback TCP connection, without an HTTP handshake.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using PocketVibe.Core;

namespace PocketVibe.Tests;

public class DesktopRuntimeProtocolTests
{
    [Fact]
    public void SharedArgumentsListenOnLoopbackWithTheTokenHash()
    {
        // Convert.ToHexString gives uppercase hex, here of SHA-256 over the UTF-8 bytes of the
        // token.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("token")));
        // The stdio option is replaced by a loopback listener on port 0 with capability-token
        // auth. Only the hash of the token appears in the arguments.
        Assert.Equal(["app-server", "--listen", "ws://127.0.0.1:0", "--ws-auth", "capability-token", "--ws-token-sha256", hash],
            DesktopRuntimeProtocol.SharedArguments(["app-server", "--stdio"], "token"));
        // Arguments that already name a non-loopback listen address are refused, not rewritten.
        Assert.Throws<InvalidOperationException>(() => DesktopRuntimeProtocol.SharedArguments(["app-server", "--listen=ws://0.0.0.0:1"], "token"));
    }

    [Fact]
    public void ListeningAddressTakesOnlyLoopbackWebSockets()
    {
        // A trailing carriage return, as from Windows line endings, is tolerated.
        Assert.Equal(new Uri("ws://127.0.0.1:4500"), DesktopRuntimeProtocol.ListeningAddress("listening on: ws://127.0.0.1:4500\r"));
        Assert.Null(DesktopRuntimeProtocol.ListeningAddress("listening on: ws://0.0.0.0:4500"));
        // Port 70000 is above 65535, so the line is rejected like a non-loopback host.
        Assert.Null(DesktopRuntimeProtocol.ListeningAddress("listening on: ws://127.0.0.1:70000"));
    }

    /// <summary>
    /// Connects to a listener on an ephemeral loopback port and wraps both ends as raw WebSockets,
    /// with the accepted side as server and keep-alive pings off. Disposing the listener leaves the
    /// accepted connection open.
    /// </summary>
    private static async Task<(WebSocket Client, WebSocket Server)> Connect()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        return (WebSocket.CreateFromStream(client.GetStream(), false, null, TimeSpan.Zero), WebSocket.CreateFromStream(server.GetStream(), true, null, TimeSpan.Zero));
    }

    [Fact]
    public async Task JsonLinesCrossTheWebSocket()
    {
        var (client, server) = await Connect();
        var input = new MemoryStream(Encoding.UTF8.GetBytes("{\"id\":1,\"method\":\"a\"}\n{ \"id\": 2 }\n"));
        var output = new MemoryStream();
        // FromWebSocket is started without awaiting so it reads while the other side sends. It
        // completes once the client closes its output.
        var received = DesktopRuntimeProtocol.FromWebSocket(server, output, CancellationToken.None);
        await DesktopRuntimeProtocol.ToWebSocket(input, client, CancellationToken.None);
        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        await received;
        // The spaces in the second line are gone, so each object is re-serialized compactly and
        // ends with a newline.
        Assert.Equal("{\"id\":1,\"method\":\"a\"}\n{\"id\":2}\n", Encoding.UTF8.GetString(output.ToArray()));
    }

    [Fact]
    public async Task OversizeAndNonObjectFramesAreRefused()
    {
        var (client, server) = await Connect();
        // A JSON array line is refused because only objects may cross.
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopRuntimeProtocol.ToWebSocket(new MemoryStream("[1]\n"u8.ToArray()), client, CancellationToken.None));
        // RequestLimit + 1 zero bytes with no newline exceed the size limit.
        var oversize = new MemoryStream(new byte[DesktopRuntimeProtocol.RequestLimit + 1]);
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopRuntimeProtocol.ToWebSocket(oversize, client, CancellationToken.None));
        // The other direction also refuses a frame that is not an object.
        await server.SendAsync("[]"u8.ToArray(), WebSocketMessageType.Text, true, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopRuntimeProtocol.FromWebSocket(client, new MemoryStream(), CancellationToken.None));
    }
}
