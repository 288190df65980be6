/*
 * Tests that ConnectionPresentation.Create turns a ConnectionStatus, an optional two-value record
 * and three flags into the user-facing title, desktop text, guidance and pause label. In these
 * tests the flags are paused, startFailed and a trailing flag that stays false. Each status is
 * built by parsing a JSON line and applying its root object.
 */
using System.Text.Json;
using PocketVibe.Core;

namespace PocketVibe.Tests;

public class ConnectionPresentationTests
{
    /// <summary>
    /// Parses one JSON line and applies its root element to a new ConnectionStatus, so tests state
    /// a status in the same JSON shape that Apply reads.
    /// </summary>
    private static ConnectionStatus Status(string line)
    {
        var status = new ConnectionStatus();
        status.Apply(JsonDocument.Parse(line).RootElement);
        return status;
    }

    /// <summary>
    /// Baseline with both desktop and relay connected, so each test varies only the other inputs.
    /// </summary>
    private static readonly ConnectionStatus Connected = Status("""{"desktopConnected":true,"relayConnected":true,"desktop":"Codex connected","relay":"Relay connected"}""");

    [Fact]
    public void PausedOffersResume()
    {
        // Pausing wins over a fully connected status: the result is not ready and the desktop text
        // is replaced.
        var shown = ConnectionPresentation.Create(Connected, null, paused: true, false, false);
        Assert.False(shown.Ready);
        Assert.Equal("Remote access paused", shown.Title);
        Assert.Equal("Connection paused", shown.Desktop);
        Assert.Equal("Resume remote access", shown.PauseLabel);
    }

    [Fact]
    public void ReadyUnlessTheSubscriptionIsBeingChecked()
    {
        var ready = ConnectionPresentation.Create(Connected, new(true, true), false, false, false);
        Assert.True(ready.Ready);
        Assert.Equal("Ready for your iPhone", ready.Title);
        Assert.Equal("Codex connected", ready.Desktop);
        // Both connections are up, but accessActive is false and no record is passed, so the
        // result is not ready and says the subscription is being checked.
        var checking = ConnectionPresentation.Create(Status("""{"desktopConnected":true,"relayConnected":true,"accessActive":false}"""), null, false, false, false);
        Assert.False(checking.Ready);
        Assert.Equal("Checking subscription", checking.Title);
    }

    [Fact]
    public void UnpairedAndFailedStatesSayWhatToDo()
    {
        // With the record's second value false, the guidance tells the user to connect an iPhone.
        Assert.Equal("Choose Connect iPhone to start using this PC.", ConnectionPresentation.Create(Connected, new(true, false), false, false, false).Guidance);
        // A failed start gives "Not connected" and guidance that keeps the saved iPhone pairing.
        var failed = ConnectionPresentation.Create(Connected, null, false, startFailed: true, false);
        Assert.Equal("Not connected", failed.Title);
        Assert.Equal("Retry to restore remote access. Your iPhone connection is saved.", failed.Guidance);
    }
}
