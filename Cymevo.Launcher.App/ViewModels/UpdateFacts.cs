namespace Cymevo.Launcher.App.ViewModels;

/// <summary>
/// What installing a release asks for: its version, size and file counts.
/// </summary>
public sealed record UpdateFacts(
    string Version,
    string? InstalledVersion,
    long DownloadBytes,
    int FilesToWrite,
    int FilesTotal,
    bool ReplacesClassic = false,
    IReadOnlyList<int>? RemovesYears = null);
