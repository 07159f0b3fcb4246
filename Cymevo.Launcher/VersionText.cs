namespace Cymevo.Launcher;

/// <summary>Dotted version text as the launcher orders and checks it.</summary>
public static class VersionText
{
    /// <summary>
    /// Part by part: numbers by value, anything else ordinally after every number, a missing part
    /// as 0 ("1.2" equals "1.2.0"). A null or empty version is below every other.
    /// </summary>
    public static int Compare(string? left, string? right)
    {
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
        {
            return (string.IsNullOrEmpty(left) ? 0 : 1) - (string.IsNullOrEmpty(right) ? 0 : 1);
        }

        var a = left.Split('.');
        var b = right.Split('.');
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var order = ComparePart(i < a.Length ? a[i] : "0", i < b.Length ? b[i] : "0");
            if (order != 0)
            {
                return order;
            }
        }

        return 0;
    }

    /// <summary>Exactly three dot-separated numbers without leading zeros, each at most nine digits.</summary>
    public static bool IsLauncherVersion(string? text) =>
        text?.Split('.') is { Length: 3 } parts && parts.All(p => p.Length is >= 1 and <= 9
            && (p.Length == 1 || p[0] != '0') && p.All(char.IsAsciiDigit));

    private static int ComparePart(string a, string b)
    {
        bool numberA = a.Length > 0 && a.All(char.IsAsciiDigit), numberB = b.Length > 0 && b.All(char.IsAsciiDigit);
        if (numberA && numberB)
        {
            a = a.TrimStart('0');
            b = b.TrimStart('0');
            // Equal-length digit strings order like their values, so no number can overflow.
            return a.Length != b.Length ? a.Length.CompareTo(b.Length) : Math.Sign(string.CompareOrdinal(a, b));
        }

        return numberA != numberB ? (numberA ? -1 : 1) : Math.Sign(string.CompareOrdinal(a, b));
    }
}
