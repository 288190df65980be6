namespace PocketVibe.Core;

/// <summary>Keeps this PC's pairing and the activation request under way.</summary>
public interface IPairingStore
{
    /// <summary>The saved pairing, or null when this PC is not paired.</summary>
    Configuration? Load();
    /// <summary>The saved activation request, or null when none is under way.</summary>
    Redemption? Pending();
    /// <summary>Saves the activation request before it is sent, so that a retry reuses its ID.</summary>
    void SavePending(Redemption value);
    /// <summary>Saves the pairing.</summary>
    void Save(Configuration value);
}
