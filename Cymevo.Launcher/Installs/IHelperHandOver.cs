namespace Cymevo.Launcher.Installs;

/// <summary>Hands a job to the elevated helper without waiting for it (platform_update.md section 5.10).</summary>
public interface IHelperHandOver
{
    /// <summary>Returns once the helper has been started or the elevation prompt has been declined.</summary>
    HandOverStart StartWithoutWaiting(string helperPath, string arguments);
}
