namespace Cymevo.Launcher.Releases;

/// <summary>The action an offer shows (install_update.md section 3.3).</summary>
public enum OfferKind
{
    /// <summary>
    /// None is zero, so a default offer shows no action.
    /// </summary>
    None,
    Install,
    Update,
}
