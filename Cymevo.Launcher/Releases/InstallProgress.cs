namespace Cymevo.Launcher.Releases;

/// <summary>
/// An installation's progress, for the screen.
/// </summary>
public sealed record InstallProgress(
    InstallStep Step, long BytesDone, long BytesTotal, int FilesDone,
    int FilesTotal, double? BytesPerSecond = null)
{
    /// <summary>
    /// The fraction done: of bytes when there are any, otherwise of files.
    /// </summary>
    public double Fraction
    {
        get
        {
            // The clamp keeps over-reports inside 0..1; 150 of 100 bytes reads as 1.
            if (BytesTotal > 0) { return Math.Clamp((double)BytesDone / BytesTotal, 0d, 1d); }

            if (FilesTotal > 0) { return Math.Clamp((double)FilesDone / FilesTotal, 0d, 1d); }

            // With nothing to count, only the Done step reads as complete.
            return Step == InstallStep.Done ? 1d : 0d;
        }
    }
}
