/*
 * Starts the stub desktop executable, then finds, quits and relaunches it through
 * WindowsDesktopApplication. The "processes" collection keeps this test from running alongside
 * other tests that start or kill processes.
 */
using PocketVibe.Core;

namespace PocketVibe.Tests;

[Collection("processes")]
public class DesktopApplicationTests
{
    [Fact]
    public async Task TheDesktopAppIsFoundQuitAndLaunchedAgain()
    {
        var desktop = new WindowsDesktopApplication();
        // Before the stub runs, Inspect throws instead of returning an empty result.
        Assert.Throws<InvalidOperationException>(desktop.Inspect);
        using var stub = Stubs.StartDesktop();
        // Polls because the stub process may take a moment to appear. An exception counts as not
        // found yet.
        var running = await Stubs.Eventually(() => { try { return desktop.Inspect(); } catch (InvalidOperationException) { return null; } }, app => app is not null);
        Assert.Equal(new DesktopApplication(Stubs.Desktop, "Codex", running!.Process), running);
        desktop.Quit(running, force: true);
        var stopped = await Stubs.Eventually(desktop.Inspect, app => app.Process is null);
        // Once the app has been found, Inspect returns the same record with Process null after the
        // quit, instead of throwing.
        Assert.Equal(running with { Process = null! }, stopped);
        await desktop.Launch(stopped);
        var launched = await Stubs.Eventually(desktop.Inspect, app => app.Process is not null);
        Assert.Equal(Stubs.Desktop, launched.Id);
        // A different process value shows that Launch started a new process.
        Assert.NotEqual(running.Process, launched.Process);
    }
}
