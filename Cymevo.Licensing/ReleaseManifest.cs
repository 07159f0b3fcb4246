using System.Collections.Generic;

namespace Cymevo.Licensing;

/// <summary>
/// A parsed <c>install.manifest.json</c>; the JSON member names are given on each property.
/// <see cref="ReleaseManifestValidator"/> holds the rules the values must meet.
/// </summary>
public sealed class ReleaseManifest
{
    /// <summary><c>product</c>: "cymevo" or "launcher".</summary>
    public required string Product { get; init; }

    /// <summary><c>release_id</c>: a lower-case UUIDv7.</summary>
    public required string ReleaseId { get; init; }

    /// <summary><c>version</c>.</summary>
    public required string Version { get; init; }

    /// <summary><c>edition</c>: a cymevo release's edition; null for the launcher.</summary>
    public string? Edition { get; init; }

    /// <summary><c>year</c>: a cymevo release's year; null for the launcher.</summary>
    public int? Year { get; init; }

    /// <summary><c>install_subdir</c>: a cymevo release's folder under the CymeVo root.</summary>
    public string? InstallSubdir { get; init; }

    /// <summary><c>release_date</c>, as written ("yyyy-MM-dd").</summary>
    public string? ReleaseDate { get; init; }

    /// <summary><c>rule_date</c>, as written ("yyyy-MM-dd").</summary>
    public string? RuleDate { get; init; }

    /// <summary><c>rule_date</c> read as a date; default when absent.</summary>
    public CalendarDate RuleDateValue { get; init; }

    /// <summary><c>min_launcher_version</c>: the oldest launcher that may install the release.</summary>
    public string? MinLauncherVersion { get; init; }

    /// <summary><c>entry</c>: the program file a cymevo release starts with.</summary>
    public string? Entry { get; init; }

    /// <summary><c>files</c>.</summary>
    public required IReadOnlyList<ReleaseManifestFile> Files { get; init; }
}

/// <summary>One member of <c>files</c>.</summary>
public sealed class ReleaseManifestFile
{
    /// <summary><c>path</c>: '/'-separated, relative to the install folder.</summary>
    public required string Path { get; init; }

    /// <summary><c>size</c>: the file's length in bytes.</summary>
    public required long Size { get; init; }

    /// <summary><c>sha256</c>: 64 lower-case hex.</summary>
    public required string Sha256 { get; init; }

    /// <summary><c>object</c>: the key the file's compressed object is stored under.</summary>
    public required string Object { get; init; }

    /// <summary><c>object_size</c>: the compressed object's length in bytes.</summary>
    public required long ObjectSize { get; init; }
}
