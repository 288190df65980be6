/*
 * Turns a ConnectionStatus snapshot, an optional host report and local pause and failure flags
 * into the texts one status view shows. Pause overrides every other text.
 */
namespace PocketVibe.Core;

public sealed record ConnectionPresentation(
    bool Ready,
    string Title,
    string Guidance,
    string Desktop,
    string Relay,
    string RetryLabel,
    string PauseLabel)
{
    public static ConnectionPresentation Create(
        ConnectionStatus status,
        HostStatus? host,
        bool paused,
        bool startFailed,
        bool companionFailed)
    {
        // A missing host report counts as online. Being ready also needs ConnectionStatus.Ready,
        // no pause and no failed start, while companionFailed only changes the guidance.
        var ready = !paused && !startFailed && status.Ready && (host?.Online ?? true);
        var guidance = paused
            ? "Resume to read chats and receive updates on your iPhone."
            : status.AccessActive == false
                ? "Checking subscription access automatically. Keep both devices online and check Subscription on your iPhone."
                : ready ? "Read and reply to chats from the iPhone app." : startFailed || companionFailed ? "Retry to restore remote access. Your iPhone connection is saved." : "We’ll reconnect automatically. Your iPhone connection is saved.";
        // Example: a ready view with host.Paired false swaps the ready guidance for the pairing
        // prompt, and a null Paired leaves the guidance as it is.
        if (ready && !paused && host?.Paired == false)
            guidance = "Choose Connect iPhone to start using this PC.";
        var title = paused ? "Remote access paused" : status.AccessActive == false ? "Checking subscription" : ready ? "Ready for your iPhone" : "Not connected";
        return new(
            ready,
            title,
            guidance,
            paused ? "Connection paused" : status.Desktop,
            paused ? "Resume to reconnect your iPhone." : status.Relay,
            paused ? "Resume remote access" : "Retry connection",
            paused ? "Resume remote access" : "Pause remote access");
    }
}
