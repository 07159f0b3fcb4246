using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Platform;
using Cymevo.Licensing;
using Cymevo.Licensing.Windows;

namespace Cymevo.Launcher.Licenses;

/// <summary>
/// The copy of a license the launcher keeps: the container DPAPI-protected by the launcher's own
/// account, in the license folder.
/// </summary>
public sealed class LicenseFileStore
{
    private readonly KeyTrust _trust;
    private readonly IFingerprintSource _fingerprints;
    private readonly ILauncherLog _log;

    public LicenseFileStore(string folder, KeyTrust trust, IFingerprintSource fingerprints, ILauncherLog log)
    {
        _trust = trust;
        _fingerprints = fingerprints;
        _log = log;
        Folder = folder;
    }

    public string Folder { get; }

    /// <summary>
    /// Stores the license exactly as decoded: verify, write it to a temporary file and move that
    /// over the file named for the license. The container's own bytes go down, protected.
    /// </summary>
    public StoreResult Store(byte[] container, string expectedLicenseId, string expectedActivationId)
    {
        try
        {
            // Verification against the trusted keys and this PC's fingerprint comes before any
            // disk access, so a refused container never reaches the folder.
            var verdict = LicenseVerifier.VerifyForStorage(container, _trust.Keys, _trust.AllowTestKeys,
                _fingerprints.Read());
            if (!verdict.Passed)
            {
                _log.Write(LauncherLogLevel.Error, "license file refused before storing: "
                    + LicenseCheckCodes.ToCode(verdict.FailureCode!.Value) + " step " + verdict.Step);
                return new StoreResult(StoreFailure.Refused, null, verdict.FailureCode);
            }

            var payload = verdict.Payload!;
            // A container can pass verification and still belong to another license or activation
            // than the one requested; both ids must match exactly, including case.
            if (payload.LicenseId != expectedLicenseId || payload.ActivationId != expectedActivationId)
            {
                _log.Write(LauncherLogLevel.Error,
                    "license file refused before storing: it names another license or PC than the request");
                return new StoreResult(StoreFailure.Refused, null, null);
            }
            if (!Directory.Exists(Folder))
            {
                _log.Write(LauncherLogLevel.Error, "license folder missing; the launcher's installer creates it");
                return new StoreResult(StoreFailure.FolderMissing, null, null);
            }

            // ReadValidForThisPc counts a file only when its name is the license id plus ".pclic",
            // so this naming must stay in step with that check.
            var name = payload.LicenseId + ".pclic";
            var final = Path.Combine(Folder, name);
            // Writing to a separate file and then replacing means a failed write leaves any
            // earlier copy of the license in place.
            var partial = final + ".tmp";

            // Store only the protected form.
            if (!Dpapi.TryProtectLicense(container, out var protectedBytes))
            {
                _log.Write(LauncherLogLevel.Error, "license file: DPAPI refused to protect it");
                return new StoreResult(StoreFailure.WriteFailed, null, null);
            }
            try
            {
                using var stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                stream.Write(protectedBytes);
                // The bytes are flushed to disk before the replace, so the file under the final
                // name never points at unwritten data.
                stream.Flush(flushToDisk: true);
            }
            finally
            {
                // The protected copy is cleared even when the write throws.
                SecureBuffer.Clear(protectedBytes);
            }
            if (!NativeFiles.Replace(partial, final))
            {
                _log.Write(LauncherLogLevel.Error, "license file: the move over the old file failed");
                return new StoreResult(StoreFailure.WriteFailed, null, null);
            }

            var stored = StoredLicense.From(name, payload);
            _log.Write(LauncherLogLevel.Information, "license file stored, check-in by "
                + stored.CheckInBy.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            return new StoreResult(StoreFailure.None, stored, null);
        }
        catch (Exception ex) when (ex is IOException
                                   || ex is UnauthorizedAccessException)
        {
            // Only IO and access errors become WriteFailed here; any other exception propagates
            // after the container is cleared.
            _log.Write(LauncherLogLevel.Error, "license file could not be written (" + ex.GetType().Name + ")");
            return new StoreResult(StoreFailure.WriteFailed, null, null);
        }
        finally
        {
            // The caller's container array is cleared on every path, refusals included, so the
            // caller must not use it after Store returns.
            SecureBuffer.Clear(container);
        }
    }

    /// <summary>
    /// The stored licenses that pass the check on this PC and are stored under the name their
    /// license gives. Any other stored file is not in the list.
    /// </summary>
    public IReadOnlyList<StoredLicense> ReadValidForThisPc()
    {
        var scan = LicenseFolderReader.Read(Folder, null);
        var valid = new List<StoredLicense>();
        try
        {
            // The fingerprint is read once and used for every file in the scan.
            var fingerprint = _fingerprints.Read();
            foreach (var candidate in scan)
            {
                // Unrecognizable files and candidates without bytes are skipped without a log
                // entry.
                if (candidate.Kind != LicenseFileCandidateKind.Readable || candidate.ContainerBytes is null)
                    continue;
                var check = LicenseVerifier.VerifyForStorage(candidate.ContainerBytes, _trust.Keys,
                    _trust.AllowTestKeys, fingerprint);
                // A container stored under another name than its license id plus '.pclic' is not counted.
                var expectedName = check.Payload is null ? "" : check.Payload.LicenseId + ".pclic";
                if (check.Passed
                    && string.Equals(candidate.Name, expectedName, StringComparison.OrdinalIgnoreCase))
                    valid.Add(StoredLicense.From(candidate.Name, check.Payload!));
                else
                    _log.Write(LauncherLogLevel.Information,
                        "stored license file not usable on this PC: "
                        + (check.Passed ? "named for another license" : LicenseCheckCodes.ToCode(check.FailureCode!.Value)));
            }
        }
        finally
        {
            // Every candidate is cleared, skipped ones too, even when verification throws partway
            // through the scan.
            foreach (var candidate in scan)
                candidate.Clear();
        }
        return valid;
    }

    /// <summary>The stored copy of one license on this PC, or <see langword="null"/> when there is none.</summary>
    public StoredLicense? ReadFor(string licenseId)
        => ReadValidForThisPc().FirstOrDefault(s => string.Equals(s.LicenseId, licenseId, StringComparison.Ordinal));

    public static string DefaultFolder() => LicenseFolderReader.DefaultFolder();
}

/// <summary>What Store did, in the product's words about licenses.</summary>
public sealed record StoreResult(StoreFailure Failure, StoredLicense? Stored = null, LicenseCheckCode? Check = null)
{
    public bool IsStored => Failure == StoreFailure.None;
}
