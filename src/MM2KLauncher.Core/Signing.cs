using System.Security.Cryptography;

namespace MM2KLauncher.Core;

/// <summary>Validates a downloaded manifest. The public key is compiled into the launcher, not downloaded with
/// anything.</summary>
public static class Signing
{
    /// <summary>
    /// The key loads on first use, not at startup. Lazy's default mode caches a thrown exception,
    /// so a missing resource fails every later check the same way.
    /// </summary>
    static readonly Lazy<ECDsa> Key = new(() =>
    {
        using var stream = typeof(Signing).Assembly.GetManifestResourceStream("MM2KLauncher.release_public_key.pem")
            ?? throw new LauncherException("The launcher was built without its release key.");
        using var reader = new StreamReader(stream);
        var key = ECDsa.Create();
        key.ImportFromPem(reader.ReadToEnd());
        return key;
    });

    /// <summary>Verifies <paramref name="manifest"/> against the quoted <paramref name="expectedSha256"/>
    /// and the detached P-256 ECDSA signature the channel was published with.</summary>
    /// <remarks>Both checks are required. The hash alone proves only consistency with a value that may
    /// have been edited in the same place as the manifest; the signature alone does not prove that this
    /// particular manifest is the one the channel currently offers.</remarks>
    public static void Verify(byte[] manifest, string expectedSha256, string signatureBase64)
    {
        // The hash is checked before the signature, so bytes that differ from the pinned value
        // never reach the ECDSA check.
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(manifest)), expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new LauncherException("The downloaded release doesn't match its channel (hash differs). Nothing was installed.");
        if (!IsSigned(manifest, signatureBase64))
            throw new LauncherException("The release isn't signed by the MM2K release key. Nothing was installed.");
    }

    /// <summary>The bare signature check, for data that is not hash-pinned.</summary>
    public static bool IsSigned(byte[] data, string signatureBase64)
    {
        byte[] signature;
        // Malformed base64 counts as unsigned instead of throwing. Trim lets a trailing newline,
        // as in a .sig file, pass.
        try { signature = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }
        // P1363 means a fixed-size r||s signature, 64 bytes for P-256. A DER-encoded signature
        // fails here.
        return Key.Value.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
