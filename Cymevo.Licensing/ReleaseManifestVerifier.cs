using System.Collections.Generic;

namespace Cymevo.Licensing;

/// <summary>Why a detached release manifest was rejected (or Valid).</summary>
public enum ManifestVerifyStatus
{
    Valid = 0,

    /// <summary>Manifest byte blob exceeds 4 MiB.</summary>
    ManifestTooLarge,

    /// <summary>The signature file could not be parsed as an envelope.</summary>
    SignatureFileMalformed,

    /// <summary>The envelope declared an algorithm outside {RS256}.</summary>
    AlgorithmNotAllowed,

    /// <summary>The envelope's <c>key_id</c> is not a trusted release key.</summary>
    UnknownKeyId,

    /// <summary>The signature is not 256 bytes.</summary>
    SignatureLengthInvalid,

    /// <summary>RSA PKCS#1 v1.5 SHA-256 verification failed against the declared key.</summary>
    SignatureInvalid,

    /// <summary>The signed bytes are not parseable as a <see cref="ReleaseManifest"/>.</summary>
    ManifestMalformed,

    /// <summary>The signed manifest parsed but fails one or more release rules.</summary>
    RulesViolated
}

/// <summary>
/// The release-publish / promote / install verification chain:
///   1. manifest size limit and envelope-shape parse,
///   2. <c>alg</c> in {RS256}, <c>key_id</c> present in the trusted release key set,
///   3. signature length = 256 bytes,
///   4. RS256 verify of the exact manifest bytes,
///   5. parse the (now-known-authentic) bytes as a <see cref="ReleaseManifest"/>,
///   6. evaluate the <see cref="ReleaseManifestValidator"/> rules.
///
/// Test keys are accepted only when the caller passes <c>allowTestKeys: true</c>.
/// </summary>
public static class ReleaseManifestVerifier
{
    public const string Algorithm = "RS256";

    public static ManifestVerifyResult Verify(
        byte[] manifestBytes,
        byte[] signatureFileBytes,
        TrustedKeySet trustedReleaseKeys,
        bool allowTestKeys)
    {
        System.ArgumentNullException.ThrowIfNull(manifestBytes);
        System.ArgumentNullException.ThrowIfNull(signatureFileBytes);
        System.ArgumentNullException.ThrowIfNull(trustedReleaseKeys);

        // The limit is 4,194,304 bytes. A manifest of exactly that size passes, and the check runs
        // before any parsing.
        if (manifestBytes.Length > 4 * 1024 * 1024)
        {
            return Fail(ManifestVerifyStatus.ManifestTooLarge, keyId: null, "manifest over 4 MiB");
        }

        if (!ManifestSignatureEnvelope.TryParse(signatureFileBytes, out ManifestSignatureEnvelope envelope, out string? parseError))
        {
            return Fail(ManifestVerifyStatus.SignatureFileMalformed, keyId: null, parseError!);
        }

        // The comparison is ordinal, so "rs256" or any other spelling is rejected.
        if (!string.Equals(envelope.Algorithm, Algorithm, System.StringComparison.Ordinal))
        {
            return Fail(ManifestVerifyStatus.AlgorithmNotAllowed, keyId: null, "alg is not RS256");
        }

        TrustedKey? key = trustedReleaseKeys.Find(envelope.KeyId, allowTestKeys);
        if (key is null)
        {
            return Fail(ManifestVerifyStatus.UnknownKeyId, keyId: null, "key_id is not a trusted release key");
        }

        // An RS256 signature is as long as the RSA modulus, so only 2048-bit keys can pass this
        // check.
        if (envelope.Signature.Length != TrustedKey.ModulusLength)
        {
            return Fail(ManifestVerifyStatus.SignatureLengthInvalid, keyId: null, "signature is not 256 bytes");
        }

        // Verification runs on the exact received bytes before any parsing, so the manifest parser
        // only ever sees bytes the trusted key signed.
        if (!Rs256.Verify(key, manifestBytes, envelope.Signature))
        {
            // The key id stays null in every failure up to here, so a result carries it only once
            // the signature has verified.
            return Fail(ManifestVerifyStatus.SignatureInvalid, keyId: null, "signature does not verify");
        }

        if (!ReleaseManifestParser.TryParse(manifestBytes, out ReleaseManifest? parsed, out string? parseFailure))
        {
            return Fail(ManifestVerifyStatus.ManifestMalformed, keyId: key.KeyId, parseFailure!);
        }

        IReadOnlyList<string> violations = ReleaseManifestValidator.Validate(parsed);
        if (violations.Count > 0)
        {
            // Unlike Fail, a rules failure still returns the parsed manifest and key id, with
            // every violation listed.
            return new ManifestVerifyResult(ManifestVerifyStatus.RulesViolated, parsed, key.KeyId, violations);
        }

        return new ManifestVerifyResult(ManifestVerifyStatus.Valid, parsed, key.KeyId, System.Array.Empty<string>());
    }

    /// <summary>
    /// Every early failure carries exactly one error message and no manifest.
    /// </summary>
    private static ManifestVerifyResult Fail(ManifestVerifyStatus status, string? keyId, string error) =>
        new(status, manifest: null, keyId, [error]);
}
