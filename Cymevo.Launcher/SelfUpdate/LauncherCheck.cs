using Cymevo.Launcher.Diagnostics;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.Launcher.SelfUpdate;

/// <summary>
/// The result of asking Connect what the launcher should now be, and whether that answer can be believed.
/// </summary>
/// <remarks>
/// One type for both the verified answer and the refusal, so the caller cannot read the
/// message of one as the answer of the other. The release itself is <c>internal</c>.
/// </remarks>
public sealed class LauncherCheck
{
    /// <summary>
    /// The constructor is internal, so an answer that reads as Verified, or one carrying a Release,
    /// can only be built inside this assembly.
    /// </summary>
    internal LauncherCheck(LauncherCheckKind kind, string reason, string? version = null,
        string? minSupportedVersion = null, ManifestVerifyStatus? signatureStatus = null,
        VerifiedRelease? release = null)
    {
        // Nothing here is checked against the kind. Verified reads Kind alone and KeyNotTrusted
        // reads Kind and SignatureStatus, so a Refused check never reads as Verified, whatever
        // Version or Release hold.
        Kind = kind;
        Reason = reason;
        Version = version;
        MinSupportedVersion = minSupportedVersion;
        SignatureStatus = signatureStatus;
        Release = release;
    }

    /// <summary>
    /// The nothing-learned-yet answer.
    /// </summary>
    /// <remarks>
    /// Not a verified answer, and <see cref="KeyNotTrusted"/> is false on this instance.
    /// </remarks>
    public static readonly LauncherCheck NotChecked =
        new(LauncherCheckKind.NotChecked, "not checked yet");

    /// <summary>What came back.</summary>
    public LauncherCheckKind Kind { get; }

    /// <summary>Why the check ended as it did.</summary>
    public string Reason { get; }

    /// <summary>The version on offer (<see cref="LauncherCheckKind.Offered"/>) or on hand (<see cref="LauncherCheckKind.NotNewer"/>).</summary>
    public string? Version { get; }

    /// <summary>A Required notice's floor — the version the launcher must not fall below.</summary>
    public string? MinSupportedVersion { get; }

    /// <summary>
    /// The signature status behind a refusal.
    /// </summary>
    /// <remarks>
    /// Tells a key the launcher does not carry (<see cref="ManifestVerifyStatus.UnknownKeyId"/>) from
    /// a payload with no signature at all (<see cref="ManifestVerifyStatus.TagMissing"/>).
    /// </remarks>
    public ManifestVerifyStatus? SignatureStatus { get; }

    /// <summary>
    ///     The verified release, for handing to the updater; not visible outside this assembly.
    /// </summary>
    internal VerifiedRelease? Release { get; }

    /// <summary>
    ///     Whether the only thing standing between the launcher and a release is a key this
    ///     build does not carry.
    /// </summary>
    public bool KeyNotTrusted =>
        Kind == LauncherCheckKind.Refused &&
        SignatureStatus == ManifestVerifyStatus.UnknownKeyId;

    /// <summary>
    /// Whether the answer above was verified end to end — which is the one and only thing that makes an "Offered" kind actionable.
    /// </summary>
    public bool Verified => Kind is LauncherCheckKind.Offered or LauncherCheckKind.NotNewer or LauncherCheckKind.NeedsNewerLauncher;

    /// <summary>The answer as one log line.</summary>
    public override string ToString() => $"{Kind} {Reason}{(Version == null ? "" : " " + Version)}";
}
