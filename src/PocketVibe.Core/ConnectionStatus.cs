/*
 * Holds the latest status report read from a JSON object, plus a local set of forgotten phones
 * that is filtered out of every later roster. Apply replaces the fields on each report, Stop
 * resets them to a disconnected state, and ForgetPhone trims the current roster at once.
 */
using System.Text.Json;

namespace PocketVibe.Core;

public sealed class ConnectionStatus
{
    public bool? AccessActive { get; private set; }
    public bool DesktopConnected { get; private set; }
    public string? DesktopSession { get; private set; }

    public bool RelayConnected { get; private set; }

    public bool? Paired { get; private set; }

    public IReadOnlyList<PairedPhone>? Phones { get; private set; }

    /// <summary>
    /// ForgetPhone adds ids here and nothing removes them, not even Stop, so a forgotten phone
    /// stays out of each roster Apply reads later.
    /// </summary>
    private readonly HashSet<Guid> disconnectedPhones = [];

    public bool PhonePresenceKnown { get; private set; }

    public void ForgetPhone(Guid id)
    {
        disconnectedPhones.Add(id);
        if (Phones is not null)
            Phones = Phones.Where(phone => phone.Id != id).ToArray();
        if (Phones is not null)
            Paired = Phones.Count > 0;
    }

    /// <summary>
    /// Unknown access (null) still counts as ready, and only an explicit false blocks it.
    /// </summary>
    public bool Ready => DesktopConnected && RelayConnected && AccessActive != false;

    public string Desktop { get; private set; } = "Checking Codex…";

    public string Relay { get; private set; } = "Connecting to your iPhone…";

    private bool Available(PairedPhone phone) => !disconnectedPhones.Contains(phone.Id);

    public void Apply(JsonElement status)
    {
        // A missing key and a value of the wrong JSON kind both give null.
        bool? Flag(string name) => status.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
        string? Text(string name) => status.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        AccessActive = Flag("accessActive");
        DesktopConnected = Flag("desktopConnected") == true;
        DesktopSession = Text("desktopSession");
        RelayConnected = Flag("relayConnected") == true;
        Phones = PairedPhone.ReadRoster(status)?.Where(Available).ToArray();
        // When a roster is present, Paired comes from its filtered count and the "paired" flag is
        // ignored. A roster holding only forgotten phones gives false.
        Paired = Phones is null ? Flag("paired") : Phones.Count > 0;
        PhonePresenceKnown = Flag("phonePresenceKnown") == true;
        // Absent texts keep the previous label rather than clearing it.
        Desktop = Text("desktop") ?? Desktop;
        Relay = Text("relay") ?? Relay;
    }

    public void Stop()
    {
        DesktopConnected = false;
        DesktopSession = null;
        AccessActive = null;
        RelayConnected = false;
        Paired = null;
        PhonePresenceKnown = false;
        Desktop = "Codex disconnected";
        Relay = "Phone relay disconnected";
    }
}
