namespace Cymevo.Updater;

/// <summary>
/// A classic installation's own setup registration.
/// </summary>
/// <remarks>
/// The registry contact stays a narrow seam parallel to <see cref="ILauncherRegistration"/>,
/// so the engine never opens a registry key itself.
/// </remarks>
public interface IClassicRegistration
{
    /// <summary>
    /// Deletes a replaced classic product's leftover registration.
    /// </summary>
    /// <returns>
    /// A short summary, or the reason the leftovers could not be removed.
    /// </returns>
    string RemoveLeftovers(ClassicProduct product, string installDirectory);
}
