using System;
using System.Linq;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Licensing;
using Cymevo.Licensing.Windows;

namespace Cymevo.Launcher.Licenses;

/// <summary>
/// The launcher's reading of a license status: a user-facing status with the diagnostic code kept.
/// </summary>
public sealed record LicenseStatusReport(
    LicenseStatusKind Kind,
    string? Code = null,
    DateTimeOffset? At = null,
    string? ReleaseId = null,
    string? Edition = null)
{
    /// <summary>
    /// A null code always counts as unknown.
    /// </summary>
    public bool IsKnownCode => Code is not null && LicenseStatusFile.KnownCodes.Contains(Code);

    /// <summary>Whether this status offers a repair.</summary>
    public bool OffersRepair => Kind == LicenseStatusKind.Read && Code is "PCL-15" or "PCL-16";

    /// <summary>
    /// For example, "Read PCL-15", or just the kind when there is no code.
    /// </summary>
    public override string ToString() => Kind + (Code is null ? "" : " " + Code);
}
