/*
 * Checks ReleaseVerification.Verify and InstalledRelease.TryLoad against manifests signed by
 * TestReleases. A verified release carries the folder it installs into, chosen by the request. A
 * cymevo request maps to the year-and-edition folder under the CymeVo root, and a launcher request
 * maps to the launcher folder. Manifests whose product, release id, edition or install subfolder
 * don't fit the request are refused as bad manifests. Key and signature failures come back as bad
 * signatures, with a manifest status naming the cause.
 */
using Xunit;
using Cymevo.Licensing;

namespace Cymevo.Updater.Tests;

public sealed class ReleaseVerificationTests : IDisposable
{
    private static readonly Dictionary<string, string> Files = new() { ["bin/app.exe"] = "app" };
    private readonly TestReleases _releases = new();

    public void Dispose() => _releases.Dispose();

    [Fact]
    public void A_signed_release_verifies_into_its_install_folder()
    {
        var result = _releases.Verify(_releases.Sign(Files), ReleaseRequest.ForCymeVo(TestReleases.Id, TestReleases.Edition));

        Assert.Equal(HelperOutcome.Ok, result.Outcome);
        Assert.Equal(_releases.InstallDirectory, result.Release!.InstallDirectory);
        Assert.Equal(TestReleases.KeyId, result.Release.KeyId);
    }

    [Fact]
    public void A_launcher_release_goes_into_the_launcher_folder()
    {
        var signed = _releases.Sign(Files, product: "launcher", edition: null, year: null, subdir: null);

        var result = _releases.Verify(signed, ReleaseRequest.ForLauncher(TestReleases.Id));

        Assert.Equal(_releases.Locations.LauncherDirectory, result.Release!.InstallDirectory);
    }

    [Theory]
    [InlineData("launcher", TestReleases.Id, TestReleases.Edition, "2024/" + TestReleases.Edition)]
    [InlineData("cymevo", TestReleases.OtherId, TestReleases.Edition, "2024/" + TestReleases.Edition)]
    [InlineData("cymevo", TestReleases.Id, LicenseEditions.Student, "2024/" + LicenseEditions.Student)]
    [InlineData("cymevo", TestReleases.Id, TestReleases.Edition, "2024/../../x")]
    [InlineData("cymevo", TestReleases.Id, "NoSuchEdition", "2024/NoSuchEdition")]
    public void A_manifest_that_does_not_fit_the_request_is_refused(string requestedProduct, string releaseId, string edition, string subdir)
    {
        // Each row breaks one rule: a launcher request for a cymevo manifest, another release id,
        // a Student edition against a Professional request, a subfolder climbing out of the root,
        // and an unknown edition.
        var signed = _releases.Sign(Files, releaseId: releaseId, edition: edition, subdir: subdir);
        var request = requestedProduct == "launcher" ? ReleaseRequest.ForLauncher(TestReleases.Id)
            : ReleaseRequest.ForCymeVo(TestReleases.Id, TestReleases.Edition);

        var result = _releases.Verify(signed, request);

        Assert.Equal(HelperOutcome.BadManifest, result.Outcome);
        Assert.Null(result.Release);
    }

    [Fact]
    public void A_test_key_counts_only_where_test_keys_are_allowed_and_a_changed_byte_never()
    {
        var signed = _releases.Sign(Files);
        var request = ReleaseRequest.ForCymeVo(TestReleases.Id, TestReleases.Edition);

        // With test keys disallowed the same key id is unknown; after one manifest byte near its
        // end is flipped, the signature fails even with test keys allowed.
        var untrusted = _releases.Verify(signed, request, allowTestKeys: false);
        signed.Manifest[^2] ^= 0x01;
        var changed = _releases.Verify(signed, request);

        Assert.Equal((HelperOutcome.BadSignature, ManifestVerifyStatus.UnknownKeyId), (untrusted.Outcome, untrusted.ManifestStatus));
        Assert.Equal((HelperOutcome.BadSignature, ManifestVerifyStatus.SignatureInvalid), (changed.Outcome, changed.ManifestStatus));
    }

    [Fact]
    public void An_installed_release_loads_only_from_its_own_folder()
    {
        var installed = _releases.Install(Files);
        var elsewhere = Path.Combine(_releases.Root, "copy");
        Directory.CreateDirectory(elsewhere);
        foreach (var name in new[] { UpdaterFileNames.InstalledManifest, UpdaterFileNames.InstalledSignature })
        {
            File.Copy(Path.Combine(installed.InstallDirectory, name), Path.Combine(elsewhere, name));
        }

        // A trailing separator on the folder path still loads. Loading without test keys returns
        // null, and so do identical manifest and signature copies placed in a folder the release
        // doesn't install into.
        var loaded = InstalledRelease.TryLoad(installed.InstallDirectory + Path.DirectorySeparatorChar, _releases.Keys, true, _releases.Locations);

        Assert.Equal(TestReleases.Id, loaded!.Manifest.ReleaseId);
        Assert.Null(InstalledRelease.TryLoad(installed.InstallDirectory, _releases.Keys, false, _releases.Locations));
        Assert.Null(InstalledRelease.TryLoad(elsewhere, _releases.Keys, true, _releases.Locations));
    }
}
