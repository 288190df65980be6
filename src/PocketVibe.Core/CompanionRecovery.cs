namespace PocketVibe.Core;

public sealed class CompanionRecovery
{
    public const long HeartbeatTimeout = 30000;
    private bool enabled;
    public void Enable(long now)
    {
        enabled = true;
        failures = 0;
        Started(now);
    }
    public void Started(long now)
    {
        running = true;
        started = heartbeat = checkedAt = now;
    }
    public void Heartbeat(long now)
    {
        if (!enabled || !running) return;
        heartbeat = now;
        if (now - started >= 60000) failures = 0;
    }
    public void Exited(long now)
    {
        if (!running) return;
        running = false;
        retryAt = now + Math.Min(HeartbeatTimeout, 1000L << Math.Min(failures, 5));
        failures = Math.Min(failures + 1, 5);
    }
    public CompanionRecoveryAction Check(long now)
    {
        if (!enabled) return CompanionRecoveryAction.None;
        if (!running)
        {
            if (now < retryAt) return CompanionRecoveryAction.None;
            return CompanionRecoveryAction.Start;
        }
        if (now - checkedAt > HeartbeatTimeout) started = heartbeat = now;
        checkedAt = now;
        if (now - heartbeat < HeartbeatTimeout) return CompanionRecoveryAction.None;
        return CompanionRecoveryAction.Terminate;
    }
    public void Stop() => enabled = running = false;
    private bool running;
    private long started, heartbeat, checkedAt, retryAt;
    private int failures;
}

/// <summary>Which local GUI desktop is safe and needed for a requested item.</summary>
public enum CompanionRecoveryAction
{
    /// <summary>The selected desktop is already visible.</summary>
    None,
    /// <summary>The selected logged-in desktop is stopped, but no other GUI occupies the kiosk.</summary>
    Start,
    /// <summary>Another GUI occupies the shared kiosk; stop only that one.</summary>
    Terminate
}
