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
        // After 60 s of running with heartbeats, earlier failures no longer lengthen the backoff.
        if (now - started >= 60000) failures = 0;
    }
    public void Exited(long now)
    {
        if (!running) return;
        running = false;
        // Retry delays are 1, 2, 4, 8 and 16 s, then 1000 << 5 = 32 s, capped to 30 s.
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
        // If Check was not called for over 30 s, the timers restart instead of ending the process
        // at once.
        if (now - checkedAt > HeartbeatTimeout) started = heartbeat = now;
        checkedAt = now;
        // The process is ended after 30 s without a heartbeat.
        if (now - heartbeat < HeartbeatTimeout) return CompanionRecoveryAction.None;
        return CompanionRecoveryAction.Terminate;
    }
    public void Stop() => enabled = running = false;
    private bool running;
    private long started, heartbeat, checkedAt, retryAt;
    private int failures;
}

/// <summary>What CompanionRecovery.Check asks of the Pocket Vibe Server process.</summary>
public enum CompanionRecoveryAction
{
    /// <summary>Nothing: it is running and reporting, or its next start is not due.</summary>
    None,
    /// <summary>It is not running and its retry is due: start it again.</summary>
    Start,
    /// <summary>It has reported nothing for too long: end it, so that it starts again.</summary>
    Terminate
}
