/*
 * Turns times, durations, byte counts and edition codes into display text. Times are converted to
 * the zone given to the constructor and use fixed invariant-culture patterns, while sizes follow
 * the culture from Loc.
 */
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Installs;
using Cymevo.Licensing;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>
/// Texts for times, spans, sizes and product names shown in the launcher.
/// </summary>
public sealed class Formats
{
    public Formats(TimeZoneInfo zone) => Zone = zone;

    /// <summary>The zone times are shown in.</summary>
    public TimeZoneInfo Zone { get; }

    /// <summary>
    /// The value is converted to Zone first, so 12:00 UTC in a UTC+2 zone shows 14:00, on a 24-hour
    /// clock.
    /// </summary>
    public string When(DateTimeOffset value) =>
        TimeZoneInfo.ConvertTime(value, Zone).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Same as <see cref="When"/>, but the space becomes a space with no break
    /// so text wrapping never splits the date from the time.
    /// </summary>
    public string WhenNoBreak(DateTimeOffset value) => When(value).Replace(' ', '\u00A0');

    public string Day(DateTimeOffset value) =>
        TimeZoneInfo.ConvertTime(value, Zone).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public static string Day(CalendarDate value) => value.ToString();

    public static string Span(TimeSpan value)
    {
        // Duration makes a negative span positive, so a skew of -90 minutes reads "1 h 30 min".
        var span = value.Duration();
        // Under an hour, minutes round up with a floor of 1, so 20 seconds shows "1 min".
        return span.TotalHours >= 1
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, @"{0} h {1:00} min", (int)span.TotalHours, span.Minutes)
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, @"{0} min", Math.Max(1, (int)Math.Ceiling(span.TotalMinutes)));
    }

    public static string Size(long bytes)
    {
        // A negative count is shown as 0 B.
        double value = Math.Max(0, bytes);
        if (value < 1024) return string.Format(Loc.Culture, "{0:0} B", value);
        if (value < 1024.0 * 1024) return string.Format(Loc.Culture, "{0:0} KB", value / 1024);
        // Below 100 MB one decimal is kept: 5,767,168 bytes gives 5.5 MB.
        if (value < 1024.0 * 1024 * 1024) return string.Format(Loc.Culture, value < 100 * 1048576.0 ? "{0:0.0} MB" : "{0:0} MB", value / (1024 * 1024));
        return string.Format(Loc.Culture, "{0:0.00} GB", value / (1024.0 * 1024 * 1024));
    }

    /// <summary>
    /// The cast to long drops any fraction of a byte before sizing.
    /// </summary>
    public static string Speed(double bytesPerSecond) => Size((long)bytesPerSecond) + "/s";

    /// <summary>
    /// Rounds up with a minimum of 1, so a zero or negative span still gives 1.
    /// </summary>
    public static int Minutes(TimeSpan value) => Math.Max(1, (int)Math.Ceiling(value.TotalMinutes));

    /// <summary>
    /// Any edition not matched here is shown as a fixed prefix followed by the raw edition text.
    /// </summary>
    public static string Product(string edition) => edition switch
    {
        "Professional" => Loc.Get("Edition.Professional"),
        "ProfessionalReader" => Loc.Get("Edition.ProfessionalReader"),
        "Compact" => Loc.Get("Edition.Compact"),
        "Student" => Loc.Get("Edition.Student"),
        _ => "CymeVo " + edition
    };
}
