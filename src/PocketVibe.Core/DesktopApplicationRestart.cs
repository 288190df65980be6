/*
 * Restarts a desktop application on request. Handle checks the request and starts Run in the
 * background, which quits the app, waits for a new process, then waits for the reported connection
 * to differ from the value read before the restart. Every phase change goes through Commit, which
 * saves the state, issues a fresh Revision and raises Changed. Restart requests must carry the
 * current Revision. A quit that has no effect parks the phase at "forceRequired", and only a later
 * "force" request continues with the same target.
 */
namespace PocketVibe.Core;

public sealed class DesktopApplicationRestart : IDisposable
{
    /// <summary>
    /// Guards State, target, baseline and running between Handle, RefreshWaiting and the background
    /// run.
    /// </summary>
    private readonly object gate = new();
    private readonly IDesktopApplicationControl application;
    private readonly Action<ApplicationRestartState> save;
    private readonly Func<string?> connection;
    private readonly TimeProvider time;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// The target is the app instance the pending restart acts on and is kept across a
    /// "forceRequired" wait. The baseline is the connection value that Run waits to see change.
    /// </summary>
    private DesktopApplication? target;
    private string? baseline;
    private bool running;
    public ApplicationRestartState State { get; private set; }
    public Task Completion { get; private set; } = Task.CompletedTask;
    public event Action? Changed;

    public DesktopApplicationRestart(
        IDesktopApplicationControl application,
        Action<ApplicationRestartState> save,
        Func<string?> connection,
        ApplicationRestartState? previous = null,
        TimeProvider? time = null)
    {
        this.application = application;
        this.save = save;
        this.connection = connection;
        this.time = time ?? TimeProvider.System;
        State = ApplicationRestartState.New(previous?.AppName ?? "ChatGPT");
        // A restart cut short by a restart of this process cannot go on, because target starts out
        // null. So a busy or force-waiting saved state is reported as failed, with its operation
        // id kept.
        if (previous is { Busy: true } || previous?.Phase == "forceRequired")
        {
            State = State with
            {
                Phase = "failed",
                OperationId = previous.OperationId,
                Error = "Pocket Vibe restarted before the desktop restart was verified. Check its status before trying again.",
            };
        }
        save(State);
    }

    public ApplicationRestartReply Handle(ApplicationRestartRequest request)
    {
        DesktopApplication original;
        bool force;
        lock (gate)
        {
            try
            {
                // This check sits inside the try, so after Dispose callers get a negative reply
                // rather than an exception.
                ObjectDisposedException.ThrowIf(lifetime.IsCancellationRequested, this);
                if (!Guid.TryParse(request.Id, out _) || request.Method != "desktopRestart" ||
                    request.Params.Action is not ("status" or "restart" or "force"))
                {
                    throw new InvalidOperationException("Invalid restart request.");
                }
                if (request.Params.Action == "status")
                {
                    RefreshWaiting();
                    return new ApplicationRestartReply(request.Id, true, State);
                }
                // A restart or force request must be created within 60 seconds of now, in either
                // direction, and must name the current Revision. A non-finite timestamp is
                // rejected. Example: a CreatedAt 70000 ms behind now fails.
                if (!double.IsFinite(request.Params.CreatedAt) ||
                    Math.Abs(time.GetUtcNow().ToUnixTimeMilliseconds() - request.Params.CreatedAt) > 60000 ||
                    request.Params.ExpectedRevision != State.Revision)
                {
                    throw new InvalidOperationException("Restart status changed. Refresh it before trying again.");
                }
                if (State.Busy || running)
                {
                    throw new InvalidOperationException("A restart is already in progress.");
                }
                force = request.Params.Action == "force";
                if (force)
                {
                    // A force request reuses the target and baseline from the quit attempt that
                    // timed out.
                    if (State.Phase != "forceRequired" || target is null)
                    {
                        throw new InvalidOperationException("Refresh the restart status before forcing a restart.");
                    }
                }
                else
                {
                    if (State.Phase == "forceRequired")
                    {
                        throw new InvalidOperationException("The app did not quit. Confirm a force restart or check its status.");
                    }
                    // Only a new restart captures a fresh target and the connection value to
                    // compare against.
                    target = application.Inspect();
                    baseline = connection();
                }
                original = target;
                var current = application.Inspect();
                // The app must still be the same instance: the same Id and, if it is running, the
                // same process. A target that has since exited passes, and Run then launches it
                // directly.
                if (current.Id != original.Id || (current.Process is not null && current.Process != original.Process))
                {
                    throw new InvalidOperationException("The desktop app changed. Check its status before restarting the new instance.");
                }
                // The phase is "starting" when no process is running, which makes Run skip the
                // quit step.
                Commit(State with
                {
                    OperationId = request.Id,
                    AppName = original.Name,
                    Error = null,
                    Phase = current.Process is null ? "starting" : "stopping",
                });
                // Until Run's finally clears running, this flag makes every later restart request
                // fail.
                running = true;
                Completion = Task.Run(() => Run(original, force));
                return new ApplicationRestartReply(request.Id, true, State);
            }
            catch (Exception error)
            {
                // Failures come back as a negative reply carrying the exception message rather
                // than being thrown.
                return new ApplicationRestartReply(request.Id, false, null, error.Message);
            }
        }
    }

