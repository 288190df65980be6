namespace PocketVibe.Core;
/// <summary>Keeps, beside the pairing, the QR connection setup of this PC and the invitation it hands the iPhone.</summary>
public interface IConnectionSetupStore : IPairingStore
{
    /// <summary>The saved QR connection setup, or null when none is under way.</summary>
    ConnectionSetupRecord? LoadSetup();
    /// <summary>Saves the QR connection setup.</summary>
    void SaveSetup(ConnectionSetupRecord record);
    /// <summary>Removes the QR connection setup.</summary>
    void ClearSetup();
    /// <summary>Saves the invitation that the iPhone pairs with.</summary>
    void Invite(DeviceInvitation invitation);
}
