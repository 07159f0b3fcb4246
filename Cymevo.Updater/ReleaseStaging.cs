namespace Cymevo.Updater;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using Cymevo.Licensing;

// Staging folder of one release: the manifest and its signature file are copied durably into it, read
// back and verified from those copies.
[SupportedOSPlatform("windows")]
internal sealed class ReleaseStaging
{
    private readonly UpdaterOptions options;
    private readonly Action<UpdateStep> hook;

    public ReleaseStaging(UpdaterOptions options, Action<UpdateStep> hook)
    {
        this.options = options;
        this.hook = hook;
    }

    // Writes manifest.json and manifest.sig.json into the staging folder, reads them back and verifies
    // the copies against the request; the staging folder must be on the volume of the install directory.
    internal VerifiedRelease StageAndVerify(byte[] manifestBytes, byte[] signatureFileBytes, ReleaseRequest request, string staging)
    {
        // Checked before any byte is copied.
        if (manifestBytes.Length > 4194304 || signatureFileBytes.Length > 16384)
        {
            // The limits are 4 MiB (4194304 bytes) for the manifest and 16 KiB (16384 bytes) for
            // the signature file, and a file of exactly that size passes. Oversize input is
            // reported as BadSignature, not IoError.
            throw new UpdateAbortException(HelperOutcome.BadSignature, "the manifest or its signature file is over the size limit");
        }
        byte[] manifestCopy;
        byte[] signatureCopy;
        try
        {
            Directory.CreateDirectory(staging);
            // This runs after CreateDirectory because CreateDirectory also succeeds on an existing
            // link. Writing through a link would put the copies outside the staging path.
            if ((File.GetAttributes(staging) & FileAttributes.ReparsePoint) != 0)
            {
                throw new UpdateAbortException(HelperOutcome.IoError, "the staging folder is a junction, symbolic link or other reparse point");
            }
            Hook(UpdateStep.StagingFolderCreated);
            NativeFile.WriteDurable(Path.Combine(staging, "manifest.json"), manifestBytes);
            NativeFile.WriteDurable(Path.Combine(staging, "manifest.sig.json"), signatureFileBytes);
            Hook(UpdateStep.ManifestCopied);
            // Verification runs on the bytes read back from disk, so what is verified is what the
            // staging folder holds, not the caller's arrays.
            manifestCopy = File.ReadAllBytes(Path.Combine(staging, "manifest.json"));
            signatureCopy = File.ReadAllBytes(Path.Combine(staging, "manifest.sig.json"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UpdateAbortException(HelperOutcome.IoError, "the staging folder cannot be written: " + exception.Message);
        }
        ReleaseCheckResult check = ReleaseVerification.Verify(
            manifestCopy, signatureCopy,
            options.ReleaseKeys, options.AllowTestKeys, request, options.InstallLocations);
        if (!check.IsValid)
        {
            throw new UpdateAbortException(check.Outcome, check.Message);
        }
        // This point is reached only for a valid check, and Check builds a valid result only
        // together with a release.
        VerifiedRelease release = check.Release!;
        // The staging folder must live on the same volume as the install directory of the release.
        try
        {
            // Volume names are compared case-insensitively. A failure to resolve either volume
            // ends up in the catch below as IoError.
            if (!string.Equals(
                    NativeFile.VolumeOf(staging), NativeFile.VolumeOf(release.InstallDirectory),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateAbortException(HelperOutcome.IoError,
                    "the staging folder and the install directory are on different volumes");
            }
        }
        catch (NativeFileException exception)
        {
            throw new UpdateAbortException(HelperOutcome.IoError,
                "the volume of the install directory cannot be determined: " + exception.Message);
        }
        // This step is reported only after the volume rule holds, not straight after the signature
        // check.
        Hook(UpdateStep.ReleaseVerified);
        return release;
    }

    // Refuses while a program runs from the install directory, naming up to three of them.
    internal static void RefuseRunningInstallation(IRunningInstallationCheck runningCheck, string directory)
    {
        // Uninstallers count here as well, unlike in the launcher rule. Any one of them changes
        // the message.
        IReadOnlyList<RunningProcess> running = runningCheck.FindProcessesUnder(directory);
        if (running.Count == 0)
        {
            return;
        }
        // Only the first three processes are named, but every process found refuses the run.
        string who = string.Join(", ", running.Take(3).Select(static p => $"{Path.GetFileName(p.ImagePath)} ({p.ProcessId})"));
        throw new UpdateAbortException(HelperOutcome.CymevoRunning,
            running.Any(static p => p.IsUninstaller)
                ? "a classic uninstaller of the install directory is running: " + who
                : "CymeVo is running from the install directory: " + who);
    }

    // The processes running from the launcher folder, uninstallers excluded.
    internal static IReadOnlyList<RunningProcess> RunningFromLauncherFolder(IRunningInstallationCheck runningCheck, string launcherDirectory)
    {
        return LauncherFolderRule.RunningFrom(runningCheck, launcherDirectory);
    }

    /// <summary>
    /// Uninstallers running from the launcher folder do not refuse here.
    /// </summary>
    internal static void RefuseRunningLauncher(IRunningInstallationCheck runningCheck, string launcherDirectory)
    {
        IReadOnlyList<RunningProcess> running = RunningFromLauncherFolder(runningCheck, launcherDirectory);
        if (running.Count == 0)
        {
            return;
        }
        throw new UpdateAbortException(HelperOutcome.CymevoRunning, "a process runs from the launcher folder: " + Who(running));
    }

    /// <summary>
    /// Names at most three processes, for example "a.exe (4120), b.exe (88)". An empty list gives
    /// an empty string.
    /// </summary>
    internal static string Who(IReadOnlyList<RunningProcess> running)
    {
        return string.Join(", ", running.Take(3).Select(static p => $"{Path.GetFileName(p.ImagePath)} ({p.ProcessId})"));
    }

    private void Hook(UpdateStep step)
    {
        // The hook may be null; the steps are then not reported.
        hook?.Invoke(step);
    }
}
