namespace PocketVibe.Core;
/// <summary>Finds, quits and launches the ChatGPT or Codex desktop app.</summary>
public interface IDesktopApplicationControl
{
    DesktopApplication Inspect();
    void Quit(DesktopApplication application, bool force);
    Task Launch(DesktopApplication application);
}
