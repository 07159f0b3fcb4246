namespace Cymevo.Updater;

/// <summary>
/// The launcher's own uninstall registration.
/// </summary>
/// <remarks>
/// This contact is the one narrow seam for it; the engine itself never touches the registry.
/// </remarks>
public interface ILauncherRegistration
{
    /// <summary>
    /// Writes the registration from the verified release.
    /// </summary>
    /// <returns>A short summary.</returns>
    string Write(VerifiedRelease release);

    /// <summary>
    /// Deletes the registration again.
    /// </summary>
    /// <returns>A short summary.</returns>
    string Remove(string launcherDirectory);
}
