/*
 * Pairs this PC with a relay by redeeming a connection code for a mac token, either from a typed
 * code (Activation) or from a QR invitation that is polled on both the production and the sandbox
 * relay (QRConnectionSetup). ActivateAsync normalizes and checks the code, stores a pending
 * redemption with a stable id, and saves the Configuration that RedeemAsync builds from the
 * relay's reply. QRConnectionSetup keeps its progress in a ConnectionSetupRecord that is written
 * to the store before Record is replaced, so a reopened app resumes at the same step. Prepare
 * registers the tickets, Advance polls until a code appears and redeems it, PublishReady pairs and
 * reports back, and Cancel deletes both tickets.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PocketVibe.Core;

public sealed class Activation(HttpClient client, IPairingStore store)
{
    private readonly HttpClient client = client;
    private readonly IPairingStore store = store;

    public const string Production = "https://relay.example";
    public const string LegacySandbox = "https://legacy-relay-sandbox.example";
    public const string Sandbox = "https://relay-sandbox.example";

    /// <summary>
    /// Removes whitespace and hyphens and uppercases, so "s1a2b-3c4d" becomes "S1A2B3C4D"; this
    /// undoes the hyphenated grouping that PairingCode.Formatted produces.
    /// </summary>
    public static string Normalize(string code) => string.Concat(code.Where(c => !char.IsWhiteSpace(c) && c != '-')).ToUpperInvariant();

    public async Task<Configuration> ActivateAsync(string value, string name, string codexHome, CancellationToken cancellation = default)
    {
        if (store.Load() is not null) throw new InvalidOperationException("This PC is already paired.");
        var code = Normalize(value);
        // After normalization the code must be exactly 16 hex digits, optionally led by S, which
        // marks a sandbox code.
        if (!Regex.IsMatch(code, "\\AS?[A-F0-9]{16}\\z")) throw new InvalidDataException("Enter the complete connection code shown on your iPhone.");
        var pending = store.Pending();
        // The pending id is kept when the same code is entered again, so a retry sends the same
        // redemptionId; a new code or an empty id gets a fresh Guid, saved before any network
        // call.
        if (pending?.Code != code || pending.Id == Guid.Empty) { pending = new(code, Guid.NewGuid()); store.SavePending(pending); }
        var configuration = await RedeemAsync(pending, name, codexHome, cancellation);
        store.Save(configuration);
        return configuration;
    }

    public async Task<Configuration> RedeemAsync(Redemption pending, string name, string codexHome, CancellationToken cancellation = default)
    {
        var code = pending.Code;
        // Checked again here because the Redemption can also come from QRConnectionSetup, not only
        // from ActivateAsync.
        if (!Regex.IsMatch(code, "\\AS?[A-F0-9]{16}\\z") || pending.Id == Guid.Empty) throw new InvalidDataException("The saved connection request is invalid.");
        var relay = code.StartsWith('S') ? Sandbox : Production;
        // The device name is cut to its first 80 characters; the relay is chosen from the code's S
        // prefix.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{relay}/v1/activate")
        {
            Content = JsonContent.Create(new { code, redemptionId = pending.Id.ToString("D"), deviceName = name[..Math.Min(80, name.Length)] })
        };
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The deadline is the client timeout capped at 30 seconds: a 10 second client timeout
        // gives 10, and an infinite one gives 30. The linked source still honors the caller's
        // token.
        var timeout = client.Timeout == Timeout.InfiniteTimeSpan ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(Math.Min(30, client.Timeout.TotalSeconds));
        deadline.CancelAfter(timeout);
        cancellation = deadline.Token;
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        // Buffers at most 4096 bytes of body, so a larger response fails here instead of being
        // parsed.
        await response.Content.LoadIntoBufferAsync(4096, cancellation);
        if (!response.IsSuccessStatusCode)
        {
            // Only a 400 whose JSON has errorCode "activation_expired" becomes
            // ExpiredActivationException, which the JsonException catch does not swallow; every
            // other failure, including an unreadable 400 body, ends in the HttpRequestException
            // carrying the status code.
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                try
                {
                    var error = await response.Content.ReadFromJsonAsync<JsonElement>(cancellation);
                    if (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("errorCode", out var value) && value.ValueKind == JsonValueKind.String && value.GetString() == "activation_expired") throw new ExpiredActivationException();
                }
                catch (JsonException) { }
            }
            throw new HttpRequestException("Activation could not finish. Keep this code and try again.", null, response.StatusCode);
        }
        JsonElement payload;
        try { payload = await response.Content.ReadFromJsonAsync<JsonElement>(cancellation); }
        catch (JsonException) { throw new InvalidDataException("The activation response is invalid."); }
        // Success needs a JSON object with a string macToken; anything else is reported as invalid
        // data.
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty("macToken", out var token) || token.ValueKind != JsonValueKind.String) throw new InvalidDataException("The activation response is invalid.");
        var configuration = new Configuration(relay, token.GetString()!, codexHome);
        configuration.Validate();
        return configuration;
    }

    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// Setup state stored between steps: Environment and Code are set together once a relay returns a
/// code, Target after redemption, Pairing after PublishReady, and ActivationExpired once the relay
/// reports expiry.
/// </summary>
public sealed record ConnectionSetupRecord(
    EncryptedInvitation Invitation,
    string ProductionKey,
    string SandboxKey,
    Guid RedemptionId,
    string? Environment = null,
    string? Code = null,
    Configuration? Target = null,
    PairingCode? Pairing = null,
    bool ActivationExpired = false);

public sealed class QRConnectionSetup
{
    private readonly HttpClient client;
    private readonly IConnectionSetupStore store;
    private readonly Func<DateTimeOffset> now;
    public ConnectionSetupRecord Record { get; private set; }
    /// <summary>
    /// ExpiresAt is in Unix milliseconds and is compared with the injected clock.
    /// </summary>
    public bool Expired => Record.Invitation.ExpiresAt <= now().ToUnixTimeMilliseconds();
    /// <summary>
    /// A new QR may replace this one when the relay expired the activation before any target
    /// existed and nothing is paired, or when the invitation expired and either no code arrived or
    /// redemption finished and matches the stored configuration.
    /// </summary>
    public bool CanReplace => (Record.ActivationExpired && Record.Target is null && store.Load() is null) || (Expired && (Record.Code is null || (Record.Target is not null && Record.Target == store.Load())));

    public QRConnectionSetup(HttpClient client, IConnectionSetupStore store, EncryptionIdentity identity, Func<DateTimeOffset>? now = null)
    {
        this.client = client;
        this.store = store;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        var setup = store.LoadSetup();
        var target = store.Load();
        if (setup is not null)
        {
            // A saved setup is resumed only if it belongs to this identity's certificate, has a
            // redemption id and hex keys, matches any stored configuration, and names a known
            // environment; otherwise it throws rather than guess.
            if (setup.Invitation.Certificate != identity.Fingerprint || setup.RedemptionId == Guid.Empty || !EncryptedInvitation.Hex(setup.ProductionKey) || !EncryptedInvitation.Hex(setup.SandboxKey) || (target is not null && target != setup.Target) || !new[] { null, "production", "sandbox" }.Contains(setup.Environment)) throw new InvalidDataException("The saved computer connection changed. Reopen Pocket Vibe and retry.");
            // Environment and Code must be both null or both set, and ActivationExpired is valid
            // only with a code and no target.
            if (setup.Environment is null != (setup.Code is null) || (setup.ActivationExpired && (setup.Code is null || setup.Target is not null))) throw new InvalidDataException("The saved computer connection changed. Reopen Pocket Vibe and retry.");
            Record = setup;
            return;
        }
        // A fresh setup is refused while a configuration or a typed-code redemption is pending.
        if (target is not null || store.Pending() is not null) throw new InvalidOperationException("Finish the saved connection before creating a QR code.");
        // One random secret per environment and a new redemption id, saved at once so a restart
        // reuses them.
        Record = new(EncryptedInvitation.Create(identity.Fingerprint, this.now()), EncryptedInvitation.RandomSecret(), EncryptedInvitation.RandomSecret(), Guid.NewGuid());
        store.SaveSetup(Record);
    }

    private void Save(ConnectionSetupRecord value) { store.SaveSetup(value); Record = value; }

    private string Key(string environment) => environment == "sandbox" ? Record.SandboxKey : Record.ProductionKey;

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes; Prepare registers only hashes, while Request sends
    /// the raw key as the bearer token.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    private async Task<JsonElement> Request(string environment, HttpMethod method, object? body, CancellationToken cancellation)
    {
        var ticket = Record.Invitation.Ticket(environment);
        if (!EncryptedInvitation.Hex(ticket.Id)) throw new InvalidDataException("Invalid connection ticket.");
        var relay = environment == "sandbox" ? Activation.Sandbox : Activation.Production;
        using var request = new HttpRequestMessage(method, $"{relay}/v1/connect/{ticket.Id}");
        request.Headers.Authorization = new("Bearer", Key(environment));
        if (body is not null) request.Content = JsonContent.Create(body);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // A DELETE answered with 410 Gone counts as done and returns an undefined JsonElement, so
        // Cancel can go on.
        if (method == HttpMethod.Delete && response.StatusCode == System.Net.HttpStatusCode.Gone) return default;
        // Any status other than 200 fails, including other 2xx codes.
        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new HttpRequestException("Could not reach the connection service. Keep this QR code and retry.", null, response.StatusCode);
        // Bodies over 8192 bytes fail here.
        await response.Content.LoadIntoBufferAsync(8192, timeout.Token);
        return await response.Content.ReadFromJsonAsync<JsonElement>(timeout.Token);
    }

    public async Task Prepare(CancellationToken cancellation = default)
    {
        Record.Invitation.Validate(now());
        // Production is registered first; a failure there throws before sandbox is tried.
        foreach (var environment in new[] { "production", "sandbox" })
            await Request(environment, HttpMethod.Post, new { keyHash = Hash(Key(environment)), ticketHash = Hash(Record.Invitation.Ticket(environment).Key), expiresAt = Record.Invitation.ExpiresAt }, cancellation);
    }

    public async Task<Configuration?> Advance(string name, string home, CancellationToken cancellation = default)
    {
        // Expiry is final for this record; only a replacement setup can continue.
        if (Record.ActivationExpired) throw new ExpiredActivationException();
        if (Record.Target is null)
        {
            if (Record.Code is null)
            {
                Record.Invitation.Validate(now());
                Exception? failure = null;
                // An HTTP failure in one environment is kept and the next is tried; any other
                // exception propagates.
                foreach (var environment in new[] { "production", "sandbox" })
                {
                    JsonElement response;
                    try { response = await Request(environment, HttpMethod.Get, null, cancellation); }
                    catch (HttpRequestException error) { failure = error; continue; }
                    // The echoed expiresAt must equal this invitation's, tying the response to
                    // this QR code.
                    if (response.GetProperty("expiresAt").GetInt64() != Record.Invitation.ExpiresAt) throw new InvalidDataException("The connection response does not match this QR code.");
                    if (response.TryGetProperty("code", out var value) && value.ValueKind != JsonValueKind.Null)
                    {
                        var code = value.GetString() ?? "";
                        // Sandbox codes must start with S and production codes must not, so
                        // RedeemAsync picks the relay the code came from.
                        if (!Regex.IsMatch(code, environment == "sandbox" ? "\\AS[A-F0-9]{16}\\z" : "\\A[A-F0-9]{16}\\z")) throw new InvalidDataException("The connection response is invalid.");
                        // Saved before redeeming, so a restart redeems the same code with the same
                        // RedemptionId.
                        Save(Record with { Environment = environment, Code = code });
                        break;
                    }
                }
                // With no code yet, the last HTTP failure is rethrown if any occurred; otherwise
                // null tells the caller to poll again.
                if (Record.Code is null) { if (failure is not null) throw failure; return null; }
            }
            Configuration target;
            try { target = await new Activation(client, store).RedeemAsync(new(Record.Code!, Record.RedemptionId), name, home, cancellation); }
            catch (ExpiredActivationException) { Save(Record with { ActivationExpired = true }); throw; }
            Save(Record with { Target = target });
        }
        // Writes the configuration only when none exists; a repeat call returns the same Target,
        // and a different stored one throws.
        var existing = store.Load();
        if (existing is null) store.Save(Record.Target!);
        else if (existing != Record.Target) throw new InvalidDataException("The saved computer connection changed.");
        return Record.Target!;
    }

    public async Task PublishReady(CancellationToken cancellation = default)
    {
        // Needs a completed Advance, since both the host id and the relay environment come from
        // it.
        if (Record.Target is null || Record.Environment is null) throw new InvalidOperationException("The computer has not connected yet.");
        Record.Invitation.Validate(now());
        var admin = new RelayAdmin(client, Record.Target!);
        if (Record.Pairing is null)
            Save(Record with { Pairing = admin.CreateCode() with { ExpiresAt = DateTimeOffset.FromUnixTimeMilliseconds(Record.Invitation.ExpiresAt) } });
        await admin.Pair(Record.Pairing!, cancellation);
        // Pairing with the relay happens first, then the local invite, then the PATCH reporting
        // hostId and pairingCode.
        store.Invite(Record.Invitation.Device(Record.Environment, Record.Target!.HostId, Record.Pairing!.Code));
        await Request(Record.Environment, HttpMethod.Patch, new { hostId = Record.Target!.HostId, pairingCode = Record.Pairing!.Code }, cancellation);
    }

    public async Task Cancel(CancellationToken cancellation = default)
    {
        // While a received code is still being redeemed, cancelling is refused unless CanReplace
        // allows it.
        if (Record.Code is not null && Record.Target is null && !CanReplace) throw new InvalidOperationException("This PC is completing its connection. Keep Pocket Vibe open and retry.");
        foreach (var environment in new[] { "production", "sandbox" }) await Request(environment, HttpMethod.Delete, null, cancellation);
        // The setup is cleared only after both deletes succeed.
        store.ClearSetup();
    }
}
