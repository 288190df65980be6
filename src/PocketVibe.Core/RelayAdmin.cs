/*
 * Calls the relay's admin endpoints for this computer: it reads host status and the phone roster,
 * revokes a phone, and registers or revokes pairing codes. Every call goes through Request, which
 * validates the configuration, sends the MAC token as a bearer token, applies a 15-second deadline
 * and turns non-200 replies into user-facing messages. Pairing codes are generated locally and
 * only their SHA-256 hash is sent, so the plain code stays on this computer.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace PocketVibe.Core;

public sealed class RelayAdmin(HttpClient client, Configuration configuration)
{
    public async Task<HostStatus> Status(CancellationToken cancellation = default)
    {
        var status = await Request("/v1/admin/status", HttpMethod.Get, null, cancellation);
        var online = status.GetProperty("online").GetBoolean();
        // A missing or JSON null "paired" field becomes null rather than false, so callers can
        // tell an unknown pairing state from an unpaired one.
        bool? paired = status.TryGetProperty("paired", out var value) && value.ValueKind != JsonValueKind.Null ? value.GetBoolean() : null;
        return new(online, paired, PairedPhone.ReadRoster(status));
    }

    public async Task DisconnectPhone(Guid id, CancellationToken cancellation = default)
    {
        var response = await Request($"/v1/admin/phones/{id:D}", HttpMethod.Delete, null, cancellation);
        if (!response.GetProperty("revoked").GetBoolean()) throw new InvalidDataException("Disconnection could not be confirmed. Try again.");
    }

    public PairingCode CreateCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Draws twelve characters with a cryptographic generator from a 32-symbol alphabet that
        // leaves out I, O, 0 and 1, giving 32^12 = 2^60 possible codes.
        var value = string.Concat(Enumerable.Range(0, 12).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]));
        // Against the sandbox relay the code gains a leading S, making it 13 characters; it
        // expires 23 hours from now.
        return new(configuration.RelayURL == Activation.Sandbox ? "S" + value : value, DateTimeOffset.UtcNow.AddHours(23));
    }

    public Task<PairingCode> Pair(CancellationToken cancellation = default) => Pair(CreateCode(), cancellation);

    public async Task<PairingCode> Pair(PairingCode pairing, CancellationToken cancellation = default)
    {
        // The sandbox prefix is stripped before hashing, so the relay receives the hash of the 12
        // generated characters; this assumes the code came from CreateCode under the same relay
        // URL, and Cancel must hash the same way to match.
        var code = configuration.RelayURL == Activation.Sandbox ? pairing.Code[1..] : pairing.Code;
        var response = await Request("/v1/admin/pairing", HttpMethod.Post, new { codeHash = Hash(code), expiresAt = pairing.ExpiresAt.ToUnixTimeMilliseconds() }, cancellation);
        if (!response.GetProperty("ready").GetBoolean()) throw new InvalidDataException("The pairing code could not be confirmed. Try again.");
        return pairing;
    }

    public async Task Cancel(PairingCode pairing, CancellationToken cancellation = default)
    {
        var code = configuration.RelayURL == Activation.Sandbox ? pairing.Code[1..] : pairing.Code;
        var response = await Request("/v1/admin/pairing", HttpMethod.Delete, new { codeHash = Hash(code) }, cancellation);
        if (!response.GetProperty("revoked").GetBoolean()) throw new InvalidDataException("Cancellation could not be confirmed. Try again.");
    }

    private async Task<JsonElement> Request(string path, HttpMethod method, object? body, CancellationToken cancellation)
    {
        configuration.Validate();
        using var request = new HttpRequestMessage(method, configuration.RelayURL + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", configuration.MacToken);
        if (body != null) request.Content = JsonContent.Create(body);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (response.StatusCode != HttpStatusCode.OK)
        {
            var failure = response.StatusCode == HttpStatusCode.Unauthorized ? "This computer is no longer connected to your subscription. Check Subscription on your iPhone." : response.StatusCode == HttpStatusCode.Conflict ? "The connection changed. Refresh and try again." : response.StatusCode == HttpStatusCode.TooManyRequests ? "Too many requests. Wait a moment and try again." : "The connection service is unavailable. Try again shortly.";
            throw new HttpRequestException(failure);
        }
        // Buffers at most 32 KiB of body before parsing, so a larger reply fails instead of being
        // read, and the same deadline also covers reading the body.
        await response.Content.LoadIntoBufferAsync(32 * 1024, deadline.Token);
        return await response.Content.ReadFromJsonAsync<JsonElement>(deadline.Token);
    }

    private static string Hash(string code) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(code)));
}
