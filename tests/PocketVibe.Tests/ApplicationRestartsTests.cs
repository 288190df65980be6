using PocketVibe.Core;

namespace PocketVibe.Tests;

[Collection("processes")]
public class ApplicationRestartsTests
{
    /// <summary>
    /// xUnit builds the class anew for each test, so each test gets its own store folder.
    /// </summary>
    private readonly SecureStore store = new(SecureStoreTests.Folder());

    [Fact]
    public async Task TheDesktopAppRestartsUntilTheCompanionReportsItsNewSession()
    {
        using var stub = Stubs.StartDesktop();
        using var companion = store.StartCompanion(await Stubs.Client().Activated(store));
        var first = await Stubs.Eventually(() => companion.Status.DesktopSession, session => session is not null);
        using var restarts = new ApplicationRestarts(companion, store, () => true, () => Task.CompletedTask);
        Assert.True(restarts.Request("desktopRestart", restarts.Desktop.State.Revision, force: false).Ok);
        var waiting = await Stubs.Eventually(() => restarts.Desktop.State, state => !state.Busy);
        Assert.Equal("forceRequired", waiting.Phase);
        Assert.True(restarts.Request("desktopRestart", waiting.Revision, force: true).Ok);
        var done = await Stubs.Eventually(() => restarts.Desktop.State, state => !state.Busy);
        Assert.Equal(("ready", "Codex"), (done.Phase, done.AppName));
        // A changed session proves a new desktop process was launched and reported.
        Assert.NotEqual(first, companion.Status.DesktopSession);

        // A status request sent through the companion answers with the current server revision.
        var reply = await store.Request("serverRestart", new { action = "status", createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(restarts.Server.State.Revision, reply.GetProperty("data").GetProperty("revision").GetString());
    }

    [Fact]
    public async Task AServerRestartIsScheduledBlocksTheDesktopAndFailsIfThisProcessSurvives()
    {
        var scheduled = new TaskCompletionSource();
        // Scheduling never completes, so this process survives. A second instance opened on the
        // same store then sees the server restart as "failed".
        var restarts = new ApplicationRestarts(new CompanionProcess(), store, () => true, () => { scheduled.SetResult(); return new TaskCompletionSource().Task; });
        // A request with an out-of-date revision is refused.
        Assert.Equal("Restart status changed. Refresh it before trying again.", restarts.Request("serverRestart", "stale", false).Error);
        Assert.True(restarts.Request("serverRestart", restarts.Server.State.Revision, false).Ok);
        await scheduled.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("starting", restarts.Server.State.Phase);
        // While the server restart is starting, a desktop restart is refused.
        Assert.Equal("Another app restart is in progress. Wait for it to finish.", restarts.Request("desktopRestart", restarts.Desktop.State.Revision, false).Error);
        var reopened = new ApplicationRestarts(new CompanionProcess(), store, () => true, () => Task.CompletedTask);
        Assert.Equal("failed", reopened.Server.State.Phase);
    }
}
