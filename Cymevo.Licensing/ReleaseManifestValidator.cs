using System;
using System.Collections.Generic;
using System.Linq;

namespace Cymevo.Licensing;

/// <summary>
/// The release rules a parsed manifest must meet. Every violation is listed; none means valid.
/// </summary>
/// <remarks>
/// A cymevo release names a known edition, a four-digit year, its install_subdir and real
/// release and rule dates; a launcher release names no edition or year and has a
/// <c>major.minor.patch</c> version. Any min_launcher_version is such a version too. Every file
/// has a path the <see cref="ManifestPathRules"/> accept, unique ignoring case, a size and
/// object size not below zero, a SHA-256 in lower-case hex and an object key.
/// </remarks>
public static class ReleaseManifestValidator
{
    public static IReadOnlyList<string> Validate(ReleaseManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        List<string> errors = [];
        if (!PayloadGrammar.IsUuid(manifest.ReleaseId))
        {
            errors.Add("release_id is not a lower-case UUIDv7");
        }
        if (manifest.Version.Length == 0)
        {
            errors.Add("version is empty");
        }
        if (manifest.MinLauncherVersion is not null && !IsLauncherVersion(manifest.MinLauncherVersion))
        {
            errors.Add("min_launcher_version is not major.minor.patch");
        }

        switch (manifest.Product)
        {
            case "cymevo":
                if (!LicenseEditions.IsKnown(manifest.Edition))
                {
                    errors.Add("edition is not one of the four edition names");
                }
                if (manifest.Year is not { } year || !PayloadGrammar.IsYear(year))
                {
                    errors.Add("year is not a four-digit year");
                }
                if (string.IsNullOrEmpty(manifest.InstallSubdir))
                {
                    errors.Add("install_subdir is missing");
                }
                if (!CalendarDate.TryParse(manifest.ReleaseDate, out _))
                {
                    errors.Add("release_date is not a date yyyy-MM-dd");
                }
                if (manifest.RuleDate is null)
                {
                    errors.Add("rule_date is missing");
                }
                break;
            case "launcher":
                if (manifest.Edition is not null || manifest.Year is not null)
                {
                    errors.Add("a launcher release has no edition or year");
                }
                if (!IsLauncherVersion(manifest.Version))
                {
                    errors.Add("a launcher version is major.minor.patch");
                }
                break;
            default:
                errors.Add("product is neither cymevo nor launcher");
                break;
        }

        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (ReleaseManifestFile file in manifest.Files)
        {
            string? refusal = ManifestPathRules.Check(file.Path);
            if (refusal is not null)
            {
                errors.Add($"file path '{file.Path}': {refusal}");
            }
            else if (!paths.Add(file.Path))
            {
                errors.Add($"file path '{file.Path}' is listed twice, ignoring case");
            }
            if (file.Size < 0 || file.ObjectSize < 0)
            {
                errors.Add($"file '{file.Path}' has a negative size");
            }
            if (!PayloadGrammar.IsHash(file.Sha256))
            {
                errors.Add($"file '{file.Path}' has no lower-case SHA-256");
            }
            if (file.Object.Length == 0)
            {
                errors.Add($"file '{file.Path}' has no object");
            }
        }
        return errors;
    }

    /// <summary>Three dot parts of 1 to 9 ASCII digits, without leading zeros.</summary>
    private static bool IsLauncherVersion(string version)
    {
        string[] parts = version.Split('.');
        return parts.Length == 3 && parts.All(p => p.Length is >= 1 and <= 9 && (p.Length == 1 || p[0] != '0') && p.All(char.IsAsciiDigit));
    }
}
