using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BetterAutoBackup.Services;

/// <summary>
/// ECDSA P-256 verification for update manifests.
///
/// The signed payload has the canonical form:
///   betterautobackup-update-v1\nversion=<v>\nurl=<url>\nsha256=<uppercase-hex>
///
/// Signatures are IEEE P1363 (r||s, fixed 64 bytes for a 256-bit curve). Public keys
/// are uncompressed NIST P-256 points (0x04 || X || Y, 65 bytes base64).
///
/// When no trusted key is configured, IsConfigured is false and every
/// verification fails.
/// </summary>
public static class ManifestSignature
{
    /// <summary>
    /// Trusted update-signing public keys (base64 of the 65-byte uncompressed point).
    /// At least one key is needed; more than one lets you rotate keys without
    /// stranding installed copies.
    /// </summary>
    public static readonly string[] TrustedPublicKeys = [
        "BH2Hi8RL1FUyXKOi2uMfGYfpPA6bw057dzIETHLVVI1zVDzPNaW/uac22UM6QM3BtBrkLu2L8rPNHBp5vGGoMJE="
    ];

    /// <summary>
    /// Blank entries do not count, so an array of only empty strings still reports unconfigured.
    /// </summary>
    public static bool IsConfigured => TrustedPublicKeys.Any(k => !string.IsNullOrWhiteSpace(k));

    /// <summary>
    /// Canonical payload — must stay in lockstep with the signing side, or
    /// verification will fail on every update.
    /// </summary>
    public static byte[] PayloadFor(string version, string url, string sha256)
    {
        var payload =
            "betterautobackup-update-v1\n" +
            "version=" + (version ?? "").Trim() + "\n" +
            "url=" + (url ?? "").Trim() + "\n" +
            "sha256=" + (sha256 ?? "").Trim().Replace(" ", "").ToUpperInvariant();
        return Encoding.UTF8.GetBytes(payload);
    }

    /// <summary>
    /// Returns true when the platform's signature matches the payload under any
    /// trusted public key. Refuses (returns false) when nothing is configured
    /// or any parameter is missing — there is no path that auto-approves an
    /// unsigned manifest.
    /// </summary>
    public static bool Verify(string version, Models.UpdatePlatform platform)
    {
        // Uses the built-in key list; tests or callers with other keys use the overload below.
        return Verify(version, platform.Url, platform.Sha256, platform.Signature, TrustedPublicKeys);
    }

    /// <summary>
    /// Verify with an explicit set of trusted keys.
    /// </summary>
    public static bool Verify(string version, string url, string sha256, string signature, IEnumerable<string> trustedPublicKeys)
    {
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(sha256) || string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        byte[] sigBytes;
        // Malformed base64 is a failed verification, not an exception.
        try { sigBytes = Convert.FromBase64String(signature.Trim()); }
        catch { return false; }

        byte[] payload = PayloadFor(version, url, sha256);

        // Any single key verifying is enough, which is what allows rotation by listing old and new
        // keys together.
        foreach (string key in trustedPublicKeys)
        {
            if (string.IsNullOrWhiteSpace(key)) continue;
            try
            {
                using var ecdsa = Import(key);
                if (ecdsa == null) continue;
                // VerifyData expects the fixed 64-byte r||s form; a DER-encoded signature will not
                // verify here.
                if (ecdsa.VerifyData(payload, sigBytes, HashAlgorithmName.SHA256))
                {
                    return true;
                }
            }
            catch
            {
                // Individual key failed; try the next one (if any).
            }
        }

        return false;
    }

    private static ECDsa Import(string base64Point)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(base64Point.Trim()); }
        catch { return null; }

        // 65 bytes = 0x04 prefix followed by the raw X || Y coordinates.
        if (raw.Length != 65 || raw[0] != 0x04)
        {
            return null;
        }

        var parameters = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = raw[1..33],
                Y = raw[33..]
            }
        };

        // ECDsa.Create validates the point and throws if it is not on the curve, which the
        // caller's catch absorbs.
        return ECDsa.Create(parameters);
    }
}