    private void Commit(ApplicationRestartState state)
    {
        // A fresh random Revision makes any request prepared against the earlier state fail its
        // revision check.
        var updated = state with { Revision = Guid.NewGuid().ToString(), UpdatedAt = time.GetUtcNow().ToUnixTimeMilliseconds() };
        // The state is saved before State is set, so if save throws, the state in memory stays as
        // it was.
        save(updated);
        State = updated;
        // Changed is raised on the thread pool, so its handlers do not run while gate is held.
        ThreadPool.QueueUserWorkItem(_ => Changed?.Invoke());
    }

    public void RefreshWaiting()
    {
        lock (gate)
        {
            // While a force confirmation is pending, any Inspect result not equal to the stored
            // target cancels the pending restart.
            if (State.Phase == "forceRequired" && target is not null && application.Inspect() != target)
            {
                Phase("failed", "The desktop app changed while waiting. Refresh its connection before starting another restart.");
                target = null;
            }
        }
    }

    private void Phase(string phase, string? error = null)
    {
        lock (gate)
        {
            // Errors are cut to at most 2048 characters.
            Commit(State with { Phase = phase, Error = error is null ? null : error[..Math.Min(error.Length, 2048)] });
        }
    }

    /// <summary>
    /// Each poll waits 500 ms on the injected clock and ends early when Dispose cancels lifetime.
    /// </summary>
    private Task Sleep() => Task.Delay(TimeSpan.FromMilliseconds(500), time, lifetime.Token);

    private async Task Run(DesktopApplication original, bool force)
    {
        try
        {
            // The quit gets up to 20 polls, about 10 seconds, for the process to differ from the
            // original. A changed Id counts as a different app and fails the run.
            if (State.Phase == "stopping")
            {
                application.Quit(original, force);
                var stopped = false;
                for (var attempt = 0; attempt < 20; attempt++)
                {
                    lifetime.Token.ThrowIfCancellationRequested();
                    var current = application.Inspect();
                    if (current.Id != original.Id) throw new InvalidOperationException("The desktop application changed during restart.");
                    if (current.Process != original.Process)
                    {
                        stopped = true;
                        break;
                    }
                    await Sleep().ConfigureAwait(false);
                }
                // Without force, a stuck quit parks at "forceRequired" and keeps target for a
                // force request. A forced quit that still fails ends as "failed".
                if (!stopped)
                {
                    Phase(force
                        ? "failed"
                        : "forceRequired",
                        force
                            ? "The desktop app could not be stopped. Check its permissions on this computer."
                            : "The desktop app did not quit. Force restart can interrupt tasks and lose unsaved work.");
                    return;
                }
            }
            var afterStop = application.Inspect();
            if (afterStop.Id != original.Id)
                throw new InvalidOperationException("The desktop application changed during restart.");
            Phase("starting");
            // The app is launched only when no process is running. If a process already came back,
            // the loop below just confirms it.
            if (afterStop.Process is null)
                await application.Launch(original).ConfigureAwait(false);
            DesktopApplication? launched = null;
            // Up to 20 more polls, about 10 seconds, for a process other than the original.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                lifetime.Token.ThrowIfCancellationRequested();
                var current = application.Inspect();
                if (current.Id != original.Id) throw new InvalidOperationException("A different desktop app opened during restart.");
                if (current.Process is not null && current.Process != original.Process)
                {
                    launched = current;
                    break;
                }
                await Sleep().ConfigureAwait(false);
            }
            if (launched is null) throw new InvalidOperationException("The desktop app did not start. Check its installation on this computer.");
            Phase("reconnecting");
            // Up to 180 polls, about 90 seconds, for a non-null connection value that differs from
            // the baseline. Example: baseline "a" then "b" gives ready, and a null never counts.
            for (var attempt = 0; attempt < 180; attempt++)
            {
                lifetime.Token.ThrowIfCancellationRequested();
                var current = application.Inspect();
                // The launched instance must stay exactly as first seen until the connection
                // recovers.
                if (current != launched) throw new InvalidOperationException("The desktop app exited or changed before reconnecting.");
                var currentConnection = connection();
                if (currentConnection is not null && currentConnection != baseline)
                {
                    Phase("ready");
                    return;
                }
                await Sleep().ConfigureAwait(false);
            }
            throw new InvalidOperationException("The desktop app is running, but its connection has not recovered. Check connection status before restarting again.");
        }
        catch (Exception error)
        {
            // If saving the failure throws too, the failure is kept in memory only, with no new
            // Revision and no Changed event.
            try { Phase("failed", error.Message); }
            catch { lock (gate) State = State with { Phase = "failed", Error = "Could not save restart status. Check the desktop app before trying again." }; }
        }
        finally
        {
            // Cleared last, so a new restart is accepted only after this run has recorded its
            // final phase.
            lock (gate) running = false;
        }
    }

    /// <summary>
    /// Cancelling ends pending polls, Run records a failed phase, and Handle refuses later
    /// requests.
    /// </summary>
    public void Dispose() => lifetime.Cancel();
}
