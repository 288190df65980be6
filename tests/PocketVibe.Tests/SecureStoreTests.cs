/*
 * Tests that each record SecureStore saves reads back equal through a second store on the same
 * folder: pairing configuration, pending redemption, connection setup, identity and replacement.
 * Loading also migrates a legacy sandbox relay URL and refuses an invalid pairing. Folder and
 * Paired are shared with other test classes.
 */
using PocketVibe.Core;

namespace PocketVibe.Tests;

public class SecureStoreTests
{
    /// <summary>
    /// Each call makes a new, uniquely named temp directory, so stores never share files. Nothing
    /// deletes it.
    /// </summary>
    public static string Folder() => Directory.CreateTempSubdirectory("pocketvibe-").FullName;

    /// <summary>
    /// The token is "M_", two 32-digit GUIDs without dashes and a random secret, joined by
    /// underscores, and CodexHome is an absolute Windows path.
    /// </summary>
    public static Configuration Paired(string relay = "https://relay.example") =>
        new(relay, $"M_{Guid.NewGuid():N}_{Guid.NewGuid():N}_{EncryptedInvitation.RandomSecret()}", "C:\\Users\\me\\.codex");

    [Fact]
    public void RecordsReadBackThroughANewStore()
    {
        var folder = Folder();
        var store = new SecureStore(folder);
        var configuration = Paired();
        var redemption = new Redemption("0123456789ABCDEF", Guid.NewGuid());
        var identity = store.Identity();
        var code = new PairingCode("ABCDEFGHJKLM", DateTimeOffset.UtcNow.AddMinutes(10));
        var setup = new ConnectionSetupRecord(EncryptedInvitation.Create(identity.Fingerprint), EncryptedInvitation.RandomSecret(), EncryptedInvitation.RandomSecret(), Guid.NewGuid(), "production", "0123456789ABCDEF", configuration, code);
        var invitation = DeviceInvitation.Create(configuration, identity, code);
        store.Save(configuration);
        store.SavePending(redemption);
        store.SaveSetup(setup);
        store.SaveReplacement(new(configuration.MacToken, code, false, [Guid.Empty], invitation));

        // A new store over the same folder shows the records were written to disk.
        var reopened = new SecureStore(folder);
        Assert.Equal(configuration, reopened.Load());
        Assert.Equal(redemption, reopened.Pending());
        Assert.Equal(setup, reopened.LoadSetup());
        Assert.Equal(identity, reopened.Identity());
        var replacement = reopened.Replacement()!;
        Assert.Equal((configuration.MacToken, code, invitation), (replacement.MacToken, replacement.Code, replacement.Invitation));
        // PhoneIDs is checked on its own, element by element, outside the tuple comparison.
        Assert.Equal([Guid.Empty], replacement.PhoneIDs!);

        reopened.ClearSetup();
        reopened.ClearReplacement();
        // Clears made through the reopened store are seen by the original one.
        Assert.Null(store.LoadSetup());
        Assert.Null(store.Replacement());
    }

    [Fact]
    public void ALegacySandboxPairingLoadsMigratedAndAnInvalidOneIsRefused()
    {
        var store = new SecureStore(Folder());
        Assert.Null(store.Load());
        store.Save(Paired("https://legacy-relay-sandbox.example"));
        // A legacy sandbox relay URL is rewritten on load.
        Assert.Equal("https://relay-sandbox.example", store.Load()!.RelayURL);
        store.Save(Paired() with { CodexHome = "relative\\.codex" });
        // A relative CodexHome makes Load throw rather than return a pairing.
        Assert.Equal("The saved pairing is invalid.", Assert.Throws<InvalidDataException>(() => store.Load()).Message);
    }
}
