/*
 * Tests the companion recovery logic, driven by millisecond timestamps that the test passes to
 * Enable, Heartbeat, Exited, Started and Check. Each Check returns the action the caller should
 * take next. The cases cover a missed heartbeat, a long gap before any heartbeat, and restarts
 * with a growing wait after exits.
 */
using PocketVibe.Core;

namespace PocketVibe.Tests;

public class CompanionRecoveryTests
{
    [Fact]
    public void MissedHeartbeatsTerminateTheCompanion()
    {
        var recovery = new CompanionRecovery();
        recovery.Enable(0);
        recovery.Heartbeat(10000);
        // Ten seconds after the last heartbeat is still fine, and 35 seconds after it Check asks
        // for termination.
        Assert.Equal(CompanionRecoveryAction.None, recovery.Check(20000));
        Assert.Equal(CompanionRecoveryAction.Terminate, recovery.Check(45000));
    }

    [Fact]
    public void AClockJumpAfterSleepIsNotAMissedHeartbeat()
    {
        var recovery = new CompanionRecovery();
        recovery.Enable(0);
        // An hour passes with no heartbeat at all since Enable, yet the result is None, so this
        // gap is not treated as missed heartbeats.
        Assert.Equal(CompanionRecoveryAction.None, recovery.Check(3600000));
    }

    [Fact]
    public void AnExitIsStartedAgainAfterAGrowingBackoff()
    {
        var recovery = new CompanionRecovery();
        recovery.Enable(0);
        recovery.Exited(1000);
        Assert.Equal(CompanionRecoveryAction.None, recovery.Check(1500));
        // The first exit at 1000 makes Start due at 2000, a wait of 1000 ms.
        Assert.Equal(CompanionRecoveryAction.Start, recovery.Check(2000));
        recovery.Started(2000);
        recovery.Exited(2000);
        Assert.Equal(CompanionRecoveryAction.None, recovery.Check(3000));
        // The second exit at 2000 is still None at 3000 and gives Start at 4000, so the wait grew
        // to 2000 ms.
        Assert.Equal(CompanionRecoveryAction.Start, recovery.Check(4000));
        recovery.Stop();
        // After Stop, no action is returned even far past any backoff.
        Assert.Equal(CompanionRecoveryAction.None, recovery.Check(60000));
    }
}
