/*
 * Result codes whose explicit values fall in bands of ten, so reordering members leaves every
 * number unchanged.
 */
namespace Cymevo.Launcher.SelfUpdate;

public enum SelfUpdateOutcome
{
    Ok = 0,
    CleanupPending = 1,
    RemovalPending = 2,
    Busy = 10,
    BadJob = 20,
    BadSignature = 21,
    BadManifest = 22,
    FolderRefused = 23,
    VersionRefused = 24,
    FileMissing = 30,
    CymevoRunning = 31,
    VerifyFailed = 40,
    ProbeFailed = 41,
    IoError = 50,
}
