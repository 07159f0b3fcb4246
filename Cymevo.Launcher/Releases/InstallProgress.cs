namespace Cymevo.Launcher.Releases;

/// <summary>
/// Der Fortschritt einer Installation an die Oberfläche.
/// </summary>
public sealed record InstallProgress(
    InstallStep Step, long BytesDone, long BytesTotal, int FilesDone,
    int FilesTotal, double? BytesPerSecond = null)
{
    /// <summary>
    /// Verhältnis der fertigen Mengen – BYTES, wenn welche da sind, sonst DATEIEN.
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
