namespace Cymevo.Updater;

/// <summary>
/// What an install folder holds for a product job.
/// </summary>
public enum InstallFolderKind
{
    /// <summary>The folder does not exist or holds nothing of interest.</summary>
    Absent,

    /// <summary>An installation the updater manages itself.</summary>
    Online,

    /// <summary>A folder the updater may use freely.</summary>
    Free,

    /// <summary>A classic installation.</summary>
    Classic,

    /// <summary>Files of unknown or mixed origin — nothing inside is touched.</summary>
    Unknown,
}
