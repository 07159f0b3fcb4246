/*
 * Drives LicenseVerifier through its refusal paths with license containers built byte by byte, and
 * checks the step each check stopped at, its code, its detail text and the file it names. Every
 * signature is random bytes and every trusted key is a random public modulus. The payload is the
 * shared canonical one from PayloadReaderTests, so a file that gets past the container and key
 * checks is stopped only by its signature.
 */
using System.Security.Cryptography;
using System.Text;
using Cymevo.Licensing;
using Xunit;

namespace Cymevo.Licensing.Tests;

// No test holds a key a license check could pass with: the one trusted key is a random modulus
// with no private half, so only refusals are reachable.
public class LicenseVerifierTests
{
    /// <summary>
    /// Matches the shared payload's fingerprint in its machine GUID and volume serial.
    /// </summary>
    private static readonly Fingerprint Here = new(1, "0f8fad5b-d9cb-469f-a165-70867728950e", "1a2b3c4d", null, null, null);

    internal static TrustedKey RandomKey(string keyId)
    {
        // Setting the top bit makes the modulus a full 2048 bits and setting the low bit makes it
        // odd; the exponent bytes 1, 0, 1 are 65537.
        byte[] modulus = RandomNumberGenerator.GetBytes(256);
        modulus[0] |= 0x80;
        modulus[255] |= 1;
        return new TrustedKey(keyId, modulus, [1, 0, 1]);
    }

    internal static byte[] Container(string keyId, int signatureLength, byte[] payload)
    {
        byte[] signature = RandomNumberGenerator.GetBytes(signatureLength);
        if (signature.Length > 0) signature[0] = 0; // below any modulus
        // The layout is a key-id length byte, the ASCII key id, a two-byte big-endian signature
        // length, the signature, then the payload. For example, "prod-1" with 256 signature bytes
        // starts with 6, the six id bytes, then 1 and 0.
        return [(byte)keyId.Length, .. Encoding.ASCII.GetBytes(keyId), (byte)(signatureLength >> 8), (byte)signatureLength, .. signature, .. payload];
    }

    /// <summary>
    /// One production id and one test-prefixed id; the test-prefixed one is accepted only when test
    /// keys are allowed.
    /// </summary>
    private static readonly TrustedKeySet Keys = new([RandomKey("prod-1"), RandomKey("test-1")]);

    /// <summary>
    /// A fixed check time and fixed dates keep outcomes independent of the real clock; between
    /// tests only the test-key flag varies.
    /// </summary>
    private static LicenseCheckContext Context(bool allowTestKeys = false) =>
        new(Keys, allowTestKeys, null, Here, new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc), new CalendarDate(2025, 1, 1), null, 2025);

    private static LicenseFileCandidate File(string name, string keyId, int signatureLength = 256) =>
        LicenseFileCandidate.FromContainer(name, Container(keyId, signatureLength, Encoding.ASCII.GetBytes(PayloadReaderTests.Payload())));

    [Fact]
    public void EmptyListFailsAtStepOne()
    {
        LicenseVerificationResult result = LicenseVerifier.Verify([], Context());

        Assert.False(result.Passed);
        Assert.Equal(LicenseCheckCode.NoLicenseFile, result.FailureCode);
        Assert.Equal(1, result.Step);
        Assert.Equal("PCL-01", result.FailureCode!.Value.ToCode());
    }

    /// <summary>
    /// Each row gives a candidate, the expected code, the step reached and a fragment of the detail
    /// text. The broken containers are a key-id length of 3 followed by only two bytes, a key id
    /// containing an upper-case letter, and an empty payload; all of them stop at step 2.
    /// </summary>
    public static TheoryData<LicenseFileCandidate, LicenseCheckCode, int, string> Refusals => new()
    {
        { LicenseFileCandidate.FromOversize("a.pclic", 40000), LicenseCheckCode.LicenseUnreadable, 2, "over 32768" },
        { LicenseFileCandidate.FromUnreadable("a.pclic"), LicenseCheckCode.LicenseUnreadable, 2, "unreadable" },
        { LicenseFileCandidate.FromContainer("a.pclic", [3, (byte)'a', (byte)'b']), LicenseCheckCode.LicenseUnreadable, 2, "container:" },
        { LicenseFileCandidate.FromContainer("a.pclic", Container("Prod-1", 256, [1])), LicenseCheckCode.LicenseUnreadable, 2, "key_id" },
        { LicenseFileCandidate.FromContainer("a.pclic", Container("prod-1", 256, [])), LicenseCheckCode.LicenseUnreadable, 2, "no payload" },
        { File("a.pclic", "other-1"), LicenseCheckCode.UnknownSigningKey, 4, "not trusted" },
        { File("a.pclic", "test-1"), LicenseCheckCode.UnknownSigningKey, 4, "outside a self-test" },
        { File("a.pclic", "prod-1", 255), LicenseCheckCode.BadSignature, 5, "signature_length" },
        { File("a.pclic", "prod-1"), LicenseCheckCode.BadSignature, 5, "signature invalid" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void RefusesWithTheStepReached(LicenseFileCandidate file, LicenseCheckCode code, int step, string detail)
    {
        // The list holds one file, so the reported file name must be that file's.
        LicenseVerificationResult result = LicenseVerifier.Verify([file], Context());

        Assert.False(result.Passed);
        Assert.Equal(code, result.FailureCode);
        Assert.Equal(step, result.Step);
        Assert.Contains(detail, result.Detail);
        Assert.Equal("a.pclic", result.FileName);
    }

    [Fact]
    public void TestKeyIdReachesTheSignatureOnlyInASelfTest()
    {
        // With test keys allowed, the test-prefixed id passes step 4 and fails only at the
        // signature.
        LicenseVerificationResult result = LicenseVerifier.Verify([File("a.pclic", "test-1")], Context(allowTestKeys: true));

        Assert.Equal(LicenseCheckCode.BadSignature, result.FailureCode);
    }

    [Fact]
    public void ReportsTheFileThatGotFurthestAmongTheFirstEight()
    {
        // Only the first eight by name are read: b, c, and d to i. Of these, c is the only one
        // that gets past step 2, so it is the file reported.
        List<LicenseFileCandidate> files = [LicenseFileCandidate.FromUnreadable("b.pclic"), File("c.pclic", "other-1")];
        for (char name = 'd'; name <= 'i'; name++) files.Add(LicenseFileCandidate.FromUnreadable(name + ".pclic"));
        // Ninth by name: never read, although it would get further.
        files.Add(File("z.pclic", "prod-1"));

        LicenseVerificationResult result = LicenseVerifier.Verify(files, Context());

        Assert.Equal(LicenseCheckCode.UnknownSigningKey, result.FailureCode);
        Assert.Equal("c.pclic", result.FileName);
    }

    [Fact]
    public void StorageCheckRefusesAnUntrustedContainerAsTheLauncherStoresIt()
    {
        byte[] container = Container("other-1", 256, Encoding.ASCII.GetBytes(PayloadReaderTests.Payload()));

        // The storage check takes raw container bytes and no check time. The untrusted key stops
        // it at step 4, and no payload comes back.
        LicenseVerificationResult result = LicenseVerifier.VerifyForStorage(container, Keys, false, Here);

        Assert.False(result.Passed);
        Assert.Equal("PCL-03", LicenseCheckCodes.ToCode(result.FailureCode!.Value));
        Assert.Equal(4, result.Step);
        Assert.Null(result.Payload);
    }
}
