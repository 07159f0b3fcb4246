namespace Cymevo.Updater;

/// <summary>
/// A product release's own file naming: the install folder stores
/// the manifest and its signature file under <c>install.manifest.json</c> and
/// <c>install.manifest.sig.json</c>; the staging folder keeps them under
/// <c>manifest.json</c> and <c>manifest.sig.json</c>.
/// </summary>
public static class UpdaterFileNames
{
    /// <summary>The suffix of a staged new file before the swap.</summary>
    public const string NewSuffix = ".pcupd-new";

    /// <summary>The suffix of an original file's backup during the swap.</summary>
    public const string BackupSuffix = ".pcupd-bak";

    /// <summary>The journal file name in the staging folder.</summary>
    public const string Journal = "journal.log";

    /// <summary>The manifest's name in the staging folder.</summary>
    public const string StagedManifest = "manifest.json";

    /// <summary>The manifest signature's name in the staging folder.</summary>
    public const string StagedSignature = "manifest.sig.json";

    /// <summary>
    /// The manifest's name in the install folder.
    /// </summary>
    public const string InstalledManifest = "install.manifest.json";

    /// <summary>The manifest signature's name in the install folder.</summary>
    public const string InstalledSignature = "install.manifest.sig.json";
}
