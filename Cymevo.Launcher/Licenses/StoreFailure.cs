namespace Cymevo.Launcher.Licenses;

/// <summary>Why a check-in, an activation answer, or a refresh could not be written to disk.</summary>
public enum StoreFailure
{
    /// <summary>
    /// None is zero, so a default StoreFailure means the write succeeded.
    /// </summary>
    None,
    Refused,
    Mismatch,
    FolderMissing,
    WriteFailed,
}
