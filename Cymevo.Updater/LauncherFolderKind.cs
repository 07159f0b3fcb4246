namespace Cymevo.Updater;

/// <summary>
/// What an install folder searched for the launcher means, after its own manifest check.
/// </summary>
public enum LauncherFolderKind
{
    /// <summary>The folder does not exist — a fresh installation.</summary>
    Absent,

    /// <summary>No launcher installation whose manifest verifies — only a setup may use it.</summary>
    Free,

    /// <summary>A launcher installation whose own manifest verifies.</summary>
    Installed,

    /// <summary>Content of another origin — only a setup replaces it.</summary>
    Foreign,

    /// <summary>The folder itself is not suitable.</summary>
    Refused,
}
