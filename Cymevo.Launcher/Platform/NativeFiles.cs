namespace Cymevo.Launcher.Platform;

/// <summary>The launcher's own file moves.</summary>
public static class NativeFiles
{
    /// <summary>
    /// Moves a fully written temporary file over <paramref name="destination"/> in one step (on
    /// Windows a MoveFileEx with replace), so a reader sees the old file or the new one, never half
    /// of either. False when the move failed; the temporary file is then removed.
    /// </summary>
    public static bool Replace(string source, string destination)
    {
        try
        {
            File.Move(source, destination, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(source); }
            catch (Exception again) when (again is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }
}
