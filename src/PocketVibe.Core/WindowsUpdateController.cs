/*
 * Runs remote and local Windows update requests one at a time and keeps their outcome across
 * restarts in a JSON journal. A request enters through Handle or HandleLocal. Under one lock,
 * these replay a remembered reply for a repeated ID, validate the request, record a receipt and
 * start Perform in the background. Perform asks the backend to check, download and apply, saving
 * each phase change and raising Changed. On the next start, the constructor reads the journal and
 * uses the installed build to decide whether the last install was verified or failed.
 */
using System.Text.Json;
using Velopack;
namespace PocketVibe.Core;
/// <summary>The durable in-flight update record shared by Windows and macOS.</summary>
public sealed record UpdateReceipt(UpdateRequest Request, UpdateReply Reply, long RecordedAt = 0);
/// <summary>Persisted replay cache and post-restart result for transactional updates.</summary>
public sealed record UpdateJournal(SoftwareState State, UpdateReceipt[] Receipts);
/// <summary>Atomic JSON writes with the wire's exact field names.</summary>
public static class UpdateJson
{
    /// <summary>
    /// Web defaults give camelCase names. Nulls are left out on write, and an unknown field on read
    /// raises JsonException, which the controller treats as an unreadable journal.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };

    public static void Write<T>(string path, T value)
    {
        // A fresh GUID per call keeps writers from sharing a temp file, and FileMode.CreateNew
        // fails rather than reuse an existing one.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, Options);
                // Flushing through to disk before the rename means the move replaces the target
                // only with fully written content.
                stream.Flush(true);
            }
            // If serialization or the move throws, finally removes the leftover temp file and the
            // old target stays in place.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
/// <summary>
/// Acts only on the release that SignedUpdateSource reported as Selected during the last Check, so
/// Check, Download and Apply must run in that order for the same release.
/// </summary>
public sealed class WindowsUpdateBackend : UpdateManager, IWindowsUpdateBackend
{
    private readonly SignedUpdateSource source;
    private UpdateInfo? update;
    public WindowsUpdateBackend(SignedUpdateSource source, Velopack.Locators.IVelopackLocator? locator = null) : base(source, null, locator) => this.source = source;

