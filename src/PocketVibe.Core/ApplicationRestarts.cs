/*
 * Builds the desktop-app and server restart controllers from states saved in the secure store,
 * with a coordinator deciding between them. Restart requests come from the companion's
 * "desktopRestart" and "serverRestart" methods and from local callers, and both kinds go through
 * Handle. Changes in either controller are passed on through the single Changed event.
 */
namespace PocketVibe.Core;

public sealed class ApplicationRestarts : IDisposable
{
    private readonly ApplicationRestartCoordinator coordinator;
    private readonly TimeProvider time;
    public DesktopApplicationRestart Desktop { get; }
    public ServerRestart Server { get; }
    public event Action? Changed;

    public ApplicationRestarts(CompanionProcess companion, SecureStore store, Func<bool> allowed, Func<Task> schedule, IDesktopApplicationControl? desktop = null, TimeProvider? time = null)
    {
        this.time = time ?? TimeProvider.System;
        // Each desktop state change is saved under "desktop-restart". The controller reads the
        // current desktop session from the companion's status through a callback.
        Desktop = new(desktop ?? new WindowsDesktopApplication(), state => store.Write("desktop-restart", state), () => companion.Status.DesktopSession, store.Read<ApplicationRestartState>("desktop-restart"), time);
        Server = new(state => store.Write("server-restart", state), allowed, schedule, store.Read<ApplicationRestartState>("server-restart"));
        coordinator = new(Desktop, Server);
        Desktop.Changed += () => Changed?.Invoke();
        Server.Changed += () => Changed?.Invoke();
        companion.Answer<ApplicationRestartRequest>("desktopRestart", Handle);
        companion.Answer<ApplicationRestartRequest>("serverRestart", Handle);
    }

    /// <summary>
    /// A local request gets a new GUID id, the current Unix-millisecond time and the action "force"
    /// or "restart". It then takes the same path as a companion request.
    /// </summary>
    public ApplicationRestartReply Request(string method, string revision, bool force) =>
        Handle(new(Guid.NewGuid().ToString(), method, new(force ? "force" : "restart", time.GetUtcNow().ToUnixTimeMilliseconds(), revision)));

    private ApplicationRestartReply Handle(ApplicationRestartRequest request)
    {
        // The server timeout is checked before every request, local or from the companion, so the
        // coordinator decides on the server state as of now.
        Server.CheckTimeout();
        return coordinator.Handle(request);
    }

    public void Dispose() => Desktop.Dispose();
}
