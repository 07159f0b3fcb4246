/*
 * Provides shared do-nothing implementations for hosts without a launcher. The probe always
 * reports a failure, and the registration writes or removes nothing, returning an explanatory
 * message instead.
 */
using Cymevo.Licensing;

namespace Cymevo.Updater;

public static class LauncherProbes
{
    /// <summary>The host has no launcher; every probe fails.</summary>
    public static ILauncherProbe Unavailable { get; } = new NoProbe();

    private sealed class NoProbe : ILauncherProbe
    {
        public LauncherProbeResult Probe(VerifiedRelease release)
            => LauncherProbeResult.Fail("this host has no launcher probe");
    }
}

public static class LauncherRegistrations
{
    /// <summary>A host without a launcher has nothing to register.</summary>
    public static ILauncherRegistration None { get; } = new Nothing();

    private sealed class Nothing : ILauncherRegistration
    {
        public string Write(VerifiedRelease release)
            => "the launcher's registration is not handled by this host";

        public string Remove(string launcherDirectory)
            => "the launcher's registration is not handled by this host";
    }
}
