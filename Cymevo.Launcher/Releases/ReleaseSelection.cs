using Cymevo.Launcher.Api;

namespace Cymevo.Launcher.Releases;

/// <summary>What the one menu item turns out to mean, and the one thing it will offer to do.</summary>
public sealed record ReleaseOffer(
    OfferKind Kind,
    AllowedRelease? Release,
    BlockedRelease? Upgrade,
    bool ForeignInTheWay)
{
    /// <summary>The offer when there is nothing to offer — nothing to install on this computer.</summary>
    public static readonly ReleaseOffer Nothing = new(OfferKind.None, null, null, false);

    /// <summary>True when accepting this offer replaces another release's installation.</summary>
    public bool ReplacesClassic { get; init; }
}

/// <summary>The outcome of fetching the verified release catalog.</summary>
public sealed record FetchResult(FetchStatus Status, int? HttpStatus = null)
{
    /// <summary>
    /// Uses the invariant culture like the other results, e.g. "&lt;status&gt; http=404"; the HTTP
    /// part appears only when a status code was recorded.
    /// </summary>
    public override string ToString() =>
        Status + (HttpStatus is null ? "" : " http=" + HttpStatus.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
