using Cymevo.Launcher.Api;

namespace Cymevo.Launcher.Startup;

/// <summary>What the launcher shows: one account on this PC.</summary>
/// <param name="Email">The account's email address. Never null.</param>
/// <param name="PcName">This PC's name. Never null.</param>
/// <param name="Now">What "now" means on this screen.</param>
/// <param name="CheckedAt">When the list was last fetched from the server, <c>null</c> when never.</param>
/// <param name="Offline">Nothing to contact the server, or the server unreachable. None otherwise.</param>
/// <param name="ListProblem">What went wrong fetching the list, <c>null</c> when it was read.</param>
/// <param name="ClockSkew">How far this PC's clock runs off the server's, <c>null</c> when there is no baseline.</param>
/// <param name="ServerTime">The server's "now" as this PC received it, <c>null</c> when there is no baseline.</param>
/// <param name="FingerprintUnavailable">This PC could not be identified: renewal and offline use are off.</param>
/// <param name="Licenses">One view per license, ordered.</param>
public sealed record LauncherSnapshot
{
  /// <inheritdoc cref="LauncherSnapshot"/>
  public required string Email { get; init; }

  /// <inheritdoc cref="LauncherSnapshot"/>
  public required string PcName { get; init; }

  /// <inheritdoc cref="LauncherSnapshot"/>
  public required DateTimeOffset Now { get; init; }

  /// <inheritdoc cref="LauncherSnapshot"/>
  public DateTimeOffset? CheckedAt { get; init; }

  /// <inheritdoc cref="LauncherSnapshot"/>
  public required OfflineReason Offline { get; init; }

  /// <inheritdoc cref="LauncherSnapshot"/>
  public ApiProblem? ListProblem { get; init; }

  /// <inheritdoc cref="LauncherSnapshot"/>
  public TimeSpan? ClockSkew { get; init; }

  /// <inheritdoc cref="LauncherSnapshot"/>
  public DateTimeOffset? ServerTime { get; init; }

  /// <inheritdoc cref="LauncherSnapshot"/>
  public bool FingerprintUnavailable { get; init; }

  /// <inheritdoc cref="LauncherSnapshot"/>
  public required IReadOnlyList<LicenseView> Licenses { get; init; }

  /// <summary>True when the list on screen is the server's current answer.</summary>
  public bool IsOnline => Offline == OfflineReason.None;
}
