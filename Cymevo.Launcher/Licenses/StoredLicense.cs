using System;
using System.Collections.Generic;
using System.Linq;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Licensing;
using Cymevo.Licensing.Windows;

namespace Cymevo.Launcher.Licenses;

/// <summary>
/// One validated license the launcher holds a copy of: the facts of its container in a form the
/// launcher reports — no container bytes, no fingerprint text.
/// </summary>
public sealed record StoredLicense(
    string FileName,
    string LicenseId,
    string ActivationId,
    string Edition,
    CalendarDate MaintenanceEnd,
    DateTimeOffset? ValidUntil,
    DateTimeOffset IssuedAt,
    DateTimeOffset CheckInBy,
    IReadOnlyList<int> KernelYears)
{
    /// <summary>The license is in date at <paramref name="now"/> on this PC.</summary>
    public bool IsValidAt(DateTimeOffset now)
        => now <= CheckInBy && (ValidUntil is not { } validUntil || now < validUntil);

    /// <summary>The newest kernel year the license carries, when it carries one.</summary>
    public int? NewestYear => KernelYears.Count == 0 ? null : KernelYears.Max();

    /// <summary>
    /// Derived from ValidUntil alone; no other field of the record affects it.
    /// </summary>
    public LicenseModel Model => LicenseModels.FromValidUntil(ValidUntil);

    /// <summary>Whether this license is for the named edition and carries the named year.</summary>
    public bool Includes(string edition, int year)
        => string.Equals(Edition, edition, StringComparison.Ordinal) && KernelYears.Contains(year);

    /// <summary>
    /// Payload times get a zero offset, so they are read as UTC. Kernel years come one per kernel
    /// half and are not de-duplicated.
    /// </summary>
    internal static StoredLicense From(string fileName, LicensePayload payload)
        => new(fileName, payload.LicenseId, payload.ActivationId, payload.Edition, payload.MaintenanceEnd,
            payload.ValidUntil is { } v ? new DateTimeOffset(v, TimeSpan.Zero) : null,
            new DateTimeOffset(payload.IssuedAt, TimeSpan.Zero), new DateTimeOffset(payload.CheckInBy, TimeSpan.Zero),
            [.. payload.KernelHalves.Select(h => h.Year)]);
}
