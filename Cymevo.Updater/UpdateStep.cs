namespace Cymevo.Updater;

/// <summary>
/// The updater's own fault-injection points, named after phases.
/// </summary>
public enum UpdateStep
{
    /// <summary>The helper has been started; nothing else has happened.</summary>
    ApplyStarted,

    /// <summary>Recovery starts.</summary>
    RecoveryStarted,

    /// <summary>A journal has been read.</summary>
    JournalRead,

    /// <summary>The staging folder has been created.</summary>
    StagingFolderCreated,

    /// <summary>The manifest has been copied into the staging folder.</summary>
    ManifestCopied,

    /// <summary>The release has been verified.</summary>
    ReleaseVerified,

    /// <summary>The update has been planned completely.</summary>
    PlanCreated,

    /// <summary>The plan is in the journal.</summary>
    PlanJournaled,

    /// <summary>A directory has been created.</summary>
    DirectoryCreated,

    /// <summary>A chunk of a staged file has been written.</summary>
    StageChunkWritten,

    /// <summary>A staged file has been flushed.</summary>
    StageFileFlushed,

    /// <summary>A staged file has been verified.</summary>
    StageFileVerified,

    /// <summary>An original file has been renamed to its backup.</summary>
    BackupRenamed,

    /// <summary>A new file has been renamed into place.</summary>
    NewFileRenamed,

    /// <summary>The finished tree matches the manifest.</summary>
    TreeVerified,

    /// <summary>The new release's probe has passed.</summary>
    LauncherProbed,

    /// <summary>The commit record is in the journal.</summary>
    CommitJournaled,

    /// <summary>A backup file has been deleted.</summary>
    BackupDeleted,

    /// <summary>A sidecar file has been deleted.</summary>
    SidecarDeleted,

    /// <summary>A file has been deleted during a rollback.</summary>
    RollbackFileDeleted,

    /// <summary>A backup has been restored.</summary>
    BackupRestored,

    /// <summary>A directory has been removed.</summary>
    DirectoryRemoved,

    /// <summary>A classic installation's registration has been removed.</summary>
    ClassicRegistrationRemoved,

    /// <summary>The launcher's registration has been written.</summary>
    LauncherRegistered,

    /// <summary>The journal has been deleted.</summary>
    JournalDeleted,

    /// <summary>A staging file has been deleted.</summary>
    StagingFileDeleted,

    /// <summary>The staging folder has been deleted.</summary>
    StagingFolderDeleted,

    /// <summary>A removal has started.</summary>
    RemovalStarted,

    /// <summary>A removal has been verified.</summary>
    RemovalVerified,
}
