using System.IO;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.Launcher.Installs;

/// <summary>
/// The same mutex and the same staging root as the helper and the integrity
/// gate, so "is someone working" is one answer everywhere.
/// </summary>
public sealed class UpdateHelperState : IUpdateHelperState
{
    /// <summary>The update helper's mutex.</summary>
    public const string ProductionMutexName = @"Global\valtelor.CymeVo.UpdateHelper";

    public UpdateHelperState(string mutexName, string stagingRoot)
    {
        MutexName = mutexName;
        StagingRoot = stagingRoot;
    }

    public string MutexName { get; }
    public string StagingRoot { get; }

    /// <summary>Open-only probe; a failed probe counts as held.</summary>
    public bool IsMutexHeld()
    {
        try
        {
            // This only opens the mutex and never creates or waits on it. Its mere existence means
            // a helper holds it.
            if (!Mutex.TryOpenExisting(MutexName, out var held))
                return false;
            // Only existence matters, so the handle is released at once.
            held.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // The mutex exists but cannot be opened, so it is counted as held.
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return true; // cannot be acquired — do not start a second updater
        }
    }

    /// <summary>
    /// Any payload work is interrupted if its directory still has a journal —
    /// including a VERIFIED one the helper found no reason to run. A torn or
    /// improper journal is also "present": it belongs to someone.
    /// </summary>
    public bool HasJournal()
    {
        try
        {
            if (!Directory.Exists(StagingRoot))
                return false;
            foreach (var dir in Directory.EnumerateDirectories(StagingRoot))
            {
                // Only UUID-named payload folders count. Other folders under the staging root are
                // ignored, even if they contain a journal.
                if (PayloadGrammar.IsUuid(Path.GetFileName(dir))
                    && File.Exists(Path.Combine(dir, UpdaterFileNames.Journal)))
                    return true;
            }
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A staging root that cannot be read counts as a journal, so the start is held back.
            return true; // cannot be checked; do not start an update on top of someone
        }
    }

    public static string DefaultStagingRoot()
        => BuildFlavour.StagingRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
}
