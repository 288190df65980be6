/*
 * Defines the messages for restarting an application: a request with a method and parameters, and
 * a reply holding success, an optional state snapshot and an error.
 */
namespace PocketVibe.Core;

public sealed record ApplicationRestartState(
    string Instance,
    string Revision,
    int Pid,
    long UpdatedAt,
    string AppName)
{
    /// <summary>
    /// Fixed for the process lifetime, so all snapshots from New share it while each gets a new
    /// revision.
    /// </summary>
    private static readonly string ProcessInstance = Guid.NewGuid().ToString();

    public string Phase { get; init; } = "idle";
    public string? OperationId { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Computed from Phase and kept out of JSON; idle or any other phase is not busy.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Busy => Phase is "stopping" or "starting" or "reconnecting";

    public static ApplicationRestartState New(string name) => new(
        ProcessInstance,
        Guid.NewGuid().ToString(),
        Environment.ProcessId,
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        name);
}

public sealed record ApplicationRestartParameters(
    string Action,
    double CreatedAt,
    string? ExpectedRevision = null);

public sealed record ApplicationRestartRequest(
    string Id,
    string Method,
    ApplicationRestartParameters Params);

public sealed record ApplicationRestartReply(
    string Id,
    bool Ok,
    ApplicationRestartState? Data = null,
    string? Error = null,
    bool Uncertain = false);
