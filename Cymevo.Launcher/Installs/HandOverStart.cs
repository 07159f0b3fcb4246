namespace Cymevo.Launcher.Installs;

/// <summary>What handing a job to the elevated helper came to (platform_update.md section 5.10).</summary>
public enum HandOverStart
{
    /// <summary>The helper is started and waiting for this process to exit.</summary>
    Started,
    /// <summary>The user answered the elevation prompt with no.</summary>
    Declined,
    /// <summary>The helper, the signature over it, or the signing key is missing.</summary>
    HelperMissing,
    /// <summary>The helper could not be started for another reason.</summary>
    Failed,
}
