/*
 * Records restarts of the Pocket Vibe Server process. Handle saves a "starting" state and runs the
 * schedule callback, and the outcome is judged when a ServerRestart is built from a saved state.
 * ApplicationRestartCoordinator sends each request to the desktop or server handler and refuses
 * one kind of restart while the other is busy.
 */
namespace PocketVibe.Core;

public sealed class ServerRestart
{
    private readonly object gate = new();
    private readonly Action<ApplicationRestartState> save;
    private readonly Func<Task> schedule;
    private readonly Func<bool> allowed;
    public ApplicationRestartState State { get; private set; }
    public Task Completion { get; private set; } = Task.CompletedTask;
    public event Action? Changed;

    public ServerRestart(Action<ApplicationRestartState> save, Func<bool> allowed, Func<Task> schedule, ApplicationRestartState? previous = null)
    {
        this.save = save;
        this.allowed = allowed;
        this.schedule = schedule;
        State = ApplicationRestartState.New("Pocket Vibe Server");
        // A saved "starting" state with the same Instance as the new state means the process did
        // not restart, so it fails. A different Instance counts as ready.
        if (previous?.Phase == "starting")
        {
            State = State with
            {
                Phase = previous.Instance == State.Instance ? "failed" : "ready",
                OperationId = previous.OperationId,
                Error = previous.Instance == State.Instance ? "The Server process has not restarted. Try again." : null,
            };
        }
        save(State);
    }

    /// <summary>
    /// A busy state whose UpdatedAt is more than 50 seconds before now becomes failed. The caller
    /// may pass now, and otherwise the system clock is used.
    /// </summary>
    public void CheckTimeout(long? now = null)
    {
        lock (gate)
            if (State.Busy && (now ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) - State.UpdatedAt > 50000)
                Fail("The Server did not quit. Close any open Pocket Vibe dialog and try again.");
    }

    private void Fail(string message)
    {
        lock (gate)
        {
            // Fail issues a new Revision but keeps UpdatedAt. If save throws, a fallback failure
            // is kept in memory with the old revision.
            var failed = State with { Phase = "failed", Error = message[..Math.Min(message.Length, 2048)], Revision = Guid.NewGuid().ToString() };
            try
            {
                save(failed);
                State = failed;
            }
            catch { State = State with { Phase = "failed", Error = "Could not save Server restart status." }; }
            ThreadPool.QueueUserWorkItem(_ => Changed?.Invoke());
        }
    }

    public ApplicationRestartReply Handle(ApplicationRestartRequest request)
    {
        lock (gate)
        {
            try
            {
                if (!Guid.TryParse(request.Id, out _) || request.Method != "serverRestart" || request.Params.Action is not ("status" or "restart")) throw new InvalidOperationException("Invalid Server restart request.");
                if (request.Params.Action == "status") return new ApplicationRestartReply(request.Id, true, State);
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // This applies the same 60-second window and revision check as desktop restarts,
                // and a busy state is refused with the same message.
                if (!double.IsFinite(request.Params.CreatedAt) || Math.Abs(now - request.Params.CreatedAt) > 60000 || request.Params.ExpectedRevision != State.Revision || State.Busy) throw new InvalidOperationException("Restart status changed. Refresh it before trying again.");
                // The allowed callback is asked only after the request has passed the checks
                // above.
                if (!allowed()) throw new InvalidOperationException("Pocket Vibe is installing an update. Wait for installation to finish before restarting the Server.");
                var starting = State with { Phase = "starting", OperationId = request.Id, Error = null, Revision = Guid.NewGuid().ToString(), UpdatedAt = now };
                // The state is saved before scheduling begins, so the "starting" state is stored
                // before the Server process is restarted.
                save(starting);
                State = starting;
                Completion = Task.Run(async () =>
                {
                    try
                    {
                        // Only a thrown scheduling error changes the state here. A completed
                        // schedule leaves the phase at "starting".
                        await schedule().ConfigureAwait(false);
                    }
                    catch (Exception error) { Fail("The Server restart could not be scheduled. " + error.Message); }
                });
                return new ApplicationRestartReply(request.Id, true, State);
            }
            catch (Exception error) { return new ApplicationRestartReply(request.Id, false, null, error.Message); }
        }
    }
}

/// <summary>
/// Serializes requests with its own lock so the two restart kinds never run at once.
/// </summary>
public sealed class ApplicationRestartCoordinator
{
    private DesktopApplicationRestart desktop;
    private ServerRestart server;
    private readonly object gate = new();
    public ApplicationRestartCoordinator(DesktopApplicationRestart desktop, ServerRestart server)
    {
        this.desktop = desktop;
        this.server = server;
    }

    public ApplicationRestartReply Handle(ApplicationRestartRequest request)
    {
        lock (gate)
        {
            // Status requests always pass through. Every method other than "desktopRestart" goes
            // to the server handler, which rejects unknown methods.
            if (request.Params.Action != "status" && (request.Method == "desktopRestart" ? server.State.Busy : desktop.State.Busy))
                return new ApplicationRestartReply(request.Id, false, null, "Another app restart is in progress. Wait for it to finish.");
            return request.Method == "desktopRestart" ? desktop.Handle(request) : server.Handle(request);
        }
    }
}
