/*
 * Keeps each piece of app state as a JSON file named "<name>.json" in one directory, which the
 * constructor creates. A read returns null when the file is missing. Writes go through
 * UpdateJson.Write, and clearing deletes the file.
 */
using System.Text.Json;

namespace PocketVibe.Core;

public sealed record ReplacementPairing(string MacToken, PairingCode Code, bool Cancelling, Guid[]? PhoneIDs, DeviceInvitation? Invitation);

public sealed class SecureStore : IConnectionSetupStore
{
    public string DirectoryPath { get; }

    public SecureStore(string directory)
    {
        DirectoryPath = directory;
        Directory.CreateDirectory(directory);
    }

    private string PathOf(string name) => Path.Combine(DirectoryPath, name + ".json");

    /// <summary>
    /// A file holding JSON null also gives null. Invalid JSON throws from the deserializer.
    /// </summary>
    internal T? Read<T>(string name) where T : class => File.Exists(PathOf(name)) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(PathOf(name)), UpdateJson.Options) : null;

    internal void Write<T>(string name, T value) => UpdateJson.Write(PathOf(name), value);

    /// <summary>
    /// File.Delete does nothing when the file is absent, so clearing twice is harmless.
    /// </summary>
    private void Clear(string name) => File.Delete(PathOf(name));

    public Configuration? Load()
    {
        // The configuration is migrated and then validated on every load. Validate may throw, and
        // the migrated form is not written back here.
        var configuration = Read<Configuration>("configuration")?.Migrate();
        configuration?.Validate();
        return configuration;
    }

    public void Save(Configuration value) => Write("configuration", value);

    public Redemption? Pending() => Read<Redemption>("pending");

    public void SavePending(Redemption value) => Write("pending", value);

    public ConnectionSetupRecord? LoadSetup() => Read<ConnectionSetupRecord>("setup");

    public void SaveSetup(ConnectionSetupRecord record) => Write("setup", record);

    public void ClearSetup() => Clear("setup");

    public void Invite(DeviceInvitation invitation) => Write("invitation", invitation);

    public void ClearInvitation() => Clear("invitation");

    public EncryptionIdentity Identity()
    {
        var identity = Read<EncryptionIdentity>("identity");
        // The identity is created and saved on first use, and later calls read the saved one.
        // Validate runs on both new and loaded identities.
        if (identity is null) Write("identity", identity = EncryptionIdentity.Create());
        identity.Validate();
        return identity;
    }

    public ReplacementPairing? Replacement() => Read<ReplacementPairing>("replacement");

    public void SaveReplacement(ReplacementPairing value) => Write("replacement", value);

    public void ClearReplacement() => Clear("replacement");

    /// <summary>
    /// Reads the list, appends the id, removes duplicates and writes it back. Revoking the same id
    /// twice leaves one entry, at its first position.
    /// </summary>
    public void RevokePhone(Guid id) => Write("revoked-phones", (Read<Guid[]>("revoked-phones") ?? []).Append(id).Distinct().ToArray());
}
