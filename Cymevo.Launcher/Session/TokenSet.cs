namespace Cymevo.Launcher.Session;

/// <summary>
/// A grant the token endpoint issued. <see cref="RefreshToken"/> is the grant's one secret: it must
/// reach <see cref="SessionStore"/> whole or not at all. Callers pass it to no log line, and this
/// type's string form keeps it out.
/// </summary>
internal sealed class TokenSet
{
  /// <summary>The short-lived access token. The one credential that may travel in the <c>Authorization</c> header.</summary>
  public required string AccessToken { get; init; }

  /// <summary>The long-lived grant, rotating on every refresh. Never the access token.</summary>
  public required string RefreshToken { get; init; }

  /// <summary>When <see cref="AccessToken"/> stops being accepted, on this PC's clock.</summary>
  public required DateTimeOffset AccessTokenExpiresAt { get; init; }

  /// <summary>The grant's account id (<c>sub</c>), set on a fresh grant and <c>null</c> on a refreshed one.</summary>
  public string? Subject { get; init; }

  /// <summary>The account's email (<c>email</c>), set on a fresh grant and <c>null</c> on a refreshed one.</summary>
  public string? Email { get; init; }

  /// <inheritdoc/>
  public override string ToString() => "token set";
}
