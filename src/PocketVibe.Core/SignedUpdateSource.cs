/*
 * Supplies Velopack with updates from a signed manifest: GetReleaseFeed downloads the manifest,
 * Verify checks its ECDSA signature and contents, and the newest acceptable release is kept in
 * Selected. DownloadReleaseEntry then fetches that release's package, and VerifyPackage checks its
 * size and SHA-256 hash, so GetReleaseFeed must run first on the same instance. Every network read
 * goes through CopyBounded, which stops once more bytes arrive than expected. Each request has its
 * own timeout.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace PocketVibe.Core;

public sealed class SignedUpdateSource(HttpClient client, Uri manifest, string publicKey) : IUpdateSource
{
    private readonly HttpClient http = client;

    private readonly Uri manifestAddress = manifest;

    private readonly string publicKeyPem = publicKey;

    public const long MaximumPackageBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Build of the running app; when it is set, only releases whose version supports it are
    /// offered, and a value of zero or less is rejected.
    /// </summary>
    public int? ClientBuild { get; set; }

    /// <summary>
    /// When set, restricts the choice to the release with exactly this build number.
    /// </summary>
    public int? TargetBuild { get; set; }

    public WindowsRelease? Selected { get; private set; }

    public static WindowsReleaseFeed Verify(byte[] data, string key, DateTimeOffset now)
    {
        if (data.Length > 128 * 1024)
            throw new InvalidDataException("The update manifest is too large.");
        var envelope = JsonSerializer.Deserialize<SignedReleaseEnvelope>(data, UpdateJson.Options)
            ?? throw new InvalidDataException("The update manifest is empty.");
        // The signature covers the base64-decoded payload bytes, and the feed is parsed from those
        // same bytes only after the check passes, so release data is never parsed from unverified
        // bytes.
        var payload = Convert.FromBase64String(envelope.Payload);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(key);
        if (!ecdsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("The update manifest signature is invalid.");
        var feed = JsonSerializer.Deserialize<WindowsReleaseFeed>(payload, UpdateJson.Options)
            ?? throw new InvalidDataException("The update manifest is empty.");
        // ExpiresAt is compared in Unix milliseconds; a feed whose expiry is at or before now is
        // refused, as is one with another schema or platform, no release array, or more than 32
        // releases.
        if (feed.Schema != 1 || feed.Platform != "win-x64" ||
            feed.ExpiresAt <= now.ToUnixTimeMilliseconds() || feed.Releases == null ||
            feed.Releases.Length > 32)
            throw new InvalidDataException("The update manifest is expired or incompatible.");
        var builds = new HashSet<int>();
        foreach (var release in feed.Releases)
        {
            if (release?.Version == null || release.Sha256 == null)
                throw new InvalidDataException("Invalid Windows update package.");
            release.Version.Validate();
            // Build numbers must be unique within the feed, and the file name must follow the
            // version: for example, PackageVersion 1.2.3 requires
            // PocketVibe-1.2.3-win-x64-full.nupkg.
            if (!builds.Add(release.Version.Build) ||
                release.Size <= 0 || release.Size > MaximumPackageBytes ||
                release.FileName != "PocketVibe-" + release.Version.PackageVersion + "-win-x64-full.nupkg" ||
                !Regex.IsMatch(release.Sha256, "^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant))
                throw new InvalidDataException("Invalid Windows update package.");
        }
        return feed;
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        // A null ClientBuild passes this check and turns off the support filter below.
        if (manifestAddress.Scheme != Uri.UriSchemeHttps || manifestAddress.UserInfo.Length != 0 ||
            appId != "PocketVibe" || ClientBuild is <= 0)
            throw new InvalidDataException("Invalid Windows update source.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var response = await http.GetAsync(
            manifestAddress,
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        await CopyBounded(body, buffer, 128 * 1024, timeout.Token).ConfigureAwait(false);

        // Picks the highest build among releases that support the client build and match
        // TargetBuild; if none qualify, Selected becomes null and Velopack gets an empty asset
        // list.
        Selected = Verify(buffer.ToArray(), publicKeyPem, DateTimeOffset.UtcNow).Releases
            .Where(release =>
                (!ClientBuild.HasValue ||
                release.Version.Supports(ClientBuild.Value)) &&
                (TargetBuild == null || release.Version.Build == TargetBuild.Value))
            .OrderByDescending(release => release.Version.Build)
            .FirstOrDefault();
        return new() { Assets = Selected == null ? [] : [Selected.Asset] };
    }

    public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int>? progress, CancellationToken cancelToken = default)
    {
        var release = Selected ?? throw new InvalidDataException("Check for updates before downloading.");
        if (releaseEntry != release.Asset)
            throw new InvalidDataException("The update package changed.");
        // The leading slash resolves the path from the root of the manifest's host rather than
        // beside the manifest, and the file name comes from the verified feed.
        var source = new Uri(manifestAddress, "/downloads/" + release.FileName);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        using var response = await http.GetAsync(
            source,
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A declared Content-Length must equal the signed size; a missing length is allowed
        // because CopyBounded and VerifyPackage still enforce the size.
        if (response.Content.Headers.ContentLength is { } length && length != release.Size)
            throw new InvalidDataException("The update package size does not match.");
        using (var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false))
        using (var output = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None))
            await CopyBounded(input, output, release.Size, timeout.Token, progress).ConfigureAwait(false);
        // The file is checked only after its stream is closed, so the hash covers everything
        // written to disk.
        await VerifyPackage(localFile, release).ConfigureAwait(false);
    }

    public static async Task VerifyPackage(string path, WindowsRelease release)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length != release.Size ||
            !Convert.ToHexString(await SHA256.HashDataAsync(file).ConfigureAwait(false))
                .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update package checksum does not match.");
    }

    private static async Task CopyBounded(
        Stream input,
        Stream output,
        long maximum,
        CancellationToken cancellation,
        Action<int>? progress = null)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        while (await input.ReadAsync(buffer, cancellation).ConfigureAwait(false) is { } count and > 0)
        {
            total += count;
            // The running total is checked before writing, so the output never holds more than
            // maximum bytes even if the source sends extra.
            if (total > maximum)
                throw new InvalidDataException("The update download exceeds its expected size.");
            await output.WriteAsync(buffer.AsMemory(0, count), cancellation).ConfigureAwait(false);
            // Progress is a percentage of the expected size: for example, 256 MiB read of 512 MiB
            // reports 50.
            progress?.Invoke((int)(100L * total / maximum));
        }
    }
}
