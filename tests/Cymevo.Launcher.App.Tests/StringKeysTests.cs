/*
 * Checks that every localisation key the app can ask for exists for the invariant, German and
 * French cultures. AskedFor builds the key set in two ways. It scans the app project's .cs and
 * .axaml sources for quoted dotted literals and {l:T …} markup. It also adds the keys composed at
 * run time from problem codes, licence status codes and kinds, install failures and helper
 * refusals. Loc.Exact is asked for each key, and every key it returns null for is listed.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.App.ViewModels;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Releases;
using Cymevo.Launcher.SelfUpdate;
using Cymevo.Updater;
using Xunit;

namespace Cymevo.Launcher.App.Tests;

public sealed partial class StringKeysTests
{
    [Theory]
    [InlineData("")]
    [InlineData("de")]
    [InlineData("fr")]
    public void Every_key_the_code_asks_for_is_in_each_language(string language)
    {
        CultureInfo culture = CultureInfo.GetCultureInfo(language);

        // Collecting all the missing keys before asserting lets a single failure report every one
        // of them.
        string[] missing = [.. AskedFor().Where(key => Loc.Exact(key, culture) is null)];

        Assert.Empty(missing);
    }

    /// <summary>The keys written out in the app's code and views, and the ones it composes.</summary>
    private static SortedSet<string> AskedFor()
    {
        SortedSet<string> keys = new(StringComparer.Ordinal);
        IReadOnlyList<string> known = Loc.Keys();
        // A family is the first dotted segment of a known key, such as "Problem" in the Problem
        // keys built below; a literal counts only if it starts with a family, which keeps other
        // dotted strings out.
        HashSet<string> families = [.. known.Select(k => k.Split('.')[0])];
        string app = Path.Combine(Root(), "Cymevo.Launcher.App");
        // The project's own sources: its build output (bin, obj) holds generated files.
        foreach (string file in Directory.EnumerateFiles(app, "*.*", SearchOption.AllDirectories).Where(f => (f.EndsWith(".cs") || f.EndsWith(".axaml")) && Path.GetRelativePath(app, f).Split(Path.DirectorySeparatorChar)[0] is not ("bin" or "obj")))
        {
            string text = File.ReadAllText(file);
            foreach (Match literal in Literal().Matches(text).Where(m => families.Contains(m.Groups[1].Value.Split('.')[0])))
            {
                string key = literal.Groups[1].Value;
                // A literal that names a family of its own (a Title and a Text) stands for both.
                if (!known.Contains(key) && known.Contains(key + ".Title"))
                    keys.UnionWith([key + ".Title", key + ".Text"]);
                else
                    keys.Add(key);
            }
            // Markup keys are taken as written, without the family filter or the Title/Text
            // expansion.
            keys.UnionWith(Markup().Matches(text).Select(m => m.Groups[1].Value));
        }
        keys.UnionWith(SelfUpdateTexts.All);
        foreach (ProblemCode code in Enum.GetValues<ProblemCode>())
        {
            // Unknown takes the fixed name "unknown"; for every other code, the text from
            // ProblemCodes becomes the middle part of the key.
            string name = code == ProblemCode.Unknown ? "unknown" : ProblemCodes.Text(code)!;
            keys.UnionWith(["Problem." + name + ".Title", "Problem." + name + ".Text"]);
            if (Messages.HasFactVariant(code))
                keys.Add("Problem." + name + ".TextNoFact");
        }
        foreach (string code in LicenseStatusFile.KnownCodes)
            keys.UnionWith(["Gate." + code + ".Title", "Gate." + code + ".Text"]);
        // The default kind is skipped, so it needs no Gate text.
        foreach (LicenseStatusKind kind in Enum.GetValues<LicenseStatusKind>().Where(k => k != default))
            keys.Add("Gate." + kind + ".Text");
        // The failures InstallMessages words from their own row; the others take a problem's or a header's words.
        InstallOutcome[] ownWords = [InstallOutcome.HelperMissing, InstallOutcome.LauncherUpdateUnfinished, InstallOutcome.LauncherOutdated, InstallOutcome.DownloadRefused];
        foreach (InstallOutcome outcome in InstallMessages.Failures.Except(ownWords))
            keys.UnionWith(["Install.Fail." + outcome + ".Title", "Install.Fail." + outcome + ".Text"]);
        foreach (HelperOutcome helper in InstallMessages.HelperRefusals)
            keys.UnionWith(["Install.Helper." + helper.ContractName() + ".Title", "Install.Helper." + helper.ContractName() + ".Text"]);
        return keys;
    }

    private static string Root()
    {
        DirectoryInfo? folder = new(AppContext.BaseDirectory);
        // Walks up from the test binary's folder until it finds a folder that holds the app
        // project; it throws if it reaches the file system root first.
        while (folder is not null && !Directory.Exists(Path.Combine(folder.FullName, "Cymevo.Launcher.App")))
            folder = folder.Parent;
        return folder?.FullName ?? throw new DirectoryNotFoundException("the repository's Cymevo.Launcher.App");
    }

    /// <summary>
    /// Matches a double-quoted string that starts with a capital letter and holds at least one dot,
    /// such as "Install.Fail.DiskFull". The lookbehind skips a string right after cref=.
    /// </summary>
    [GeneratedRegex("(?<!cref=)\"([A-Z][A-Za-z]*(?:\\.[A-Za-z0-9_-]+)+)\"")]
    private static partial Regex Literal();

    [GeneratedRegex(@"\{l:T ([^}]+)\}")]
    private static partial Regex Markup();
}
