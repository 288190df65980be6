namespace PocketVibe.Core;
/// <summary>Supplies a consistent local resilience observation.</summary>
public interface IDesktopApplicationControl
{
    DesktopApplication Inspect();
    void Quit(DesktopApplication application, bool force);
    Task Launch(DesktopApplication application);
}
