using System;
using Cymevo.Launcher.Licenses;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.Launcher.SelfUpdate;

/// <summary>
/// What has to be true, beyond the server's word, before a newest launcher
/// release costs the user anything. Each check is a plain function of the
/// values it is given.
/// </summary>
internal static class LauncherReleaseCheck
{
    /// <summary>
    /// Judges a newest launcher release against this launcher.
    /// </summary>
    /// <remarks>
    /// The signature is judged first: a release nothing vouches for costs no
    /// version comparison. The manifest's own product, release_id and version
    /// are then checked against the answer's, and every disagreement refuses.
    /// An equal or older release is NotNewer. It is judged before the
    /// minimum-launcher floor, so a launcher on its very latest release is told
    /// that and not pointed at a release it already has. A release whose minimum
    /// is above this launcher is NeedsNewerLauncher. One whose files do not
    /// verify is Refused with the helper's own word.
    /// </remarks>
    public static LauncherCheck Verify(
        LatestLauncher answer, string ownVersion, KeyTrust releaseTrust, InstallLocations launcherLocations)
    {
        // A signature file that cannot be formed refuses at once, with BadSignature as the status,
        // before any manifest byte is read.
        var signatureFile = answer.Signed.SignatureFile();
        if (signatureFile is null)
            return Refused(
                "bad_signature: the signature values cannot form a signature file",
                ManifestVerifyStatus.SignatureInvalid);

        var manifest = ReleaseManifestVerifier.Verify(
            answer.Signed.ManifestBytes, signatureFile, releaseTrust.Keys, releaseTrust.AllowTestKeys);
        // MalformedManifest and UnreadableClaim are reported as bad_manifest, and every other
        // failing status as bad_signature. The status itself follows in parentheses.
        if (!manifest.IsValid)
            return Refused(
                $"{(manifest.Status is ManifestVerifyStatus.ManifestMalformed or ManifestVerifyStatus.RulesViolated ? "bad_manifest" : "bad_signature")} ({manifest.Status})",
                manifest.Status);

        var parsed = manifest.Manifest;
        // The comparison is ordinal, so a difference in case alone, such as "Launcher", refuses.
        if (!string.Equals(parsed.Product, "launcher", StringComparison.Ordinal))
            return Refused("bad_manifest: the manifest is not a launcher release");
        // The answer's fields are held to the signed manifest, so the answer cannot name a release
        // the signature does not cover.
        if (!string.Equals(parsed.ReleaseId, answer.ReleaseId, StringComparison.Ordinal))
            return Refused("bad_manifest: the answer's release_id is not the manifest's");
        // These are compared as text, not as versions, so "1.2" against "1.2.0" refuses.
        if (!string.Equals(parsed.Version, answer.Version, StringComparison.Ordinal))
            return Refused("bad_manifest: the answer's version is not the manifest's");

        // The answer's minimum is kept only when it reads as a launcher version, and is null
        // otherwise. It is only passed on: the floor below uses the manifest's own minimum.
        var minSupported = VersionText.IsLauncherVersion(answer.MinSupportedVersion)
            ? answer.MinSupportedVersion
            : null;

        if (VersionText.Compare(parsed.Version, ownVersion) <= 0)
            return new LauncherCheck(
                LauncherCheckKind.NotNewer,
                VersionText.Compare(parsed.Version, ownVersion) == 0
                    ? "the newest launcher release is this launcher's version"
                    : "the newest launcher release is older than this launcher",
                parsed.Version,
                minSupported,
                null,
                null);

        if (VersionText.Compare(parsed.MinLauncherVersion, ownVersion) > 0)
            return new LauncherCheck(
                LauncherCheckKind.NeedsNewerLauncher,
                $"the release needs launcher {parsed.MinLauncherVersion} to install it",
                parsed.Version,
                minSupported,
                null,
                null);

        // The full check reuses the same bytes and signature file, and pins the request to the
        // manifest's release_id.
        var result = ReleaseVerification.Verify(
            answer.Signed.ManifestBytes,
            signatureFile,
            releaseTrust.Keys,
            releaseTrust.AllowTestKeys,
            ReleaseRequest.ForLauncher(parsed.ReleaseId),
            launcherLocations);

        if (!result.IsValid)
            return Refused(
                $"{HelperOutcomeNames.ContractName(result.Outcome)} ({result.ManifestStatus})",
                result.ManifestStatus);

        return new LauncherCheck(
            LauncherCheckKind.Offered, $"verified with {result.Release.KeyId}", parsed.Version, minSupported, null, result.Release);
    }

    /// <summary>
    /// A refusal carries no version and no release. The status is null for the product and identity
    /// refusals.
    /// </summary>
    private static LauncherCheck Refused(string reason, ManifestVerifyStatus? status = null) =>
        new(LauncherCheckKind.Refused, reason, null, null, status, null);
}
