/*
 * Tests release-manifest checks with an RSA key made on each run. Manifests are built as UTF-8
 * JSON, signed with SHA-256 PKCS#1, and wrapped in a ManifestSignatureEnvelope.
 * ReleaseManifestVerifier then checks the key id, the envelope, the signature over the exact
 * bytes, the parse and the rules. Other tests call ReleaseManifestValidator and ManifestPathRules
 * directly with launcher fields and file paths.
 */
using System.Security.Cryptography;
using System.Text;
using Cymevo.Licensing;
using Xunit;

namespace Cymevo.Licensing.Tests;

// The release key is made here, named test-, and is trusted only where allowTestKeys is true.
public class ReleaseManifestTests
{
    private const string KeyId = "test-release";
    /// <summary>
    /// Static, so one key signs for every test in the class; only its public half goes into the
    /// trusted set.
    /// </summary>
    private static readonly RSA _rsa = RSA.Create(2048);
    private static readonly TrustedKeySet _keys = new([new TrustedKey(KeyId, _rsa.ExportParameters(false).Modulus!, _rsa.ExportParameters(false).Exponent!)]);

    private static byte[] Manifest(string files = "{\"path\":\"bin/CymeVo.exe\",\"size\":10,\"sha256\":\"" + Sha + "\",\"object\":\"o1\",\"object_size\":7}") =>
        Encoding.UTF8.GetBytes("{\"product\":\"cymevo\",\"release_id\":\"01890a5d-ac96-774b-bcce-b302099a8057\",\"version\":\"2025.1\"," +
            "\"edition\":\"Student\",\"year\":2025,\"install_subdir\":\"2025/Student\",\"release_date\":\"2025-03-01\"," +
            "\"rule_date\":\"2025-02-01\",\"min_launcher_version\":\"1.2.0\",\"entry\":\"CymeVo.exe\",\"files\":[" + files + "]}");

    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The envelope labels this algorithm RS256, and the case test below depends on that name.
    /// </summary>
    private static byte[] Sign(byte[] manifest) =>
        ManifestSignatureEnvelope.Build(KeyId, _rsa.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    [Fact]
    public void VerifiesASignedManifestWithATestKeyOnlyWhereTestKeysAreAllowed()
    {
        byte[] manifest = Manifest();
        byte[] signature = Sign(manifest);

        ManifestVerifyResult result = ReleaseManifestVerifier.Verify(manifest, signature, _keys, allowTestKeys: true);

        Assert.True(result.IsValid, string.Join("; ", result.Errors));
        Assert.Equal(KeyId, result.KeyId);
        Assert.Equal("Student", result.Manifest.Edition);
        Assert.Equal(2025, result.Manifest.Year);
        Assert.Equal("2025-02-01", result.Manifest.RuleDateValue.ToString());
        Assert.Equal("o1", Assert.Single(result.Manifest.Files).Object);
        // The same valid pair fails with UnknownKeyId when test keys are not allowed, because the
        // key id is test-prefixed.
        Assert.Equal(ManifestVerifyStatus.UnknownKeyId, ReleaseManifestVerifier.Verify(manifest, signature, _keys, allowTestKeys: false).Status);
    }

    [Fact]
    public void RefusesWhatTheSignatureDoesNotCover()
    {
        byte[] manifest = Manifest();
        byte[] signature = Sign(manifest);
        byte[] changed = (byte[])manifest.Clone();
        // Flips the low bit of the byte just before the closing brace, so the signed bytes no
        // longer match.
        changed[^2] ^= 1;

        Assert.Equal(ManifestVerifyStatus.SignatureInvalid, ReleaseManifestVerifier.Verify(changed, signature, _keys, true).Status);
        // 255 bytes is one short of the length a 2048-bit key's signature needs.
        Assert.Equal(ManifestVerifyStatus.SignatureLengthInvalid,
            ReleaseManifestVerifier.Verify(manifest, ManifestSignatureEnvelope.Build(KeyId, new byte[255]), _keys, true).Status);
        Assert.Equal(ManifestVerifyStatus.AlgorithmNotAllowed,
            ReleaseManifestVerifier.Verify(manifest, Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signature).Replace("RS256", "rs256")), _keys, true).Status);
        // An envelope that has an algorithm but no key id or signature is malformed.
        Assert.Equal(ManifestVerifyStatus.SignatureFileMalformed, ReleaseManifestVerifier.Verify(manifest, "{\"alg\":\"RS256\"}"u8.ToArray(), _keys, true).Status);
    }

    /// <summary>
    /// Every row is signed correctly, so only parsing or the rules can fail it. A size written as
    /// text fails the parse. A '..' segment, a negative size, and two paths that differ only in
    /// case (reported as twice) break the rules.
    /// </summary>
    [Theory]
    [InlineData("{\"path\":\"a\",\"size\":\"10\",\"sha256\":\"" + Sha + "\",\"object\":\"o\",\"object_size\":1}", ManifestVerifyStatus.ManifestMalformed, "size")]
    [InlineData("{\"path\":\"../a\",\"size\":1,\"sha256\":\"" + Sha + "\",\"object\":\"o\",\"object_size\":1}", ManifestVerifyStatus.RulesViolated, "'..'")]
    [InlineData("{\"path\":\"A\",\"size\":1,\"sha256\":\"" + Sha + "\",\"object\":\"o\",\"object_size\":1},{\"path\":\"a\",\"size\":1,\"sha256\":\"" + Sha + "\",\"object\":\"o\",\"object_size\":1}",
        ManifestVerifyStatus.RulesViolated, "twice")]
    [InlineData("{\"path\":\"a\",\"size\":-1,\"sha256\":\"" + Sha + "\",\"object\":\"o\",\"object_size\":1}", ManifestVerifyStatus.RulesViolated, "negative")]
    public void SignedManifestsStillMeetTheParserAndTheRules(string files, ManifestVerifyStatus status, string error)
    {
        byte[] manifest = Manifest(files);

        ManifestVerifyResult result = ReleaseManifestVerifier.Verify(manifest, Sign(manifest), _keys, true);

        Assert.Equal(status, result.Status);
        Assert.Contains(result.Errors, e => e.Contains(error));
    }

    [Fact]
    public void LauncherReleaseHasNoEditionAndAThreePartVersion()
    {
        ReleaseManifest launcher = new()
        {
            Product = "launcher", ReleaseId = "01890a5d-ac96-774b-bcce-b302099a8057", Version = "1.2", Edition = "Student", Files = [],
        };

        IReadOnlyList<string> errors = ReleaseManifestValidator.Validate(launcher);

        // Two errors are expected: an edition on a launcher release, and a version of two parts
        // instead of three.
        Assert.Equal(2, errors.Count);
    }

    /// <summary>
    /// The rejected paths are empty, contain backslashes, have empty or '.' segments, end in a dot,
    /// use the device name con, or are Install.Manifest.json itself.
    /// </summary>
    [Theory]
    [InlineData("bin/x64/a.dll", true)]
    [InlineData("", false)]
    [InlineData("bin\\a.dll", false)]
    [InlineData("a//b", false)]
    [InlineData("a/./b", false)]
    [InlineData("a.", false)]
    [InlineData("x/con.txt", false)]
    [InlineData("Install.Manifest.json", false)]
    public void PathRulesAcceptOnlyPlainRelativeWindowsNames(string path, bool accepted)
    {
        Assert.Equal(accepted, ManifestPathRules.Check(path) is null);
    }
}
