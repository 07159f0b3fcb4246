using System.Globalization;
using System.Text;

namespace Cymevo.Launcher.Diagnostics;

/// <summary>
/// The launcher's log file: one line per entry, UTC time and level first. When it passes
/// <see cref="MaxBytes"/> it is moved to <c>.old</c> (replacing the one before) and begun anew. A
/// line that cannot be written is dropped; logging never fails the launcher.
/// </summary>
public sealed class LauncherLogFile : ILauncherLog
{
    /// <summary>The file name in the launcher's per-user folder.</summary>
    public const string FileName = "launcher.log";

    private const long MaxBytes = 1024 * 1024;

    private readonly object _gate = new();
    private readonly string _path;

    public LauncherLogFile(string path)
    {
        _path = path;
    }

    public void Write(LauncherLogLevel level, string message)
    {
        var line = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
            + " " + level + " " + message.ReplaceLineEndings(" ") + Environment.NewLine;
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var info = new FileInfo(_path);
                if (info.Exists && info.Length > MaxBytes)
                {
                    File.Move(_path, _path + ".old", overwrite: true);
                }

                File.AppendAllText(_path, line, Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Dropped: the log is a record, not a duty.
            }
        }
    }
}
