using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.UpdateHelper;

/// <summary>
/// CymeVoUpdateHelper.exe, the elevated helper the launcher starts from its own folder. It takes one
/// verb and its values, the contract of the launcher's ElevatedUpdateHelperRunner, plus the launcher's uninstall:
/// <list type="bullet">
/// <item><c>apply "&lt;job path&gt;" &lt;launcher pid&gt;</c>: applies a CymeVo job; the launcher waits.</item>
/// <item><c>self-update "&lt;job path&gt;" &lt;launcher pid&gt;</c>: waits for the launcher to end, applies
/// its job and starts the launcher again with <c>--after-self-update &lt;outcome&gt;</c>.</item>
/// <item><c>recover</c>: finishes or rolls back interrupted work under the staging root; the launcher waits.</item>
/// <item><c>recover &lt;launcher pid&gt;</c>: the same handed over: waits for the launcher to end, recovers
/// and starts the launcher again with <c>--after-self-update &lt;outcome&gt;</c>.</item>
/// <item><c>uninstall</c>: removes the launcher; the command line of its Windows uninstall entry.</item>
/// </list>
/// It prints one line, the outcome's name and its message, and ends with the outcome as its exit code.
/// </summary>
internal static class Program
{
    /// <summary>The helper's mutex, the name the launcher's UpdateHelperState.ProductionMutexName reads.</summary>
    internal const string MutexName = @"Global\valtelor.CymeVo.UpdateHelper";

    /// <summary>The verb of the launcher's uninstall entry.</summary>
    internal const string UninstallVerb = "uninstall";

    /// <summary>How long a self-update waits for the launcher that handed over to end.</summary>
    private static readonly TimeSpan HandOverWait = TimeSpan.FromMinutes(1);

    // Off Windows there is no Program Files folder; the engine answers "Windows only" there and
    // touches nothing, so any absolute folder serves.
    public static int Main(string[] args) => Run(args,
        OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : Path.GetTempPath(),
        Console.Out);

    /// <summary>Runs one command line against the installation under <paramref name="programFiles"/>.</summary>
    internal static int Run(IReadOnlyList<string> args, string programFiles, TextWriter output)
    {
        var (outcome, message) = Execute(args, programFiles);
        output.WriteLine(outcome.ContractName() + ": " + message);
        return outcome.ExitCode();
    }

