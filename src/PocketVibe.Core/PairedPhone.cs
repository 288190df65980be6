/*
 * Holds a paired phone with display helpers and reads the phone list from JSON.
 */
using System.Text.Json;

namespace PocketVibe.Core;

public sealed record PairedPhone(Guid Id, string Name, long PairedAt, long LastSeenAt, bool Online, string? Transport = null) {
    /// <summary>
    /// This is the last eight characters of the hyphenated GUID.
    /// </summary>
    public string ShortID => Id.ToString("D")[^8..];
    /// <summary>
    /// An unknown status wins over Online, and an unrecognised transport shows plain Online.
    /// </summary>
    public string Presence(bool known) => !known ? "Status unavailable" : Online ? Transport switch { "lan" => "Online · Direct", "p2p" => "Online · P2P", "relay" => "Online · Relay", _ => "Online" } : "Offline";
    public static IReadOnlyList<PairedPhone>? ReadRoster(JsonElement value) {
        // A missing phones property returns null, while a list containing a null entry throws
        // instead.
        if (!value.TryGetProperty("phones", out var phones)) return null;
        var roster = JsonSerializer.Deserialize<PairedPhone[]>(phones, Activation.JsonOptions);
        if (roster?.Any(phone => phone is null) == true) throw new JsonException("Invalid paired iPhone list.");
        return roster;
    }
}
