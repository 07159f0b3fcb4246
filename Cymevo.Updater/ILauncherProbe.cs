namespace Cymevo.Updater;

/// <summary>
/// A newly installed release's own probe (seam): whether the release proves that it starts.
/// </summary>
public interface ILauncherProbe
{
    /// <returns>The probe's verdict and its detail.</returns>
    LauncherProbeResult Probe(VerifiedRelease release);
}
