using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PocketVibe.Core;

public sealed record DeviceInvitation(int Version, string Environment, string HostId, string Certificate, string Secret, long ExpiresAt, string PairingCode) {
    public static DeviceInvitation Create(Configuration configuration, EncryptionIdentity identity, PairingCode code) {
        // Only an exact match with Activation.Sandbox gives sandbox; every other relay URL is
        // labelled production.
        var environment = configuration.RelayURL == Activation.Sandbox ? "sandbox" : "production";
        // Expiry is the earlier of the code's expiry and ten minutes from now: a code expiring in
        // 30 minutes yields now+10min, and one expiring in 3 minutes keeps its own time.
        return new(1, environment, configuration.HostId, identity.Fingerprint, EncryptedInvitation.RandomSecret(),
            Math.Min(code.ExpiresAt.ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds()), code.Code);
    }
    public void Validate(DateTimeOffset? now = null) {
        var unixNow = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        // ExpiresAt must be after now and at most 600000 ms ahead. Sandbox codes add a leading S
        // before 12 characters from an alphabet without I, O, 0 or 1.
        if (Version != 1 || Environment is not ("production" or "sandbox") || !Regex.IsMatch(HostId ?? "", "\\A[a-f0-9]{32}\\z") ||
            !EncryptedInvitation.Hex(Certificate) || !EncryptedInvitation.Hex(Secret) || ExpiresAt <= unixNow || ExpiresAt > unixNow + 600000 ||
            !Regex.IsMatch(PairingCode ?? "", Environment == "sandbox" ? "\\AS[A-HJ-NP-Z2-9]{12}\\z" : "\\A[A-HJ-NP-Z2-9]{12}\\z"))
            throw new InvalidDataException("This QR code is invalid or expired. Show a new code and scan again.");
    }
    [JsonIgnore]
    public string Url {
        get {
            // An expired or malformed invitation throws here instead of producing a link.
            Validate();
            return EncryptedInvitation.Encode("verify", this);
        }
    }
    [JsonIgnore]
    public object EndpointSecret => new {
        v = Version,
        secretSHA256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Secret))),
        expiresAt = ExpiresAt
    };
}

public sealed record EncryptionIdentity(string CertificatePEM, string PrivateKeyPEM) {
    public static EncryptionIdentity Create(DateTimeOffset? now = null) {
        // The key is exported as PEM before the using block disposes it.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        CertificateRequest request = new("CN=Pocket Vibe", ecdsa, HashAlgorithmName.SHA256);
        // Both extensions are critical, making the certificate a non-CA that is limited to digital
        // signatures.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        var issued = now ?? DateTimeOffset.UtcNow;
        // Validity starts five minutes before issue so a clock running slightly behind still
        // accepts it.
        using var cert = request.CreateSelfSigned(issued.AddMinutes(-5), issued.AddYears(10));
        return new(cert.ExportCertificatePem(), ecdsa.ExportPkcs8PrivateKeyPem());
    }
    [JsonIgnore]
    public string Fingerprint {
        get {
            // The hash covers the whole certificate and gives 64 lowercase hex characters, which
            // passes Hex.
            using var cert = Open();
            return Convert.ToHexStringLower(cert.GetCertHash(HashAlgorithmName.SHA256));
        }
    }
    public void Validate() {
        // This only checks that the identity opens, since Open throws on any problem.
        using var _ = Open();
    }
    X509Certificate2 Open() {
        // Each PEM is capped at 8192 characters before parsing.
        if (string.IsNullOrEmpty(CertificatePEM) || CertificatePEM.Length > 8192 || string.IsNullOrEmpty(PrivateKeyPEM) || PrivateKeyPEM.Length > 8192)
            throw new InvalidDataException("The saved encryption identity is invalid.");
        var cert = X509Certificate2.CreateFromPem(CertificatePEM, PrivateKeyPEM);
        try {
            using var key = cert.GetECDsaPrivateKey();
            // A certificate without an ECDSA private key yields null here and is rejected along
            // with any key whose curve identifier differs.
            if (key?.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") throw new InvalidDataException("The saved encryption identity is unsupported.");
            return cert;
        } catch { cert.Dispose(); throw; }
    }
}

public sealed record ConnectionTicket(string Id, string Key);

public sealed record EncryptedInvitation(int Version, string Certificate, string Secret, long ExpiresAt, ConnectionTicket Production, ConnectionTicket Sandbox)
{
    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters, exactly the form Hex requires.
    /// </summary>
    public static string RandomSecret() => Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    public static EncryptedInvitation Create(string certificate, DateTimeOffset? now = null) =>
        new(1, certificate, RandomSecret(), (now ?? DateTimeOffset.UtcNow).AddMinutes(10).ToUnixTimeMilliseconds(), new(RandomSecret(), RandomSecret()), new(RandomSecret(), RandomSecret()));

    public void Validate(DateTimeOffset? now = null)
    {
        var current = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        // The two tickets must differ in both id and key, not just one of them.
        if (Version != 1 || !Hex(Certificate) || !Hex(Secret) || ExpiresAt <= current || ExpiresAt > current + 600_000 || Production is null || Sandbox is null || !Hex(Production.Id) || !Hex(Production.Key) || !Hex(Sandbox.Id) || !Hex(Sandbox.Key) || Production.Id == Sandbox.Id || Production.Key == Sandbox.Key) throw new InvalidDataException("This QR code is invalid or expired. Show a new code and scan again.");
    }

    public ConnectionTicket Ticket(string environment) => environment switch { "production" => Production, "sandbox" => Sandbox, _ => throw new InvalidDataException("The connection environment is invalid.") };
    [JsonIgnore] public string Url { get { Validate(); return Encode("connect", this); } }

    public DeviceInvitation Device(string environment, string hostId, string pairingCode)
    {
        // Both the outer invitation and the derived one are checked, so a bad host id or pairing
        // code fails too.
        Validate();
        var invitation = new DeviceInvitation(1, environment, hostId, Certificate, Secret, ExpiresAt, pairingCode);
        invitation.Validate();
        return invitation;
    }

    internal static bool Hex(string? value) => value is not null && Regex.IsMatch(value, @"\A[a-f0-9]{64}\z");
    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is dropped.
    /// </summary>
    internal static string Encode<T>(string kind, T value) => "pocket-vibe://" + kind + "?data=" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value, Activation.JsonOptions)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
