/*
 * Finds, quits and relaunches the ChatGPT or Codex desktop app. A running instance is named by
 * process id plus start time, so a relaunch that reuses an id still differs. The last app seen is
 * remembered so Inspect can still name it after it closes.
 */
using System.Diagnostics;

namespace PocketVibe.Core;

public sealed class WindowsDesktopApplication : IDesktopApplicationControl
{
    private DesktopApplication? seen;

    /// <summary>
    /// A process with id 4120 gives "4120:" followed by its UTC start time in ticks.
    /// </summary>
    private static string Identity(Process process) => $"{process.Id}:{process.StartTime.ToUniversalTime().Ticks}";

    private static Process? MainProcess(string name)
    {
        var processes = Process.GetProcessesByName(name);
        // Picks the earliest-started live process of that name and disposes all others. The caller
        // owns and disposes the one returned.
        var main = processes.Where(process => !process.HasExited).OrderBy(process => process.StartTime).FirstOrDefault();
        foreach (var other in processes) if (other != main) other.Dispose();
        return main;
    }

    public DesktopApplication Inspect()
    {
        // ChatGPT is checked before Codex, and the first with a readable main module path wins. Id
        // holds that path.
        foreach (var name in new[] { "ChatGPT", "Codex" })
            using (var process = MainProcess(name))
                if (process?.MainModule?.FileName is { } path) return seen = new(path, name, Identity(process));
        // With neither app running, this throws if no app was ever seen. Otherwise it returns the
        // last one seen with Process cleared.
        return seen is null ? throw new InvalidOperationException("Open ChatGPT or Codex on this PC.") : seen = seen with { Process = null };
    }

    public void Quit(DesktopApplication application, bool force)
    {
        using var process = MainProcess(application.Name);
        // Quit does nothing unless the running process is the instance that was inspected, so it
        // never touches a newer launch. Force kills the whole process tree. Otherwise the main
        // window is asked to close, which the app may decline.
        if (process is null || Identity(process) != application.Process) return;
        if (force) process.Kill(entireProcessTree: true);
        else process.CloseMainWindow();
    }

    public Task Launch(DesktopApplication application)
    {
        // Starts the executable path in Id from its own folder and returns at once without
        // waiting.
        Process.Start(new ProcessStartInfo(application.Id) { WorkingDirectory = Path.GetDirectoryName(application.Id) })?.Dispose();
        return Task.CompletedTask;
    }
}
