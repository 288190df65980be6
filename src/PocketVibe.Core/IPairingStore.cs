namespace PocketVibe.Core;

/// <summary>The shared pending-invite change plus an outstanding request signaled before its TCP response.</summary>
public interface IPairingStore
{
    /// <summary>The current bounded trust snapshot.</summary>
    Configuration Load();
    /// <summary>The current single-use request.</summary>
    Redemption? Pending();
    /// <summary>Persists the device's one pending request.</summary>
    void SavePending(Redemption value);
    /// <summary>Atomically replaces the device trust snapshot.</summary>
    void Save(Configuration value);
}
