namespace Cymevo.Updater;

using System;
using System.IO;
using System.Linq;
using Cymevo.Licensing;

// Verification of a release manifest and its signature file against the trusted release keys, the
// requested product, release id and edition, and the install directory recomputed from the manifest.
public static class ReleaseVerification
{
    // The structured entry point: a request with a problem is refused as BadJob.
    public static ReleaseCheckResult Verify(
        byte[] manifestBytes,
        byte[] signatureFileBytes,
        TrustedKeySet releaseKeys,
        bool allowTestKeys,
        ReleaseRequest request,
        InstallLocations locations)
    {
        ArgumentNullException.ThrowIfNull(manifestBytes);
        ArgumentNullException.ThrowIfNull(signatureFileBytes);
        ArgumentNullException.ThrowIfNull(releaseKeys);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(locations);
        // A request with a problem is refused before any manifest byte is parsed.
        string? request_problem = request.Problem();
        if (request_problem != null)
        {
            return Refuse(HelperOutcome.BadJob, request_problem, ManifestVerifyStatus.Valid);
        }
        return Check(manifestBytes, signatureFileBytes, releaseKeys, allowTestKeys,
                     request.Product, request.ReleaseId, request.Edition, locations);
    }

    // Product-only: neither release id nor edition is demanded.
    internal static ReleaseCheckResult VerifyAnyRelease(
        byte[] manifestBytes,
        byte[] signatureFileBytes,
        TrustedKeySet releaseKeys,
        bool allowTestKeys,
        string product,
        InstallLocations locations)
    {
        // The product, the directory rule and the signature are still checked; only release id and
        // edition are not compared.
        return Check(manifestBytes, signatureFileBytes, releaseKeys, allowTestKeys,
                     product, expectedReleaseId: null, expectedEdition: null, locations);
    }

    private static ReleaseCheckResult Check(
        byte[] manifestBytes,
        byte[] signatureFileBytes,
        TrustedKeySet releaseKeys,
        bool allowTestKeys,
        string product,
        string? expectedReleaseId,
        string? expectedEdition,
        InstallLocations locations)
    {
        // The verified release keeps its own copies of the input bytes.
        byte[] manifestCopy = (byte[])manifestBytes.Clone();
        byte[] signatureCopy = (byte[])signatureFileBytes.Clone();
        // Verification runs on the clones, so the bytes verified are exactly the bytes kept in the
        // release.
        ManifestVerifyResult verification = ReleaseManifestVerifier.Verify(manifestCopy, signatureCopy, releaseKeys, allowTestKeys);
        switch (verification.Status)
        {
            case ManifestVerifyStatus.Valid:
                break;
            // A manifest that breaks the release rules or is malformed is a manifest refusal and lists at most
            // three errors. Every other non-Valid status is a signature refusal and lists all of
            // its errors.
            case ManifestVerifyStatus.RulesViolated:
            case ManifestVerifyStatus.ManifestMalformed:
                return Refuse(HelperOutcome.BadManifest,
                    "manifest refused: " + string.Join("; ", verification.Errors.Take(3)),
                    verification.Status);
            default:
                return Refuse(HelperOutcome.BadSignature,
                    "signature refused (" + verification.Status + "): " + string.Join("; ", verification.Errors),
                    verification.Status);
        }

        ReleaseManifest manifest = verification.Manifest!;
        // Product, release id and edition compare ordinally, so a difference in case alone
        // refuses.
        if (!string.Equals(manifest.Product, product, StringComparison.Ordinal))
        {
            return Refuse(HelperOutcome.BadManifest,
                $"the manifest is for product '{manifest.Product}', '{product}' was requested",
                verification.Status);
        }
        if (expectedReleaseId is not null && !string.Equals(manifest.ReleaseId, expectedReleaseId, StringComparison.Ordinal))
        {
            return Refuse(HelperOutcome.BadManifest,
                $"the manifest is release {manifest.ReleaseId}, {expectedReleaseId} was requested",
                verification.Status);
        }
        if (expectedEdition is not null && !string.Equals(manifest.Edition, expectedEdition, StringComparison.Ordinal))
        {
            // Only a caller demanding one edition.
            return Refuse(HelperOutcome.BadManifest,
                $"the manifest is edition '{manifest.Edition}', '{expectedEdition}' was requested",
                verification.Status);
        }

        // The directory is built two ways and both must agree. Path.GetFullPath resolves segments
        // such as "..", so an install_subdir that climbs out of the root gives a different path
        // and is refused. For example, the root "C:\J" with the subdir "2024" gives "C:\J\2024".
        string expectedDirectory = locations.InstallDirectoryFor(manifest);
        // The product gets its folder <root>\<subdir>; anything else is the launcher folder.
        string fixedDirectory = manifest.Product == "cymevo"
            ? Path.GetFullPath(Path.Combine(locations.CymeVoRoot, manifest.InstallSubdir))
            : locations.LauncherDirectory;
        // Paths compare case-insensitively, so "C:\J\2024" and "c:\j\2024" match.
        if (!string.Equals(fixedDirectory, expectedDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return Refuse(HelperOutcome.BadManifest, "install_subdir does not match the directory recomputed from year and edition",
                          verification.Status);
        }

        // The release records the directory from InstallDirectoryFor, which at this point equals
        // the fixed directory.
        VerifiedRelease release = new(manifest, manifestCopy, signatureCopy, verification.KeyId!, expectedDirectory);
        return new ReleaseCheckResult(HelperOutcome.Ok,
            $"release {manifest.ReleaseId} ({manifest.Version}) verified with {verification.KeyId}", verification.Status, release);
    }

    // Reads the manifest and its signature file with a size cap each and verifies them. No exception
    // escapes; any refusal is reported through problem.
    internal static VerifiedRelease? TryLoadFiles(string manifestPath, string signaturePath, TrustedKeySet releaseKeys, bool allowTestKeys, InstallLocations locations, out string problem)
    {
        // Unlike Check, no product, release id, edition or directory match is demanded here. The
        // install directory comes from InstallDirectoryFor alone.
        byte[]? manifestCopy = ReadCapped(manifestPath, 4194304);
        byte[]? signatureCopy = ReadCapped(signaturePath, 16384);
        if (manifestCopy == null || signatureCopy == null)
        {
            problem = "the manifest or its signature file is missing, too large or unreadable";
            return null;
        }
        ManifestVerifyResult manifest_verify = ReleaseManifestVerifier.Verify(manifestCopy, signatureCopy, releaseKeys, allowTestKeys);
        if (!manifest_verify.IsValid)
        {
            problem = $"the manifest does not verify ({manifest_verify.Status})";
            return null;
        }
        // On success the problem is empty, never null.
        problem = string.Empty;
        return new VerifiedRelease(manifest_verify.Manifest!, manifestCopy, signatureCopy, manifest_verify.KeyId!,
                                   locations.InstallDirectoryFor(manifest_verify.Manifest!));
    }

    private static byte[]? ReadCapped(string path, int maxBytes)
    {
        try
        {
            FileInfo info = new(path);
            // A missing file and an oversize file both give null, so the caller cannot tell them
            // apart. The size is read before the whole file is read.
            return info.Exists && info.Length <= maxBytes ? File.ReadAllBytes(path) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static ReleaseCheckResult Refuse(HelperOutcome outcome, string message, ManifestVerifyStatus status) =>
        new(outcome, message, status, null);
}
