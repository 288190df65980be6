/*
 * Tests UpdateRuntime's check and install from a signed Windows release feed. Runtime builds a
 * feed with one release whose package is random bytes and signs the feed with the given key. It
 * serves the feed and the package from a local web server and verifies against the class key, so
 * any other signer makes the check fail. Velopack sees a test locator with version 1.0.1 installed
 * and a temp packages folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PocketVibe.Core;
using PocketVibe.Stubs;
using Velopack.Locators;

namespace PocketVibe.Tests;

[Collection("processes")]
public class UpdateRuntimeTests
{
    private readonly SecureStore store = new(SecureStoreTests.Folder());
    private readonly string packages = SecureStoreTests.Folder();
    private readonly byte[] package = RandomNumberGenerator.GetBytes(4096);
    /// <summary>
    /// The key that every UpdateRuntime in this instance verifies with.
    /// </summary>
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private async Task<UpdateRuntime> Runtime(ECDsa signer, CompanionProcess? companion = null)
    {
        // The release carries the package size and the uppercase hex SHA-256 of the package, which
        // the download is checked against.
        var release = new WindowsRelease(new("1.1.0", 2, 2, 0, 5), "PocketVibe-1.0.2-win-x64-full.nupkg", package.Length, Convert.ToHexString(SHA256.HashData(package)));
        // The feed expires one hour ahead, in Unix milliseconds, and is serialized with
        // UpdateJson.Options.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new WindowsReleaseFeed(1, "win-x64", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(), [release]), UpdateJson.Options);
        // The envelope carries the base64 payload and a DER signature over exactly those payload
        // bytes.
        var manifest = new SignedReleaseEnvelope(Convert.ToBase64String(payload), Convert.ToBase64String(signer.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        var server = WebApplication.CreateSlimBuilder(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]).Build();
        server.MapGet("/windows/releases.json", () => manifest);
        server.MapGet("/downloads/" + release.FileName, () => Results.Bytes(package));
        await server.StartAsync();
        // Requests to UpdateRuntime.Feed go through a handler that redirects remote.example to the
        // local server.
        var source = new SignedUpdateSource(new HttpClient(new RelayRedirect(new Uri(server.Urls.First()), "remote.example")), new Uri(UpdateRuntime.Feed), key.ExportSubjectPublicKeyInfoPem());
        return new UpdateRuntime(companion ?? new CompanionProcess(), store.DirectoryPath, () => { }, new WindowsUpdateBackend(source, new TestVelopackLocator("PocketVibe", "1.0.1", packages)));
    }

    [Fact]
    public async Task ACheckFindsTheNewerReleaseAndInstallDownloadsAndVerifiesIt()
    {
        var updates = await Runtime(key);
        // Request only accepts the action, and the work runs in the background, so the test polls
        // until Busy is false.
        Assert.True(updates.Request("check").Ok);
        var checkedState = await Stubs.Eventually(() => updates.State, state => !state.Busy);
        Assert.Equal(("available", "1.1.0"), (checkedState.Phase, checkedState.Available?.Version));
        var phases = new List<string>();
        // Subscribes after the check, so only the phases seen during install are recorded.
        updates.Changed += () => phases.Add(updates.State.Phase);
        Assert.True(updates.Request("install").Ok);
        await Stubs.Eventually(() => updates.State, state => !state.Busy);
        Assert.Contains("installing", phases);
        // The download ends up in the locator's packages folder with identical bytes.
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(packages, "PocketVibe-1.0.2-win-x64-full.nupkg")));
    }

    [Fact]
    public async Task AManifestWithABadSignatureFails()
    {
        // A new key signs the feed but the class key verifies it, so the check ends failed.
        var updates = await Runtime(ECDsa.Create(ECCurve.NamedCurves.nistP256));
        updates.Request("check");
        Assert.Equal("failed", (await Stubs.Eventually(() => updates.State, state => !state.Busy)).Phase);
    }

    [Fact]
    public void WithoutAnInstalledAppRequestsAreRefused()
    {
        // Runs Velopack's startup without the test locator, and the runtime is built without a
        // backend, so requests are refused with installation guidance.
        Velopack.VelopackApp.Build().Run();
        var updates = new UpdateRuntime(new CompanionProcess(), store.DirectoryPath, () => { });
        Assert.Equal("Install the complete Windows update package once to enable remote updates.", updates.Request("check").Error);
    }

    [Fact]
    public async Task AnIPhoneBuildTheReleaseDoesNotSupportCannotInstallIt()
    {
        // Starts a real companion against the stub relay with a freshly activated pairing.
        using var companion = store.StartCompanion(await Stubs.Client().Activated(store));
        var updates = await Runtime(key, companion);
        updates.Request("check");
        await Stubs.Eventually(() => updates.State, state => !state.Busy);
        // An install request through the companion's request folder, with clientBuild 4 and
        // targetBuild 2, gets an error reply.
        var reply = await store.Request("macUpdate", new { action = "install", clientBuild = 4, createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), targetBuild = 2 });
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("This update is no longer available or compatible. Check for updates again.", reply.GetProperty("error").GetString());
    }
}
