/*
 * Holds host online and pairing status, and pairing codes shown as hyphen-joined four-character
 * groups.
 */
namespace PocketVibe.Core;

public sealed record HostStatus(bool Online, bool? Paired, IReadOnlyList<PairedPhone>? Phones = null);
public sealed record PairingCode(string Code, DateTimeOffset ExpiresAt) { public string Formatted => string.Join("-", Code.Chunk(4).Select(chars => new string(chars))); }
