using Cymevo.Licensing;

namespace Cymevo.Launcher.Releases;

/// <summary>
/// The absolute paths from a manifest path, <b>bound</b> to their folder.
/// </summary>
/// <remarks>
/// The manifest path is first checked against the rules (<see cref="ManifestPathRules.Check"/>);
/// then the result is checked once more against the root.
/// </remarks>
public static class ManifestFiles
{
    /// <summary>
    /// The full path of a manifest path under <paramref name="installDirectory"/>, and only
    /// when the result really lies there.
    /// </summary>
    public static string FullPath(string installDirectory, string manifestPath)
    {
        // The rule check comes first, and its reason travels in the exception message.
        var bad = ManifestPathRules.Check(manifestPath);
        if (bad is not null)
        {
            throw new ArgumentException("Not a manifest path: " + bad, nameof(manifestPath));
        }

        // Trimmed so that appending one separator below yields exactly one. For example, "C:\a\"
        // becomes "C:\a".
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
        // Manifest paths use '/'. GetFullPath resolves ".." segments, so an escape shows in the
        // resolved form.
        var combined = Path.GetFullPath(Path.Combine(root, manifestPath.Replace('/', Path.DirectorySeparatorChar)));

        // With the separator, not without: otherwise `C:\a\bb` would stand under `C:\a\b`.
        if (!combined.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            // A path resolving to the root itself also lands here, because it lacks the trailing
            // separator.
            throw new ArgumentException("The path leaves the install directory.", nameof(manifestPath));
        }

        return combined;
    }
}