    private static (HelperOutcome, string) Execute(IReadOnlyList<string> args, string programFiles)
    {
        var verb = args.Count > 0 ? args[0] : string.Empty;
        var pid = 0;
        var taken = verb switch
        {
            "apply" or "self-update" => args.Count == 3 && IsPid(args[2], out pid),
            "recover" => args.Count == 1 || (args.Count == 2 && IsPid(args[1], out pid)),
            UninstallVerb => args.Count == 1,
            _ => false,
        };
        if (!taken)
        {
            return (HelperOutcome.BadJob, "the helper takes: apply|self-update \"<job path>\" <launcher pid>, recover [<launcher pid>], uninstall");
        }

        // The launcher reads this mutex to know that a helper works; a second helper stays out.
        using var mutex = new Mutex(true, MutexName, out var owned);
        if (!owned)
        {
            return (HelperOutcome.Busy, "another update helper runs");
        }

        try
        {
            var (updater, launcherDirectory) = ForThisPc(programFiles);
            switch (verb)
            {
                case "recover" when pid == 0:
                    var report = updater.Recover();
                    return (report.Outcome, report.Message);
                case "recover":
                    WaitForEnd(pid);
                    report = updater.Recover();
                    return (report.Outcome, report.Message + StartLauncherAgain(launcherDirectory, report.Outcome));
                case UninstallVerb:
                    return Of(updater.UninstallLauncher());
                case "apply":
                    var job = JobFile.Read(args[1], selfUpdate: false, out var problem);
                    if (job is null) return (HelperOutcome.BadJob, problem);
                    return Of(updater.Apply(job));
                default:
                    WaitForEnd(pid);
                    var launcherJob = JobFile.Read(args[1], selfUpdate: true, out problem);
                    var (outcome, message) = launcherJob is null ? (HelperOutcome.BadJob, problem) : Of(updater.Apply(launcherJob));
                    return (outcome, message + StartLauncherAgain(launcherDirectory, outcome));
            }
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// The updater for this PC, with the places the launcher's BuildFlavour names (CymeVoRoot, LauncherDirectory,
    /// StagingRoot under Program Files), repeated here so that the helper does not reference the launcher.
    /// </summary>
    private static (Cymevo.Updater.Updater Updater, string LauncherDirectory) ForThisPc(string programFiles)
    {
        var root = Path.Combine(programFiles, "CymeVo");
        var locations = new InstallLocations(root, Path.Combine(root, "Launcher"));
        // No key material ships (the launcher's KeyTrust): a build trusts no key of its own, and the launcher
        // hands its environment no development folder, so no test key counts either.
        var options = new UpdaterOptions(Path.Combine(root, ".staging"), locations, new TrustedKeySet([]), false)
        {
            HelperImagePath = Environment.ProcessPath,
        };
        var entries = OperatingSystem.IsWindows() ? new UninstallEntries() : null;
        var updater = new Cymevo.Updater.Updater(options, new OtherProcesses(), null, entries, new LauncherProbe(), entries);
        return (updater, locations.LauncherDirectory);
    }

    private static (HelperOutcome, string) Of(UpdateResult result) => (result.Outcome, result.Message);

    private static bool IsPid(string text, out int pid) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out pid) && pid > 0;

    /// <summary>Waits for the launcher that handed over; one still running after the wait is left to
    /// the engine's own check of the launcher folder.</summary>
    private static void WaitForEnd(int pid)
    {
        try
        {
            using var launcher = Process.GetProcessById(pid);
            launcher.WaitForExit(HandOverWait);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // It has already ended.
        }
    }

    /// <summary>The launcher again, told the self-update's outcome (the launcher's LauncherArguments.AfterSelfUpdateSwitch).</summary>
    private static string StartLauncherAgain(string launcherDirectory, HelperOutcome outcome)
    {
        try
        {
            using var launcher = LauncherProcess.Start(Path.Combine(launcherDirectory, LauncherReleaseRules.ProgramFile), false,
                "--after-self-update", outcome.ContractName());
            return "; the launcher was started again";
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            return "; the launcher could not be started again (" + e.GetType().Name + ")";
        }
    }
}

/// <summary>
/// The job file the launcher's UpdateJobFile writes, read into an <see cref="UpdateJob"/>: release_id,
/// manifest_path, signature_path, cache_dir, optionally replace_classic and remove (at most
/// <see cref="UpdateJob.MaxRemovals"/> entries of release_id, manifest_path, signature_path). Every
/// path is held to <see cref="JobPath"/>, since the jobs folder is writable by the user.
/// </summary>
internal static class JobFile
{
    /// <summary>The job, or null with <paramref name="problem"/> saying why it was refused.</summary>
    internal static UpdateJob? Read(string path, bool selfUpdate, out string problem)
    {
        problem = string.Empty;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(Checked(path, "job path")));
            var job = document.RootElement;
            var releaseId = Text(job, "release_id");
            var manifest = File.ReadAllBytes(Checked(Text(job, "manifest_path"), "manifest_path"));
            var signature = File.ReadAllBytes(Checked(Text(job, "signature_path"), "signature_path"));
            var cache = Checked(Text(job, "cache_dir"), "cache_dir");
            if (selfUpdate)
            {
                return UpdateJob.ForLauncherSelfUpdate(releaseId, manifest, signature, cache);
            }

            var removals = job.TryGetProperty("remove", out var list) ? list.EnumerateArray().ToList() : [];
            if (removals.Count > UpdateJob.MaxRemovals)
            {
                throw new InvalidDataException($"the job names more than {UpdateJob.MaxRemovals} installations for removal");
            }

            // A job names no edition; the release id alone says which release is meant.
            return new UpdateJob(new ReleaseRequest("cymevo", releaseId, null), manifest, signature, cache)
            {
                ReplaceClassic = job.TryGetProperty("replace_classic", out var replace) && replace.GetBoolean(),
                Removals = [.. removals.Select(Removal)],
            };
        }
        catch (Exception e) when (e is InvalidDataException or JsonException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            problem = e is InvalidDataException ? e.Message : "the job cannot be read (" + e.GetType().Name + ")";
            return null;
        }
    }

    /// <summary>A removal whose copies cannot be read is handed on as such, for the engine to keep.</summary>
    private static InstallationRemoval Removal(JsonElement entry)
    {
        var releaseId = Text(entry, "release_id");
        var manifest = Checked(Text(entry, "manifest_path"), "removal's manifest_path");
        var signature = Checked(Text(entry, "signature_path"), "removal's signature_path");
        try
        {
            return new InstallationRemoval(releaseId, File.ReadAllBytes(manifest), File.ReadAllBytes(signature));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return InstallationRemoval.Unreadable(releaseId, "its manifest copies cannot be read (" + e.GetType().Name + ")");
        }
    }

    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : throw new InvalidDataException("the job's " + name + " is missing or not text");

    private static string Checked(string path, string name) =>
        JobPath.Problem(path) is { } reason ? throw new InvalidDataException("the " + name + " " + reason) : path;
}
