/*
 * Records describe the outcome of an installation scan: recognized installs with their file lists,
 * and foreign installs whose release id and version may be absent. InstallScan pairs both lists.
 * ReleaseIds lists the distinct release ids in install order, compared ordinally, keeping only the
 * first 32.
 */
using System.Text.Json;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.Launcher.Installs;

public sealed record InstalledCymeVo(
    string Directory,
    int Year,
    string Edition,
    string Version,
    CalendarDate RuleDate,
    string ReleaseId,
    string EntryPath)
{
    public IReadOnlyList<InstalledFile> Files { get; init; } = [];
}

public sealed record InstalledFile(string Path, long Size);

public sealed record ForeignInstall(string Directory, int Year, string Edition, ForeignInstallKind Kind)
{
    public string? ReleaseId { get; init; }

    public string? Version { get; init; }
}

public sealed record InstallScan(IReadOnlyList<InstalledCymeVo> Installed, IReadOnlyList<ForeignInstall> Foreign)
{
    /// <summary>
    /// Shared scan holding two empty lists, for when there is nothing to report.
    /// </summary>
    public static readonly InstallScan Empty = new([], []);

    /// <summary>Capped so a crafted installation tree cannot turn status reporting into unbounded work.</summary>
    public IReadOnlyList<string> ReleaseIds => [.. Installed.Select(i => i.ReleaseId).Distinct(StringComparer.Ordinal).Take(32)];
}
