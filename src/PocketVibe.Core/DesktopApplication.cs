/*
 * Holds an application's identifier, display name and optional process value.
 */
namespace PocketVibe.Core;

public sealed record DesktopApplication(string Id, string Name, string? Process);
