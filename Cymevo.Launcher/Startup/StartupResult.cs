using Cymevo.Launcher.Api;

namespace Cymevo.Launcher.Startup;

/// <summary>What opening the launcher ended in.</summary>
/// <param name="Kind">How it ended.</param>
/// <param name="Snapshot">What the screen shows. Present for <see cref="StartupKind.Ready"/>.</param>
/// <param name="Problem">What went wrong, e.g. the session file could not be read. <c>null</c> otherwise.</param>
public sealed record StartupResult(
    StartupKind Kind,
    LauncherSnapshot? Snapshot,
    ApiProblem? Problem = null)
{
  /// <inheritdoc/>
  public override string ToString() => Kind.ToString() + (Problem is null ? string.Empty : " " + Problem);
}
