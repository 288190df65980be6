namespace PocketVibe.Core;
/// <summary>A Desktop endpoint
/// joined without granting a remote issuing host control-plane access.</summary>
public interface IConnectionSetupStore : IPairingStore
{
    /// <summary>The atomic endpoint and pending relationship.</summary>
    ConnectionSetupRecord LoadSetup();
    /// <summary>Persists both records without exposing a mismatched snapshot.</summary>
    void SaveSetup(ConnectionSetupRecord record);
    /// <summary>Clears both records as one operation.</summary>
    void ClearSetup();
    /// <summary>Persists only the exact bounded invitation capability granted to this Desktop.</summary>
    void Invite(DeviceInvitation invitation);
}
