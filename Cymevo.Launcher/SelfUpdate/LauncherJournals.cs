/*
 * Scans the staging root's subfolders and returns true at the first one whose name passes
 * PayloadGrammar.IsUuid, is not a reparse point, holds a journal, and holds a staged manifest and
 * signature that verify under the release trust as a "launcher" product. Folders that fail any
 * step are skipped. An I/O or access error during the scan gives false.
 */
using Cymevo.Launcher.Licenses;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.Launcher.SelfUpdate;

/// <summary>
/// Looks in the staging folder for the journal of an interrupted self-update. It counts only when a
/// verified launcher manifest lies beside it.
/// </summary>
internal static class LauncherJournals
{
    public static bool Exists(string stagingRoot, KeyTrust releaseTrust)
    {
        try
        {
            if (!Directory.Exists(stagingRoot))
            {
                return false;
            }

            foreach (var directory in new DirectoryInfo(stagingRoot).EnumerateDirectories())
            {
                // Only real staging folders, no redirections.
                if (!PayloadGrammar.IsUuid(directory.Name)
                    || (directory.Attributes & FileAttributes.ReparsePoint) != 0
                    || !File.Exists(Path.Combine(directory.FullName, UpdaterFileNames.Journal)))
                {
                    continue;
                }

                // Caps of 4,194,304 bytes for the manifest and 16,384 bytes for the signature.
                var manifest = ReadCapped(Path.Combine(directory.FullName, UpdaterFileNames.StagedManifest), 4 * 1024 * 1024);
                var signature = ReadCapped(Path.Combine(directory.FullName, UpdaterFileNames.StagedSignature), 16 * 1024);
                // A missing or oversized file only skips this folder; the scan goes on.
                if (manifest is null || signature is null)
                {
                    continue;
                }

                var result = ReleaseManifestVerifier.Verify(
                    manifest, signature, releaseTrust.Keys, releaseTrust.AllowTestKeys);
                if (result.IsValid && string.Equals(result.Manifest.Product, "launcher", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An error here ends the whole scan with false, even if a later folder would have
            // qualified.
            return false;
        }
    }

    private static byte[]? ReadCapped(string path, int maxBytes)
    {
        try
        {
            var info = new FileInfo(path);
            // The size is checked before reading, so an oversized file is never loaded.
            if (!info.Exists || info.Length > maxBytes)
            {
                return null;
            }

            return File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
