using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Licenses;
using Cymevo.Updater;

namespace Cymevo.Launcher.Releases;

/// <summary>Fetches object URLs from the licence endpoint of the releases API.</summary>
internal sealed class LicensedObjectUrls(LauncherApiClient api, string releaseId, string licenseId) : IObjectUrlSource
{
    /// <summary>
    /// The release and licence are fixed when the source is made. Each call asks only for the given
    /// objects, and the API's result is returned as it is.
    /// </summary>
    public Task<ApiResult<IReadOnlyList<DownloadUrl>>> GetAsync(IReadOnlyList<string> objects, CancellationToken cancellationToken) =>
        api.GetDownloadUrlsAsync(releaseId, licenseId, objects, null, cancellationToken);
}

/// <summary>Everything a <see cref="ReleaseInstaller"/> is wired to in production.</summary>
internal sealed class InstallerSettings
{
    /// <summary>The key that signed the release manifests.</summary>
    public required KeyTrust ReleaseTrust { get; init; }

    /// <summary>The per-architecture install root and data folder.</summary>
    public required InstallLocations Locations { get; init; }

    /// <summary>The folder jobs and the output log live in.</summary>
    public required string JobsFolder { get; init; }

    /// <summary>Records what is being installed, and removals.</summary>
    public required IUpdateHelperState Helper { get; init; }

    /// <summary>Starts the update helper.</summary>
    public required IUpdateHelperRunner Runner { get; init; }

    /// <summary>Whether any installation of this build is running, here or elsewhere.</summary>
    public required IRunningInstallationCheck RunningCheck { get; init; }

    /// <summary>The amount of free space on the volume a folder is on, or <c>null</c>.</summary>
    public required System.Func<string, System.Nullable<long>> FreeSpace { get; init; }

    /// <summary>The installed launcher, written into the record of what is being installed.</summary>
    public required string LauncherVersion { get; init; }

    /// <summary>This process, for the lock's error message.</summary>
    public required int ProcessId { get; init; }

    /// <summary>The clock.</summary>
    public required System.TimeProvider Time { get; init; }

    /// <summary>The launcher's log.</summary>
    public required ILauncherLog Log { get; init; }

    /// <summary>
    /// The installations uninstalled when an update deprecates them; none by default.
    /// </summary>
    public System.Func<string, int, IReadOnlyList<RemovableInstallation>> Removals { get; init; } = (_, _) => Array.Empty<RemovableInstallation>();

    /// <summary>How many objects are downloaded and decompressed at once.</summary>
    public int Parallelism { get; init; } = 4;
}
