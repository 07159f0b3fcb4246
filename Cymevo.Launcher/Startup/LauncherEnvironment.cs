using System.IO;
using System.Net.Http;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Http;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Releases;
using Cymevo.Launcher.Session;
using Cymevo.Updater;

namespace Cymevo.Launcher.Startup;

/// <summary>
/// Everything the flow needs from the outside world, assembled once with the real objects and replaced
/// wholesale in the tests.
/// </summary>
public sealed class LauncherEnvironment
{
    public required LauncherOptions Options { get; init; }
    public required HttpMessageHandler Handler { get; init; }
    public HttpMessageHandler? DownloadHandler { get; init; }

    /// <summary>Where sessions, cache and preferences live.</summary>
    public required string SessionFolder { get; init; }
    /// <summary>
    /// Unless set, both folders follow SessionFolder on every read. A session folder of C:\S gives
    /// C:\S\cache and C:\S\jobs.
    /// </summary>
    public string CacheFolder { get => _cacheFolder ?? Path.Combine(SessionFolder, "cache"); init => _cacheFolder = value; }
    public string JobsFolder { get => _jobsFolder ?? Path.Combine(SessionFolder, "jobs"); init => _jobsFolder = value; }

    public required string LicenseFolder { get; init; }
    public required IFingerprintSource Fingerprint { get; init; }
    public required string MachineName { get; init; }

    public required KeyTrust LicenseTrust { get; init; }
    public required KeyTrust ReleaseTrust { get; init; }

    public required InstallLocations Locations { get; init; }
    public required IInstallScanner Installs { get; init; }

    /// <summary>This launcher's folder - by default the launcher directory of the install locations.</summary>
    public string LauncherFolder { get => _launcherFolder ?? Locations.LauncherDirectory; init => _launcherFolder = value; }

    /// <summary>The staging folder passed on for updates. Defaulted from the launcher's folder (sibling
    /// <c>.staging</c>); overridden in the tests.</summary>
    public string StagingRoot
    {
        // The default is a sibling of the launcher folder, so C:\P\Launcher gives C:\P\.staging. A
        // drive root has no parent, so there it falls back to a .staging folder inside the root
        // itself.
        get => _stagingRoot ?? Path.Combine(Path.GetDirectoryName(LauncherFolder) ?? LauncherFolder, ".staging");
        init => _stagingRoot = value;
    }
    public required IUpdateHelperState Helper { get; init; }
    public required IUpdateHelperRunner HelperRunner { get; init; }
    public required IHelperHandOver HandOver { get; init; }
    public required ICymeVoProcessStarter Starter { get; init; }

    /// <summary>
    /// Without an injected store, each read builds a new PreferencesStore over SessionFolder, so
    /// two reads never return the same instance.
    /// </summary>
    public PreferencesStore Preferences { get => _preferences ?? new PreferencesStore(SessionFolder); init => _preferences = value; }

