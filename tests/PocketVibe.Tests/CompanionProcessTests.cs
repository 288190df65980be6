using System.Diagnostics;
using PocketVibe.Core;

namespace PocketVibe.Tests;

[Collection("processes")]
public class CompanionProcessTests
{
    private readonly HttpClient client = Stubs.Client();
    private readonly SecureStore store = new(SecureStoreTests.Folder());

    [Fact]
    public async Task StatusShowsTheRelayThePairedIPhoneAndTheDesktopSession()
    {
        var configuration = await client.Activated(store);
        var code = await new RelayAdmin(client, configuration).Pair();
        // Pairs a phone through the relay's iPhone route, using the code from RelayAdmin.Pair.
        var phone = (await client.Phone(Activation.Production, "pair", new { hostId = configuration.HostId, pairingCode = code.Code, name = "iPhone" })).GetProperty("id").GetGuid();
        using var desktop = Stubs.StartDesktop();
        using var companion = store.StartCompanion(configuration);
        var status = await Stubs.Eventually(() => companion.Status, status => status.RelayConnected && status.DesktopConnected);
        Assert.Equal(phone, Assert.Single(status.Phones!).Id);
        Assert.StartsWith($"{desktop.Id}:", status.DesktopSession);
        Assert.Equal("Ready for your iPhone", ConnectionPresentation.Create(status, new(status.Ready, status.Paired), false, false, companion.Failure is not null).Title);

        companion.ForgetPhone(phone);
        var lines = 0;
        companion.Changed += () => lines++;
        // Counts only Changed events raised after ForgetPhone, so the checks below run on status
        // read after the forget.
        await Stubs.Eventually(() => lines, count => count >= 2);
        Assert.Empty(companion.Status.Phones!);
        Assert.False(companion.Status.Paired);

        companion.Stop();
        Assert.False(companion.Status.RelayConnected);
        Assert.Equal("Phone relay disconnected", companion.Status.Relay);
    }

    [Fact]
    public async Task AnEndedCompanionIsReportedAndStartedAgain()
    {
        using var companion = store.StartCompanion(await client.Activated(store));
        await Stubs.Eventually(() => companion.Status.RelayConnected, connected => connected);
        // Killing every server process ends the read loop as an unexpected exit. That sets the
        // failure text, and the first status line from the relaunched child clears it.
        foreach (var server in Process.GetProcessesByName("PocketVibe.Server")) server.Kill();
        Assert.Equal("The background connection stopped. Pocket Vibe is restarting it.", await Stubs.Eventually(() => companion.Failure, failure => failure is not null));
        Assert.Null(await Stubs.Eventually(() => companion.Failure, failure => failure is null));
        Assert.True(companion.Status.RelayConnected);
    }

    [Fact]
    public async Task ARequestItsHandlerCannotTakeIsRefusedAndLaterRequestsAreAnswered()
    {
        using var companion = store.StartCompanion(await client.Activated(store));
        using var restarts = new ApplicationRestarts(companion, store, () => true, () => Task.CompletedTask);
        // The message has no parameters for the handler. The request file disappearing shows the
        // companion took it, and the next request shows the loop kept going.
        var unanswerable = store.Send("no-params", """{"id":"no-params","method":"desktopRestart"}""");
        await Stubs.Eventually(() => File.Exists(unanswerable + ".request"), exists => !exists);

        var reply = await store.Request("serverRestart", new { action = "status", createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        Assert.True(reply.GetProperty("ok").GetBoolean());
    }
}