    public bool Ready => IsInstalled;
    public async Task<WindowsRelease?> Check(int? clientBuild, int? targetBuild)
    {
        source.ClientBuild = clientBuild;
        source.TargetBuild = targetBuild;
        update = await CheckForUpdatesAsync().ConfigureAwait(false);
        return update is null ? null : source.Selected;
    }
    public async Task Download(WindowsRelease release, Action<int> progress, CancellationToken cancellation)
    {
        // Refuses a release other than the one picked by the last Check, so a stale release object
        // cannot download a different package.
        if (update is null || source.Selected != release || update.TargetFullRelease != release.Asset) throw new InvalidDataException("The update selection changed. Check for updates again.");
        var packages = Locator.PackagesDir ?? throw new InvalidOperationException("The update package directory is unavailable.");
        var path = Path.Combine(packages, release.FileName);
        // A package already on disk is kept only if it verifies. One that fails with
        // InvalidDataException is deleted so that Velopack fetches it again.
        if (File.Exists(path))
        {
            try { await SignedUpdateSource.VerifyPackage(path, release).ConfigureAwait(false); }
            catch (InvalidDataException) { File.Delete(path); }
        }
        await DownloadUpdatesAsync(update, progress, cancellation).ConfigureAwait(false);
        // The downloaded file is verified again, and any failure propagates to Perform.
        await SignedUpdateSource.VerifyPackage(path, release).ConfigureAwait(false);
    }
    public void Apply(WindowsRelease release)
    {
        if (source.Selected != release || update?.TargetFullRelease != release.Asset) throw new InvalidDataException("The update selection changed.");
        // Velopack waits for this process to exit and then applies the package without UI; Perform
        // calls restart right after.
        WaitExitThenApplyUpdates(release.Asset, silent: true);
    }
}
/// <summary>A serialized transaction, conservative recovery state, and at-most-once replay cache.</summary>
public sealed class WindowsUpdateController : IDisposable
{
    /// <summary>
    /// Raised outside the lock after a saved change, so handlers may read State.
    /// </summary>
    public event Action? Changed;
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly IWindowsUpdateBackend backend;
    private readonly string journalPath;
    /// <summary>
    /// Replay cache keyed by request ID, held to 32 entries by the constructor and by Remember.
    /// </summary>
    private readonly List<UpdateReceipt> receipts = new();
    private readonly Action restart;
    private WindowsRelease? available;
    private SoftwareState state;
    private bool disposed;
    public SoftwareState State { get { lock (gate) return state; } }
    /// <summary>
    /// The background Perform task of the latest started request; Dispose waits for it before
    /// disposing the token source.
    /// </summary>
    public Task Operation { get; private set; } = Task.CompletedTask;
    public WindowsUpdateController(SoftwareVersion installed, IWindowsUpdateBackend backend, string directory, Action restart)
    {
        installed.Validate();
        this.backend = backend; this.restart = restart;
        Directory.CreateDirectory(directory);
        // A directory that is a reparse point, such as a symbolic link or junction, is refused so
        // the journal is not written through it.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Invalid update data directory.");
        journalPath = Path.Combine(directory, "windows-update.json");
        state = new(Guid.NewGuid().ToString(), Environment.ProcessId, Now(), installed);
        if (File.Exists(journalPath))
        {
            if ((File.GetAttributes(journalPath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Invalid update state path.");
            try
            {
                // Journals over 256 KiB are treated as invalid instead of being read into memory.
                if (new FileInfo(journalPath).Length > 262144) throw new InvalidDataException("Saved update state is too large.");
                var saved = JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllBytes(journalPath), UpdateJson.Options) ?? throw new InvalidDataException("Saved update state is invalid.");
                if (saved.State is null || saved.Receipts is null || saved.Receipts.Any(receipt => receipt?.Request?.Params is null || receipt.Reply is null)) throw new InvalidDataException("Saved update state is invalid.");
                receipts.AddRange(saved.Receipts.TakeLast(32));
                var target = saved.State.TargetBuild;
                // A saved TargetBuild means an install had started. For example, target 42 with
                // installed build 42 becomes verified, while installed build 41 becomes failed.
                if (target is { } expected)
                    state = state with { Phase = installed.Build == expected ? "verified" : "failed", Error = installed.Build == expected ? null : "The update did not finish. The previous version is still running. Check for updates to retry." };
                else if (saved.State.Busy)
                    state = state with { Phase = "failed", Error = "The previous update was interrupted. Check for updates to retry." };
                if (state.Phase == "failed")
                {
                    // Successful install receipts for the failed target get the failed state as
                    // their data, so replaying that request ID reports the failure.
                    if (target is { } failed)
                        for (var i = 0; i < receipts.Count; i++)
                        {
                            var receipt = receipts[i];
                            if (receipt.Reply.Ok && receipt.Request.Params.Action == "install" && receipt.Request.Params.TargetBuild == failed)
                                receipts[i] = receipt with { Reply = receipt.Reply with { Data = state } };
                        }
                }
            }
            catch (Exception error) when (error is InvalidDataException or JsonException)
            {
                // The unreadable journal is moved aside under a unique name rather than deleted,
                // and the controller starts with no receipts.
                File.Move(journalPath, journalPath + ".invalid-" + Guid.NewGuid().ToString("N"));
                receipts.Clear();
                state = state with { Phase = "failed", Error = "Saved update progress could not be read. Check for updates to retry." };
            }
        }
        // Writes the derived state at once, so a later start does not judge this run by the
        // previous journal.
        Save();
    }
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private void Save() => UpdateJson.Write(journalPath, new UpdateJournal(State, receipts.ToArray()));
    private void Set(Func<SoftwareState, SoftwareState> change)
    {
        // Once Dispose has cancelled the lifetime token, this throws instead of changing state.
        lock (gate) { lifetime.Token.ThrowIfCancellationRequested(); state = change(state) with { UpdatedAt = Now() }; Save(); }
        Changed?.Invoke();
    }
    private bool Remember(UpdateRequest request, UpdateReply reply)
    {
        var now = Now();
        // Drops receipts older than five minutes whose request was also created over a minute ago.
        // It keeps a successful, unfailed install to a build above the installed one. Example: a
        // check recorded and created 400000 ms ago is dropped.
        receipts.RemoveAll(receipt => now - (receipt.RecordedAt > 0 ? receipt.RecordedAt : receipt.Request.Params.CreatedAt) > 300000
            && now - receipt.Request.Params.CreatedAt > 60000
            && !(receipt.Reply.Ok && receipt.Request.Params.Action == "install" && receipt.Reply.Data?.Phase != "failed" && receipt.Request.Params.TargetBuild > state.Installed.Build));
        // With 32 receipts still kept, the request is refused rather than evicting a reply that a
        // client might replay.
        if (receipts.Count >= 32) return false;
        receipts.Add(new(request, reply, now));
        try { Save(); return true; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { receipts.RemoveAt(receipts.Count - 1); return false; }
    }
    private UpdateReply Reject(UpdateRequest request, string error)
    {
        var reply = new UpdateReply(request.Id, false, null, error, false);
        // A rejection that could not be recorded is marked Uncertain, since a retry with the same
        // ID will not find it.
        return Remember(request, reply) ? reply : reply with { Uncertain = true };
    }
    /// <summary>
    /// Local requests carry client build 0, which passes validation only because local skips that
    /// check; install targets the currently available build.
    /// </summary>
    public UpdateReply HandleLocal(string action) => Handle(new(Guid.NewGuid().ToString(), "macUpdate", new(action, 0, Now(), action == "install" ? State.Available?.Build : null)), local: true);
    public UpdateReply Handle(UpdateRequest request) { return Handle(request, local: false); }
    private UpdateReply Handle(UpdateRequest request, bool local)
    {
        lock (gate)
        {
            if (disposed) return new(request.Id, false, null, "Pocket Vibe is closing. Reconnect and retry.", true);
            // A repeated ID returns the remembered reply, and a successful one is refreshed with
            // the current state, so re-sending it polls progress.
            var previous = receipts.FirstOrDefault(receipt => receipt.Request.Id == request.Id);
            if (previous is not null)
            {
                if (previous.Request != request) return new(request.Id, false, null, "Update request ID conflict.", true);
                if (!previous.Reply.Ok || previous.Reply.Data?.Phase == "failed") return previous.Reply;
                return previous.Reply with { Data = State };
            }
            var parameters = request.Params;
            if (!Guid.TryParse(request.Id, out _) || request.Method != "macUpdate"
                || (!local && parameters.ClientBuild <= 0) || !double.IsFinite(parameters.CreatedAt) || parameters.CreatedAt <= 0)
                return new(request.Id, false, null, "Invalid update request.", false);
            if (parameters.Action == "status") return new(request.Id, true, State);
            if (!backend.Ready) return new(request.Id, false, null, "Install the complete Windows update package once to enable remote updates.", true);
            // Requests created more than a minute away from this clock, in either direction, are
            // rejected.
            if (Math.Abs(Now() - parameters.CreatedAt) > 60000) return Reject(request, "This update request expired. Check for updates and retry.");
            if (parameters.Action is not ("check" or "install")) return Reject(request, "Windows updates must be started explicitly.");
            if (State.Busy) return Reject(request, "A Windows update is already in progress.");
            // Install must name the build from the last check, which must be newer than the
            // installed build and, for remote requests, support the client's build.
            if (parameters.Action == "install" && (available is null || available.Version.Build != parameters.TargetBuild || available.Version.Build <= State.Installed.Build || (!local && !available.Version.Supports(parameters.ClientBuild))))
                return Reject(request, "This update is no longer available or compatible. Check for updates again.");
            // The phase is set before Remember so the stored reply already carries checking or
            // downloading.
            state = state with { Phase = parameters.Action == "check" ? "checking" : "downloading", Error = null, Progress = null, ClientBuild = local ? null : parameters.ClientBuild, TargetBuild = parameters.Action == "install" ? parameters.TargetBuild : null, UpdatedAt = Now() };
            var reply = new UpdateReply(request.Id, true, State);
            if (!Remember(request, reply))
            {
                state = state with { Phase = "failed", TargetBuild = null, Error = "The update request could not be saved. Check folder access or wait a few minutes before retrying." };
                return new(request.Id, false, null, state.Error, true);
            }
            // The available release is captured under the lock, so a later check cannot change
            // what this install expects.
            var expected = available; Operation = Task.Run(() => Perform(request, expected, local));
            return reply;
        }
    }
    private async Task Perform(UpdateRequest request, WindowsRelease? expected, bool local)
    {
        var parameters = request.Params;
        try
        {
            var offer = await backend.Check(local ? null : parameters.ClientBuild, parameters.Action == "install" ? parameters.TargetBuild : null).ConfigureAwait(false);
            lifetime.Token.ThrowIfCancellationRequested();
            if (parameters.Action == "check")
            {
                lock (gate) available = offer;
                Set(current => current with { Phase = offer is null ? "current" : "available", Available = offer?.Version, CheckedAt = Now() });
                return;
            }
            // The fresh check must return the same release validated in Handle, compared by record
            // equality.
            if (offer is null || offer != expected) throw new InvalidDataException("The update changed after it was selected. Check for updates again.");
            // Backend percentages map to 0..1, so 45 becomes 0.45 and anything above 100 is
            // clamped to 1.
            await backend.Download(offer, progress => Set(current => current with { Progress = Math.Clamp(progress / 100.0, 0, 1) }), lifetime.Token).ConfigureAwait(false);
            lifetime.Token.ThrowIfCancellationRequested();
            Set(current => current with { Phase = "installing", Progress = 1 });
            // Apply and restart run under the lock after one more cancellation check, so
            // RestartServer cannot run quit between them.
            lock (gate) { lifetime.Token.ThrowIfCancellationRequested(); backend.Apply(offer); restart(); }
        }
        catch (Exception)
        {
            lock (gate)
            {
                // After Dispose the failure is not recorded, and the next start judges the last
                // saved journal instead.
                if (disposed) return;
                state = state with { Phase = "failed", TargetBuild = null, Progress = null, UpdatedAt = Now(), Error = "The Windows update could not finish. Check for updates to retry." };
                var index = receipts.FindIndex(receipt => receipt.Request.Id == request.Id);
                // The request's receipt now carries the failed state, so replays of its ID return
                // it instead of refreshed progress.
                if (index >= 0) receipts[index] = receipts[index] with { Reply = receipts[index].Reply with { Data = state } };
                // Saving is best effort here; a disk error leaves the failure only in memory.
                try { Save(); } catch (Exception saveError) when (saveError is IOException or UnauthorizedAccessException) { }
            }
            Changed?.Invoke();
        }
    }
    public void RestartServer(Action quit)
    {
        lock (gate)
        {
            // quit runs under the lock, so it cannot overlap Apply in Perform.
            if (State.Phase == "installing") throw new InvalidOperationException("Pocket Vibe is installing an update. Wait for installation to finish before restarting the Server.");
            quit();
        }
    }
    public void Dispose()
    {
        lock (gate) { if (disposed) return; disposed = true; }
        lifetime.Cancel();
        // The token source is disposed only after the running operation ends, since Perform still
        // reads its token.
        Operation.ContinueWith(_ => lifetime.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
