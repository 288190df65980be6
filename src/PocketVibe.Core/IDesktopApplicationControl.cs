namespace PocketVibe.Core;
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
/// <summary>Supplies a consistent local resilience observation.</summary>
public interface IDesktopApplicationControl
{
    DesktopApplication Inspect();
    void Quit(DesktopApplication application, bool force);
    Task Launch(DesktopApplication application);
}
