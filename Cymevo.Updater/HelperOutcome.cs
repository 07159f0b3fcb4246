namespace Cymevo.Updater;

/// <summary>
/// How CymeVoUpdateHelper.exe ends; the numbers are its exit codes.
/// </summary>
public enum HelperOutcome
{
    /// <summary>
    /// Everything was applied.
    /// </summary>
    Ok = 0,

    /// <summary>
    /// The release is in place, but an old file or a temporary file is still in use —
    /// removed by the next run. Counts as success.
    /// </summary>
    CleanupPending = 1,

    /// <summary>
    /// A classic installation's leftovers are still in use; its removal finishes on the
    /// next run. Counts as success.
    /// </summary>
    RemovalPending = 2,

    /// <summary>Another CymeVo process is running.</summary>
    Busy = 10,

    /// <summary>
    /// Input error: the job itself is invalid.
    /// </summary>
    BadJob = 20,

    /// <summary>The release manifest's signature does not verify.</summary>
    BadSignature = 21,

    /// <summary>The manifest was read, but its content does not fit the job.</summary>
    BadManifest = 22,

    /// <summary>The installation folder is not suitable for an update.</summary>
    FolderRefused = 23,

    /// <summary>The release's version is refused against the installed one.</summary>
    VersionRefused = 24,

    /// <summary>A release file is missing from or damaged in the download cache.</summary>
    FileMissing = 30,

    /// <summary>A file in the installation is in use and cannot be replaced.</summary>
    CymevoRunning = 31,

    /// <summary>After the replacement, a file on disk does not match the signed manifest.</summary>
    VerifyFailed = 40,

    /// <summary>
    /// After an update, the probe of the new release failed.
    /// </summary>
    ProbeFailed = 41,

    /// <summary>A file operation failed.</summary>
    IoError = 50,
}
