using Cymevo.Licensing;

namespace Cymevo.Launcher.Api;

// One listed Release as Elnoro's body carries it: the identity bundle and the
// date rule the manifest itself does not carry.
public sealed record AllowedRelease(
    string ReleaseId, string Version, int Year, string Edition,
    CalendarDate ReleaseDate, CalendarDate RuleDate, bool LatestOfYear);