    /// <summary>
    /// The real wiring for this PC: the install paths, the machine's name, the Windows fingerprint,
    /// the production transport, the two verification keys of this build and the elevated update helper.
    /// </summary>
    public static LauncherEnvironment ForThisPc(
        LauncherOptions options,
        ILauncherLog log,
        string launcherDirectory,
        string? developmentFolder,
        Cymevo.Launcher.SelfUpdate.LauncherArguments? arguments = null)
    {
        // 32-bit code cannot reach the 64-bit registry view - a clear error instead of a wrong "already installed".
        if (!Environment.Is64BitProcess)
            throw new PlatformNotSupportedException("The launcher runs only as a 64-bit process.");

        // The 64-bit check above means this is the 64-bit Program Files folder.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var launcherFolder = BuildFlavour.LauncherDirectory(programFiles);
        var locations = new InstallLocations(BuildFlavour.CymeVoRoot(programFiles), launcherFolder);
        // Built once, so that ReleaseTrust and the install scanner check releases against the same
        // keys.
        var releaseTrust = KeyTrust.ReleaseKeysOfThisBuild(developmentFolder, log);
        // One runner fills both the HelperRunner and HandOver roles, so both are the same object.
        var helperRunner = new ElevatedUpdateHelperRunner(launcherDirectory);
        // The helper state and StagingRoot both use UpdateHelperState.DefaultStagingRoot(), so the
        // sibling .staging default applies only to environments not built here. The Global\ prefix
        // makes the helper's name visible across all sign-in sessions, unlike the Local\ session
        // lock.
        return new LauncherEnvironment
        {
            Options = options,
            Handler = ApiTransport.CreateProductionHandler(),
            Log = log,
            SessionFolder = SessionStore.DefaultFolder(),
            LicenseFolder = LicenseFileStore.DefaultFolder(),
            Fingerprint = new WindowsFingerprintSource(),
            MachineName = Environment.MachineName,
            LicenseTrust = KeyTrust.LicenseKeysOfThisBuild(developmentFolder, log),
            ReleaseTrust = releaseTrust,
            Locations = locations,
            Installs = new InstallScanner(locations, releaseTrust, log),
            Helper = new UpdateHelperState(UpdateHelperState.ProductionMutexName, UpdateHelperState.DefaultStagingRoot()),
            HelperRunner = helperRunner,
            HandOver = helperRunner,
            Starter = new CymeVoProcessStarter(),
            Arguments = arguments ?? Cymevo.Launcher.SelfUpdate.LauncherArguments.None,
            LauncherFolder = launcherFolder,
            StagingRoot = UpdateHelperState.DefaultStagingRoot(),
        };
    }

    /// <summary>
    /// A null field means the matching property derives its value from other properties on each
    /// read.
    /// </summary>
    private readonly string? _cacheFolder;
    private readonly string? _jobsFolder;
    private readonly string? _launcherFolder;
    private readonly string? _stagingRoot;
    private readonly PreferencesStore? _preferences;

    /// <summary>The cache's own share of the free space: 4 GiB.</summary>
    public long CacheLimitBytes { get; init; } = ReleaseCache.DefaultLimitBytes;

    /// <summary>Free space on the cache's drive, or <c>null</c> when it cannot be read.</summary>
    public Func<string, long?> FreeSpace { get; init; } = FreeBytes;

    /// <summary>The cross-process file for the status readers. Replaced in tests.</summary>
    public string LicenseStatusPath { get; init; } = LicenseStatusFile.DefaultPath();

    /// <summary>This process's id, published with the status file.</summary>
    public int ProcessId { get; init; } = Environment.ProcessId;

    /// <summary>Whether a local development server is acceptable (debug builds only).</summary>
    public bool AllowLoopbackHttp { get; init; } = LauncherBuild.IsDebug;

    /// <summary>One API call's deadline - far less than the default 100 s.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public System.TimeProvider Time { get; init; } = System.TimeProvider.System;
    public IRandomSource Random { get; init; } = SharedRandomSource.Instance;
    public ILauncherLog Log { get; init; } = NullLauncherLog.Instance;

    /// <summary>The local mutex that keeps two launchers from refreshing the same session at once.</summary>
    public string SessionLockName { get; init; } = AccountSession.ProductionLockName;

    /// <summary>How long launching CymeVo waits for the application to appear. Replaced in tests.</summary>
    public TimeSpan CymeVoWindowWait { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>How a running installation is detected. Replaced in tests.</summary>
    public IRunningInstallationCheck RunningCheck { get; init; } = new ProcessImageCheck();

    /// <summary>The command line this launcher was started with.</summary>
    public Cymevo.Launcher.SelfUpdate.LauncherArguments Arguments { get; init; } = Cymevo.Launcher.SelfUpdate.LauncherArguments.None;

    /// <summary>The path of the exe this process runs from. Replaced in the tests, which run in a host process.</summary>
    public string OwnImagePath { get; init; } = Environment.ProcessPath ?? string.Empty;

    /// <summary>Whether this is a Release build.</summary>
    public bool IsReleaseBuild { get; init; } = !LauncherBuild.IsDebug;

    /// <summary>
    /// Null stands for unknown free space. Exceptions other than I/O, access and argument errors
    /// still propagate.
    /// </summary>
    private static long? FreeBytes(string path)
    {
        try
        {
            // GetFullPath first resolves a relative path against the current directory, so
            // GetPathRoot can still find its drive.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
