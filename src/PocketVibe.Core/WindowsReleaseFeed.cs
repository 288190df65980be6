/*
 * Records read from the signed update manifest: the envelope holding the payload and its
 * signature, the feed, and each release in it.
 */
using System.Text.Json.Serialization;
using Velopack;

namespace PocketVibe.Core;

public sealed record WindowsRelease(
    SoftwareVersion Version,
    string FileName,
    long Size,
    string Sha256)
{

    /// <summary>
    /// Excluded from JSON; builds this release's Velopack asset, with the hash upper-cased.
    /// </summary>
    [JsonIgnore]
    public VelopackAsset Asset => new()
    {
        PackageId = "PocketVibe",
        Version = SemanticVersion.Parse(Version.PackageVersion),
        Type = VelopackAssetType.Full,
        FileName = FileName,
        Size = Size,
        SHA256 = Sha256.ToUpperInvariant()
    };
}

public sealed record WindowsReleaseFeed(
    int Schema,
    string Platform,
    long ExpiresAt,
    WindowsRelease[] Releases);

public sealed record SignedReleaseEnvelope(
    string Payload,
    string Signature);
