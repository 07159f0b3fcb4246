using Cymevo.Licensing;

namespace Cymevo.Launcher.Releases;

/// <summary>
/// Die absoluten Pfade aus einem Manifestpfad – <b>gebunden</b>.
/// </summary>
/// <remarks>
/// Der Manifestpfad wird erst nach den Regeln geprüft (<see cref="ManifestPathRules.Check"/>);
/// danach wird das Ergebnis noch einmal GEGEN die Wurzel geprüft.
/// </remarks>
public static class ManifestFiles
{
    /// <summary>
    /// Der volle Pfad zu einem Manifestpfad unter <paramref name="installDirectory"/> – und nur,
    /// wenn das Ergebnis WIRKLICH dort liegt.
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

        // Mit Trenner, nicht ohne: `C:\a\bb` steht sonst unter `C:\a\b`.
        if (!combined.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            // A path resolving to the root itself also lands here, because it lacks the trailing
            // separator.
            throw new ArgumentException("The path leaves the install directory.", nameof(manifestPath));
        }

        return combined;
    }
}
