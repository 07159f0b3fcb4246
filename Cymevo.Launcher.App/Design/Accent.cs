using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Cymevo.Launcher.App.Design;

/// <summary> An accent in #485913 within a text, without HTML: <see cref="TextProperty"/> on a <see cref="TextBlock"/> parses a <c>[marked part]</c> into runs on an <see cref="InlineCollection"/> built in code, and sets the screen reader's name at once: the runs are not given names of their own. </summary>
public abstract class Accent
{
    public static readonly AttachedProperty<string?> TextProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, string?>(
            "Text",
            typeof(Accent));

    static Accent()
    {
        // Runs for every TextBlock whenever the attached value changes. Setting null rebuilds an
        // empty collection and an empty name.
        AvaloniaObjectExtensions.AddClassHandler<TextBlock>(TextProperty.Changed, static (block, e) =>
            Apply(block, e.NewValue as string));
    }

    public static string? GetText(TextBlock block) => block.GetValue(TextProperty);

    public static void SetText(TextBlock block, string? value) => block.SetValue(TextProperty, value);

    /// <summary> The text without the brackets: the same name the screen reader is given. </summary>
    public static string Plain(string? text) =>
        (text ?? string.Empty).Replace("[", string.Empty, StringComparison.Ordinal)
                              .Replace("]", string.Empty, StringComparison.Ordinal);

    private static void Apply(TextBlock block, string? text)
    {
        var inlines = new InlineCollection();
        var rest = text ?? string.Empty;
        while (rest.Length > 0)
        {
            var open = rest.IndexOf('[', StringComparison.Ordinal);
            // The ']' search starts after '[', so "][" is not a pair. An unmatched '[' stays
            // plain: "a [b] c [d" gives "a ", olive "b", " c [d".
            var close = open < 0 ? -1 : rest.IndexOf(']', open + 1);
            if (open < 0 || close < 0)
            {
                inlines.Add(new Run(rest));
                break;
            }

            if (open > 0)
                inlines.Add(new Run(rest[..open]));
            // "[]" yields an empty olive run. In "[a[b]c]" the olive run is "a[b" and "c]" stays
            // plain.
            inlines.Add(new Run(rest[(open + 1)..close]) { Foreground = Olive });
            rest = rest[(close + 1)..];
        }

        block.Inlines = inlines;
        // Plain removes every bracket, matched or not.
        AutomationProperties.SetName(block, Plain(text));
    }

    private static readonly IBrush Olive =
        new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#485913"));
}
