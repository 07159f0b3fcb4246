/*
 * Picks at most one release to offer for an edition. Allowed releases and installs of that edition
 * are sorted newest year first, then newest version. With no install in an allowed year, the
 * newest allowed release is offered as an install. Otherwise a newer version in the covered year
 * is an update, and failing that a year past the newest install is an install. A foreign install
 * in an install target's year marks the offer as replacing a classic or blocks it.
 */
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Installs;

namespace Cymevo.Launcher.Releases;

/// <summary>
/// The decision itself, a pure function so the rules - newest or nothing -
/// are reachable without a window or a download. The blocked release is the
/// server's own, and the target only ever comes from the allowed list: the
/// client never invents a download.
/// </summary>
public static class ReleaseOffers
{
    public static ReleaseOffer For(string edition, ReleaseList releases, InstallScan installs)
    {
        var byVersion = Comparer<string>.Create((a, b) => VersionText.Compare(a, b));
        var allowed = releases.Allowed
            .Where(r => string.Equals(r.Edition, edition, StringComparison.Ordinal))
            .OrderByDescending(r => r.Year)
            .ThenByDescending(r => r.Version, byVersion)
            .ToList();
        var installed = installs.Installed
            .Where(i => string.Equals(i.Edition, edition, StringComparison.Ordinal))
            .OrderByDescending(i => i.Year)
            .ThenByDescending(i => i.Version, byVersion)
            .ToList();

        var newest = installed.FirstOrDefault();
        // This is the newest install whose year has any allowed release. With installs 2024 and
        // 2023 and allowed releases only in 2023, covered is the 2023 install while newest is the
        // 2024 one.
        var covered = installed.FirstOrDefault(i => allowed.Any(r => r.Year == i.Year));
        var kind = OfferKind.None;
        AllowedRelease? target = null;
        if (covered is null)
        {
            target = allowed.FirstOrDefault();
            if (target is not null) kind = OfferKind.Install;
        }
        else
        {
            target = allowed.FirstOrDefault(
                r => r.Year == covered.Year && VersionText.Compare(r.Version, covered.Version) > 0);
            if (target is not null)
            {
                kind = OfferKind.Update;
            }
            else
            {
                // newest is non-null here because covered came from the same non-empty list.
                target = allowed.FirstOrDefault(r => r.Year > newest!.Year);
                if (target is not null) kind = OfferKind.Install;
            }
        }

        var foreign = kind == OfferKind.Install
            ? installs.Foreign
                .FirstOrDefault(f => string.Equals(f.Edition, edition, StringComparison.Ordinal)
                    && f.Year == target!.Year
                    && f.Kind is ForeignInstallKind.Classic or ForeignInstallKind.NotInstalledByLauncher)
            : null;

        // With no target and no install, reference stays null and every blocked release qualifies.
        var reference = target?.Year ?? covered?.Year ?? newest?.Year;
        var blocked = releases.BlockedNewer
            .Where(b => reference is null || b.Year > reference)
            .OrderByDescending(b => b.Year)
            .ThenByDescending(b => b.Version, byVersion)
            .FirstOrDefault();

        // A foreign install not made by the launcher gives kind None but keeps the target, so the
        // offer can still name it.
        return foreign switch
        {
            { Kind: ForeignInstallKind.NotInstalledByLauncher } => new ReleaseOffer(
                OfferKind.None, target!, blocked, ForeignInTheWay: true),
            { Kind: ForeignInstallKind.Classic } => new ReleaseOffer(
                kind, target, blocked, ForeignInTheWay: false) { ReplacesClassic = true },
            _ => new ReleaseOffer(kind, target, blocked, ForeignInTheWay: false),
        };
    }
}
