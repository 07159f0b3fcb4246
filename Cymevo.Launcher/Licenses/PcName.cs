/*
 * Builds a display name from a machine name, keeping at most MaxLength printable Unicode scalars
 * and dropping control, format, separator, private-use and unassigned ones. A null or wholly
 * unprintable input gives "PC".
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace Cymevo.Launcher.Licenses;

/// <summary>Turns the machine name into a printable PC name.</summary>
public static class PcName
{
    public const int MaxLength = 64;

    public static string From(string machineName)
    {
        var trimmed = (machineName ?? string.Empty).Trim();
        var builder = new StringBuilder();
        var count = 0;
        var remaining = trimmed.AsSpan();
        // The count is in runes, not UTF-16 chars, so the result can be longer than 64 chars.
        while (!remaining.IsEmpty && count < MaxLength)
        {
            // Invalid UTF-16, such as a lone surrogate, ends the scan and keeps only the runes
            // gathered so far.
            if (Rune.DecodeFromUtf16(remaining, out var rune, out var consumed) != OperationStatus.Done)
                break;
            if (IsPrintable(rune))
            {
                builder.Append(rune.ToString());
                count++;
            }
            remaining = remaining.Slice(consumed);
        }
        // Trims again because dropped characters or the length cut can leave whitespace at either
        // end.
        var named = builder.ToString().Trim();
        return named.Length == 0 ? "PC" : named;
    }

    private static bool IsPrintable(Rune rune)
    {
        var category = Rune.GetUnicodeCategory(rune);
        return category is not (UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.LineSeparator
            or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse
            or UnicodeCategory.OtherNotAssigned);
    }
}
