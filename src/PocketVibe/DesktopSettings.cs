/*
 * Keeps the taskbar choice in settings.json in the given folder, and the login choice as a
 * "PocketVibe" value under the current user's Run key.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using PocketVibe.Core;

namespace PocketVibe;

public sealed class DesktopSettings(string directory)
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string path = Path.Combine(directory, "settings.json");
    private sealed record Saved(bool ShowInTaskbar);
    private static string Command => $"\"{Environment.ProcessPath}\"";

    /// <summary>
    /// With no settings file the answer is true, so the taskbar entry shows by default.
    /// </summary>
    public bool ShowInTaskbar => !File.Exists(path) || JsonSerializer.Deserialize<Saved>(File.ReadAllBytes(path), UpdateJson.Options)!.ShowInTaskbar;

    public void SetTaskbar(bool value) => UpdateJson.Write(path, new Saved(value));

    public bool OpenAtLogin
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only the exact quoted path of the current executable counts. An entry for another
            // location reads as off.
            return key?.GetValue("PocketVibe") as string == Command;
        }
    }

    public void SetLogin(bool value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // DeleteValue with false does not throw when the value is absent.
        if (value) key.SetValue("PocketVibe", Command);
        else key.DeleteValue("PocketVibe", false);
    }
}
