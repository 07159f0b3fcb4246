using Cymevo.Launcher.Releases;
using Cymevo.Updater;

namespace Cymevo.Launcher.Installs;

/// <summary>
/// The size pass over one installation's manifest: nothing the user has
/// produced, an error naming counts. No hashing; byte-level hashing is the
/// repairing updater's.
/// </summary>
public sealed record QuickCheckResult(int Missing, int WrongSize)
{
    public bool Passed => Missing == 0 && WrongSize == 0;
    public int Damaged => Missing + WrongSize;
}

public static class QuickCheck
{
    public static QuickCheckResult Run(InstalledCymeVo install)
    {
        int missing = 0, wrongSize = 0;
        // An installation whose manifest lists no files passes.
        foreach (var file in install.Files)
        {
            try
            {
                // Only existence and length are compared. A same-size edit passes.
                var info = new FileInfo(ManifestFiles.FullPath(install.Directory, file.Path));
                if (!info.Exists)
                    missing++;
                else if (info.Length != file.Size)
                    wrongSize++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // An unreadable file or a bad path counts as missing, so it still shows up in
                // Damaged.
                missing++; // cannot look at it
            }
        }
        return new QuickCheckResult(missing, wrongSize);
    }
}
