/*
 * Sets up the Windows update controller. The installed version comes from release.json beside the
 * executable. The default backend reads a signed feed checked against the embedded public key. The
 * runtime passes on controller changes and answers the companion's "macUpdate" requests, while
 * local callers use Request and RestartServer.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PocketVibe.Core;

public sealed class UpdateRuntime : IDisposable
{
    public const string Feed = "https://remote.example/windows/releases.json";
    public const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBTeXTQETPH6ARsfG1tyIyv1klr0O
        n4JhQRGUn9fvIOXzW/jfIX395yJNpJqF8kmxBIS4DTRVs7xN9oa9xzYMuw==
        -----END PUBLIC KEY-----
        """;
    private readonly WindowsUpdateController controller;
    public SoftwareState State => controller.State;
    public event Action? Changed;

    public UpdateRuntime(CompanionProcess companion, string directory, Action restart, IWindowsUpdateBackend? backend = null)
    {
        // A missing release.json throws from File.ReadAllBytes, and JSON null becomes
        // InvalidDataException.
        var installed = JsonSerializer.Deserialize<SoftwareVersion>(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "release.json")), UpdateJson.Options)
            ?? throw new InvalidDataException("Invalid Windows release version.");
        controller = new(installed, backend ?? new WindowsUpdateBackend(new SignedUpdateSource(new HttpClient(), new Uri(Feed), PublicKey)), directory, restart);
        controller.Changed += () => Changed?.Invoke();
        companion.Answer<UpdateRequest>("macUpdate", controller.Handle);
    }

    public UpdateReply Request(string action) => controller.HandleLocal(action);

    /// <summary>
    /// The restart action starts a new instance of the current executable before calling quit, so
    /// the new process exists before this one ends.
    /// </summary>
    public void RestartServer(Action quit) => controller.RestartServer(() =>
    {
        Process.Start(Environment.ProcessPath!)?.Dispose();
        quit();
    });

    public void Dispose() => controller.Dispose();
}
