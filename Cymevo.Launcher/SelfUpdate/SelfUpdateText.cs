using System;
using System.Collections.Generic;

namespace Cymevo.Launcher.SelfUpdate;

/// <summary>
/// A localisable fact: a key plus arguments; the text only comes into being in the translated
/// version.
/// </summary>
public sealed class SelfUpdateText : IEquatable<SelfUpdateText>
{
    /// <param name="key">The key the text stands under in every translated version.</param>
    /// <param name="arguments">The placeholders in the order of the tokens.</param>
    public SelfUpdateText(string key, params string[] arguments)
    {
        Key = key;
        // The spread copies the caller's array, so later changes to it do not reach Arguments.
        Arguments = [.. arguments];
    }

    /// <summary>The key that every translated version must fill.</summary>
    public string Key { get; }

    /// <summary>The placeholders in the order of the tokens.</summary>
    public IReadOnlyList<string> Arguments { get; }

    /// <summary>
    /// Ordinal and order-sensitive: the same arguments in a different order make a different text.
    /// </summary>
    public bool Equals(SelfUpdateText? other)
        => other is not null && Key == other.Key && Arguments.SequenceEqual(other.Arguments, StringComparer.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as SelfUpdateText);

    /// <summary>
    /// Hashes only the key and the argument count. Equal texts always share both, so this stays
    /// consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Key, Arguments.Count);

    /// <summary>
    /// For example, Done with "2.1.0" gives "SelfUpdate.Done.Text (2.1.0)". A text without
    /// arguments gives the bare key.
    /// </summary>
    public override string ToString() => Key + (Arguments.Count == 0 ? "" : " (" + string.Join(", ", Arguments) + ")");
}

/// <summary>
/// All the keys of the self-update texts, in one table, so that a renamed key can be checked
/// against the translated file.
/// </summary>
/// <remarks>
/// <b>The order of the placeholders is a contract</b>: whoever looks up a key passes
/// the arguments in the same order everywhere.
/// </remarks>
public static class SelfUpdateTexts
{
    /// <summary>
    /// A key added here must also be listed in All, or the check against the translated file misses
    /// it.
    /// </summary>
    public const string OutdatedNext = "Outdated.Next";
    public const string ProblemOutdated = "Problem.launcher_outdated.Text";
    public const string ProblemOutdatedNoFact = "Problem.launcher_outdated.TextNoFact";
    public const string InstallLauncherTooOld = "Install.Fail.LauncherTooOld.Text";
    public const string ActionUpdateLauncher = "Action.UpdateLauncher";
    public const string ActionLater = "Action.Later";
    public const string Offer = "SelfUpdate.Offer.Text";
    public const string OfferTitle = "SelfUpdate.Offer.Title";
    public const string OfferDetail = "SelfUpdate.Offer.Detail";
    public const string RecoverTitle = "SelfUpdate.Recover.Title";
    public const string RecoverDetail = "SelfUpdate.Recover.Detail";
    public const string MenuUpdateLauncher = "Menu.UpdateLauncher";
    public const string WaitCymeVo = "SelfUpdate.WaitCymeVo.Text";
    public const string Declined = "SelfUpdate.Declined.Text";
    /// <summary>
    /// Takes one argument, the version now running.
    /// </summary>
    public const string Done = "SelfUpdate.Done.Text";
    /// <summary>
    /// Takes no arguments.
    /// </summary>
    public const string FailedRunning = "SelfUpdate.Failed.Running";
    /// <summary>
    /// Takes one argument, the version now running.
    /// </summary>
    public const string FailedProbe = "SelfUpdate.Failed.Probe";
    /// <summary>
    /// Takes one argument, the outcome's wire string.
    /// </summary>
    public const string FailedOther = "SelfUpdate.Failed.Other";
    public const string Recover = "SelfUpdate.Recover.Text";
    public const string ActionFinishUpdate = "Action.FinishUpdate";
    public const string Reinstall = "SelfUpdate.Reinstall.Text";
    public const string ActionContactSupport = "Action.ContactSupport";
    public const string UpdateRunning = "Install.Fail.UpdateRunning.Text";
    public const string HelperMissing = "Start.HelperMissing.Text";
    public const string Elevated = "Elevated.Text";

    /// <summary>
    /// The keys of the whole table, for the test against the translated file.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        OutdatedNext, ProblemOutdated, ProblemOutdatedNoFact, InstallLauncherTooOld,
        ActionUpdateLauncher, ActionLater, Offer, OfferTitle, OfferDetail, RecoverTitle,
        RecoverDetail, MenuUpdateLauncher, WaitCymeVo, Declined, Done, FailedRunning,
        FailedProbe, FailedOther, Recover, ActionFinishUpdate, Reinstall, ActionContactSupport,
        UpdateRunning, HelperMissing, Elevated,
    ];
}
