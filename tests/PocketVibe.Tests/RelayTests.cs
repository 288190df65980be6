/*
 * Tests activation, QR setup and phone pairing against the in-process relay stub. Stubs.Client
 * sends production and sandbox relay traffic to that stub. Each test plays the iPhone by posting
 * to the stub's iphone routes and plays the PC through Activation, QRConnectionSetup and
 * RelayAdmin. Results are saved in a SecureStore in a new temp folder.
 */
using PocketVibe.Core;

namespace PocketVibe.Tests;

public class RelayTests
{
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own client and empty store.
    /// </summary>
    private readonly HttpClient client = Stubs.Client();
    private readonly SecureStore store = new(SecureStoreTests.Folder());

    [Fact]
    public async Task ATypedCodeActivatesAndIsSaved()
    {
        var code = (await client.Phone(Activation.Production, "codes", new { })).GetProperty("code").GetString()!;
        // Lowercases the first four characters, adds a dash and a space as separators and pads
        // both ends, so activation must normalize what the user typed.
        var typed = $" {code[..4].ToLowerInvariant()}-{code[4..8]} {code[8..]} ";
        var configuration = await new Activation(client, store).ActivateAsync(typed, "PC", "C:\\Users\\me\\.codex");
        Assert.Equal(Activation.Production, configuration.RelayURL);
        Assert.Equal(configuration, store.Load());
        // A second activation into the same store, with a fresh code, throws once a pairing is
        // saved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.Activated(store));
    }

    [Fact]
    public async Task ASandboxCodeGivesAValidSandboxPairing()
    {
        var configuration = await client.Activated(store, Activation.Sandbox);
        Assert.Equal("https://relay-sandbox.example", configuration.RelayURL);
        // Validate must not throw for the sandbox pairing.
        configuration.Validate();
    }

    [Fact]
    public async Task ASavedPendingActivationResumesWithTheSameRedemption()
    {
        var code = (await client.Phone(Activation.Production, "codes", new { })).GetProperty("code").GetString()!;
        // The redemption's Guid is fixed and saved as pending before redeeming, as if the reply
        // had been lost.
        var pending = new Redemption(code, Guid.NewGuid());
        store.SavePending(pending);
        var lost = await new Activation(client, store).RedeemAsync(pending, "PC", "C:\\Users\\me\\.codex");
        // Activating the same code again returns the same configuration, so the pending redemption
        // is reused rather than a new one made.
        Assert.Equal(lost, await new Activation(client, store).ActivateAsync(code, "PC", "C:\\Users\\me\\.codex"));
    }

    [Fact]
    public async Task ExpiredAndIncompleteCodesAreRefused()
    {
        // A negative expiresIn asks the stub for a code that has already expired.
        var expired = (await client.Phone(Activation.Production, "codes", new { expiresIn = -1 })).GetProperty("code").GetString()!;
        await Assert.ThrowsAsync<ExpiredActivationException>(() => new Activation(client, store).ActivateAsync(expired, "PC", "C:\\Users\\me\\.codex"));
        // Eight characters are not a complete code. The message tells the user to enter the whole
        // code.
        var incomplete = await Assert.ThrowsAsync<InvalidDataException>(() => new Activation(new HttpClient(), new SecureStore(SecureStoreTests.Folder())).ActivateAsync("0123 4567", "PC", "C:\\Users\\me\\.codex"));
        Assert.Equal("Enter the complete connection code shown on your iPhone.", incomplete.Message);
    }

    [Fact]
    public async Task TheQRCodeConnectsThePCAndPairsTheScanningIPhone()
    {
        var setup = new QRConnectionSetup(client, store, store.Identity());
        await setup.Prepare();
        // Advance returns null while no phone has scanned the ticket.
        Assert.Null(await setup.Advance("PC", "C:\\Users\\me\\.codex"));
        // The invitation holds separate production and sandbox tickets, and scanning the sandbox
        // one decides the relay.
        var ticket = setup.Record.Invitation.Sandbox;
        await client.Phone(Activation.Sandbox, "scan", new { ticketId = ticket.Id, key = ticket.Key });
        var configuration = await setup.Advance("PC", "C:\\Users\\me\\.codex");
        Assert.Equal(Activation.Sandbox, configuration!.RelayURL);
        Assert.Equal(configuration, store.Load());
        // PublishReady makes a pairing code readable through the "published" route for the
        // scanning phone, which then pairs with it.
        await setup.PublishReady();
        var published = await client.Phone(Activation.Sandbox, "published", new { ticketId = ticket.Id, key = ticket.Key });
        Assert.Equal(configuration.HostId, published.GetProperty("hostId").GetString());
        await client.Phone(Activation.Sandbox, "pair", new { hostId = configuration.HostId, pairingCode = published.GetProperty("pairingCode").GetString(), name = "iPhone" });
        var status = await new RelayAdmin(client, configuration).Status();
        Assert.Equal("iPhone", Assert.Single(status.Phones!).Name);
        Assert.True(status.Paired);
    }

    [Fact]
    public async Task CancelDeletesTheTicketsAndAnExpiredQRCanBeReplaced()
    {
        var clock = DateTimeOffset.UtcNow;
        // The injected clock lets the test move time forward without waiting.
        var setup = new QRConnectionSetup(client, store, store.Identity(), () => clock);
        await setup.Prepare();
        Assert.False(setup.CanReplace);
        await setup.Cancel();
        Assert.Null(store.LoadSetup());
        var ticket = setup.Record.Invitation.Production;
        // Cancel deletes the ticket on the relay, so a scan gets an error status and
        // EnsureSuccessStatusCode throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.Phone(Activation.Production, "scan", new { ticketId = ticket.Id, key = ticket.Key }));
        var expired = new QRConnectionSetup(client, store, store.Identity(), () => clock);
        // Eleven minutes later the new setup reports both Expired and CanReplace.
        clock = clock.AddMinutes(11);
        Assert.True(expired.Expired);
        Assert.True(expired.CanReplace);
    }

    [Fact]
    public async Task AnotherIPhonePairsUntilItsCodeIsCancelledAndCanBeDisconnected()
    {
        var configuration = await client.Activated(store, Activation.Sandbox);
        var relay = new RelayAdmin(client, configuration);
        var code = await relay.Pair();
        var invitation = DeviceInvitation.Create(configuration, store.Identity(), code);
        // A sandbox pairing gives a "sandbox" invitation and a code starting with S.
        Assert.Equal(("sandbox", "S"), (invitation.Environment, code.Code[..1]));
        invitation.Validate();
        var phone = await client.Phone(Activation.Sandbox, "pair", new { hostId = invitation.HostId, pairingCode = invitation.PairingCode, name = "iPhone" });
        var cancelled = await relay.Pair();
        await relay.Cancel(cancelled);
        // A cancelled code cannot pair another phone, and only the first phone remains.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.Phone(Activation.Sandbox, "pair", new { hostId = invitation.HostId, pairingCode = cancelled.Code, name = "Other" }));
        Assert.Single((await relay.Status()).Phones!);
        // Disconnects by the id the relay returned when the phone paired.
        await relay.DisconnectPhone(phone.GetProperty("id").GetGuid());
        Assert.Empty((await relay.Status()).Phones!);
    }
}
