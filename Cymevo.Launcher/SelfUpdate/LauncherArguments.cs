namespace Cymevo.Launcher.SelfUpdate;

/// <summary>
/// What the command line asked for, in the reading the launcher acts on.
/// </summary>
/// <remarks>
/// This parser reads argument by argument and compares exactly, so an unknown switch, a wrong
/// count, a wrong spelling and an unknown value are all the same event, and it is the plain
/// default start (<see cref="LauncherStartMode.Normal"/>).
/// </remarks>
public sealed record LauncherArguments
{
    /// <summary>The background start — must match exactly; a spelling differing in case is another switch.</summary>
    public const string BackgroundSwitch = "--background";

    /// <summary>The start after a self-update, followed by its outcome.</summary>
    public const string AfterSelfUpdateSwitch = "--after-self-update";

    /// <summary>The probe's one switch; followed by a 32-character lower-case hex nonce.</summary>
    public const string ProbeSwitch = "--probe";

    /// <summary>
    /// The defaults every start has unless told otherwise — a plain double-click, and every
    /// refusal below.
    /// </summary>
    public static readonly LauncherArguments None = new();

    /// <summary>
    /// Instances come only from Parse and None, so Mode, AfterSelfUpdate and ProbeNonce always
    /// agree with each other.
    /// </summary>
    private LauncherArguments()
    {
    }

    /// <summary>What this start is for.</summary>
    public LauncherStartMode Mode { get; private init; } = LauncherStartMode.Normal;

    /// <summary>
    /// The outcome of the self-update, set for <see cref="LauncherStartMode.AfterSelfUpdate"/> only.
    /// </summary>
    public SelfUpdateOutcome? AfterSelfUpdate { get; private init; }

    /// <summary>The probe's nonce (<see cref="LauncherStartMode.Probe"/>); otherwise exactly the default.</summary>
    public string? ProbeNonce { get; private init; }

    /// <summary>
    /// Why the command line was not taken at face value — for the launcher log, and never a
    /// reason to refuse a start.
    /// </summary>
    public string? LogLine { get; private init; }

    /// <summary>
    /// Reads the command line after the launcher's own name.
    /// </summary>
    /// <remarks>
    /// Empty — no arguments at all, which is every plain launch — or EXACTLY one recognised
    /// switch with its correct count and value. Everything else is a normal start.
    /// </remarks>
    public static LauncherArguments Parse(IReadOnlyList<string> args)
    {
        // A null list is a caller error. Malformed content is never an error; it is always a
        // normal start.
        ArgumentNullException.ThrowIfNull(args);

        if (args.Count == 0)
            return None;

        // The count is checked first, so "--background" followed by anything else is a normal
        // start, not a background one.
        if (args.Count == 1 && args[0] == BackgroundSwitch)
            return new LauncherArguments { Mode = LauncherStartMode.Background };

        // An outcome name FromName does not know turns the whole line into a normal start, never
        // an AfterSelfUpdate start without an outcome.
        if (args.Count == 2 && args[0] == AfterSelfUpdateSwitch &&
            SelfUpdateOutcomes.FromName(args[1]) is { } outcome)
            return new LauncherArguments
            {
                Mode            = LauncherStartMode.AfterSelfUpdate,
                AfterSelfUpdate = outcome,
            };

        // Upper-case hex, 31 or 33 characters, or any other character fails IsNonce and gives a
        // normal start.
        if (args.Count == 2 && args[0] == ProbeSwitch && IsNonce(args[1]))
            return new LauncherArguments { Mode = LauncherStartMode.Probe, ProbeNonce = args[1] };

        // Only the argument count is logged, never the arguments themselves.
        return new LauncherArguments
        {
            LogLine = FormattableString.Invariant($"command line: {args.Count} arguments the launcher does not take were ignored; a normal start"),
        };
    }

    /// <summary>A 32-character lower-case hex nonce.</summary>
    public static bool IsNonce(string? text) =>
        text is { Length: 32 } && text.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>The mode on its own, with the outcome spelled where there is one.</summary>
    public override string ToString() => Mode == LauncherStartMode.AfterSelfUpdate
        ? $"{Mode} {SelfUpdateOutcomes.ContractName(AfterSelfUpdate!.Value)}"
        : Mode.ToString();
}
