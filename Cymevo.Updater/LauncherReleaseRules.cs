using Cymevo.Licensing;

namespace Cymevo.Updater;

// The version rules for launcher releases.
public static class LauncherReleaseRules
{
    /// <summary>The product whose releases carry the launcher.</summary>
    public const string Product = "launcher";

    public const string ProgramFile = "CymeVoLauncher.exe";
    public const string HelperFile = "CymeVoUpdateHelper.exe";
    public const string SettingsFile = "launcher.settings.json";

    /// <summary>The order numeric dot parts ascend.</summary>
    /// <exception cref="ArgumentException">One of the versions is no three-part version.</exception>
    public static int CompareVersions(string left, string right)
        => Parse(left, nameof(left)).CompareTo(Parse(right, nameof(right)));

    /// <summary>What the job refuses about the versions, or <c>null</c>.</summary>
    internal static string? VersionRefusal(UpdateJobKind kind, string release, string installed)
    {
        // A self-update must be strictly newer. A setup may reinstall the same version but must
        // not downgrade.
        int order = CompareVersions(release, installed);
        return kind switch
        {
            UpdateJobKind.LauncherSelfUpdate when order <= 0 =>
                $"the release {release} is not newer than the installed launcher {installed}; nothing was changed",
            UpdateJobKind.LauncherSetup when order < 0 =>
                $"the release {release} is older than the installed launcher {installed}; nothing was changed",
            UpdateJobKind.LauncherSelfUpdate or UpdateJobKind.LauncherSetup => null,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a launcher job.")
        };
    }

    /// <summary>The hash the release lists for the updater helper, or <c>null</c>.</summary>
    public static string? HelperSha256(ReleaseManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The path must match exactly, ordinally. The result is null when the helper is not listed
        // or its entry has no hash.
        return manifest.Files.FirstOrDefault(f => string.Equals(f.Path, HelperFile, StringComparison.Ordinal))?.Sha256;
    }

    private static (int, int, int) Parse(string? version, string name)
    {
        // A null version yields no parts and so becomes an ArgumentException.
        string[] parts = version?.Split('.') ?? [];
        if (parts.Length != 3 || !parts.All(IsNumber)) throw new ArgumentException("Not a launcher version <major>.<minor>.<patch>.", name);
        return (Number(parts[0]), Number(parts[1]), Number(parts[2]));
    }

    /// <summary>
    /// At most 9 digits keeps the value below int.MaxValue. Refusing leading zeros gives each
    /// version one spelling, so "01" is refused. Only ASCII digits are accepted.
    /// </summary>
    private static bool IsNumber(string part)
        => part.Length is >= 1 and <= 9
        && (part.Length == 1 || part[0] != '0')
        && part.All(char.IsAsciiDigit);

    /// <summary>
    /// NumberStyles.None allows no sign, whitespace or separators, so this matches what IsNumber
    /// accepted.
    /// </summary>
    private static int Number(string part)
        => int.Parse(part, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>What the verified release's own code said about it.</summary>
public sealed class LauncherProbeResult
{
    private LauncherProbeResult(bool passed, string detail)
    {
        Passed = passed;
        Detail = detail;
    }

    public bool Passed { get; }

    /// <summary>What the code reported, or why the probe failed.</summary>
    public string Detail { get; }

    public static LauncherProbeResult Pass(string detail)
    {
        ArgumentNullException.ThrowIfNull(detail);
        return new LauncherProbeResult(true, detail);
    }

    public static LauncherProbeResult Fail(string reason)
    {
        // A failure needs a non-empty reason, while Pass accepts an empty detail.
        ArgumentException.ThrowIfNullOrEmpty(reason);
        return new LauncherProbeResult(false, reason);
    }
}
