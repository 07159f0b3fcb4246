using System.IO;

namespace Cymevo.Updater;

/// <summary>
/// The staging root, the installation locations the updater places into, the keys that
/// release signatures are checked against, and whether test keys are accepted.
/// </summary>
public sealed class UpdaterOptions
{
    public UpdaterOptions(string stagingRoot, InstallLocations installLocations, Cymevo.Licensing.TrustedKeySet releaseKeys,
        bool allowTestKeys)
    {
        ArgumentException.ThrowIfNullOrEmpty(stagingRoot);
        // A relative root is refused rather than resolved against the working directory.
        if (!Path.IsPathFullyQualified(stagingRoot))
        {
            throw new ArgumentException("The staging root must be absolute.", nameof(stagingRoot));
        }

        ArgumentNullException.ThrowIfNull(installLocations);
        ArgumentNullException.ThrowIfNull(releaseKeys);
        // The root is normalized once, so later joins and comparisons see one form. For example,
        // 'C:\Stage\' becomes 'C:\Stage', while a drive root keeps its separator.
        StagingRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingRoot));
        InstallLocations = installLocations;
        ReleaseKeys = releaseKeys;
        AllowTestKeys = allowTestKeys;
    }

    /// <summary>
    /// Absolute and normalized, without a trailing separator.
    /// </summary>
    public string StagingRoot { get; }

    public InstallLocations InstallLocations { get; }
    
    public Cymevo.Licensing.TrustedKeySet ReleaseKeys { get; }
    
    public bool AllowTestKeys { get; }

    /// <summary>
    /// One hashing worker per logical processor, clamped between one and eight.
    /// </summary>
    public int HashParallelism { get; init; } = Math.Clamp(Environment.ProcessorCount, 1, 8);

    /// <summary>
    /// The helper's image path, where the caller names one.
    /// </summary>
    public string? HelperImagePath { get; init; }
}
