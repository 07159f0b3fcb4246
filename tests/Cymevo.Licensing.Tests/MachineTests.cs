/*
 * Covers how a machine is identified and dated. Fingerprint matching tolerates one changed
 * component. The Windows reading turns raw values into payload-ready text. The last-run record
 * keeps the later stored time within a cap. Calendar dates accept one strict spelling, and off
 * Windows each native wrapper takes its failure path.
 */
using Cymevo.Licensing;
using Cymevo.Licensing.Windows;
using Xunit;

namespace Cymevo.Licensing.Tests;

public class MachineTests
{
    private const string Guid = "0f8fad5b-d9cb-469f-a165-70867728950e";

    /// <summary>
    /// The licensed fingerprint sets all four components. A row matches only with the same version
    /// and machine GUID and at most one of the four components differing or missing.
    /// </summary>
    [Theory]
    [InlineData(1, Guid, "v", "c", "b", "other", true)] // one component changed
    [InlineData(1, Guid, "v", "c", null, "other", false)] // two changed or missing
    [InlineData(1, "1f8fad5b-d9cb-469f-a165-70867728950e", "v", "c", "b", "m", false)] // another machine GUID
    [InlineData(2, Guid, "v", "c", "b", "m", false)] // another version
    public void FingerprintMatchesThisPcWithOneComponentChangedAtMost(int version, string guid, string? volume, string? cpu, string? board, string? mac, bool matches)
    {
        Fingerprint licensed = new(1, Guid, "v", "c", "b", "m");

        Assert.Equal(matches, FingerprintMatcher.Matches(licensed, new Fingerprint(version, guid, volume, cpu, board, mac)));
    }

    [Fact]
    public void ComponentsTheLicenseLacksAreNotCompared()
    {
        // Only components the license sets are compared: here that is only mac, which differs, and
        // one change is allowed. The second line shows that a fingerprint with no machine GUID
        // matches nothing, not even an identical one.
        Assert.True(FingerprintMatcher.Matches(new Fingerprint(1, Guid, null, null, null, "m"), new Fingerprint(1, Guid, "v", null, "b", "x")));
        Assert.False(FingerprintMatcher.Matches(new Fingerprint(1, null, null, null, null, null), new Fingerprint(1, null, null, null, null, null)));
    }

    [Fact]
    public void ReadingNormalisesEachComponentToPayloadCharacters()
    {
        // The expected MAC is the third adapter's address, so the first adapter, the loopback and
        // the all-zero address are all passed over.
        NetworkAdapterFacts[] adapters =
        [
            new(6, [0xAA, 0, 0, 0, 0, 2]),
            new(24, [0, 0, 0, 0, 0, 1]), // loopback
            new(71, [0x0A, 0xBB, 0, 0, 0, 3]),
            new(6, [0, 0, 0, 0, 0, 0]),
        ];
        // The GUID arrives padded, braced and upper-case and comes out bare and lower-case; the
        // volume serial 0x1A2B becomes eight lower-case hex digits.
        WindowsFingerprintReading reading = new(" {0F8FAD5B-D9CB-469F-A165-70867728950E} ", 0x1A2B, "GenuineIntel", "x86 Family 6", "Intel(R) Core(TM)",
            true, "  ", new byte[16], adapters);

        Fingerprint fingerprint = reading.ToFingerprint();

        Assert.Equal(1, fingerprint.Version);
        Assert.Equal(Guid, fingerprint.MachineGuid);
        Assert.Equal("00001a2b", fingerprint.VolumeSerial);
        Assert.True(PayloadGrammar.IsHash(fingerprint.Cpu));
        Assert.Null(fingerprint.Board); // blank serial, all-zero UUID
        Assert.Equal("0abb00000003", fingerprint.Mac);
        // A board serial that is not blank, even with no UUID, still yields a hashed board value.
        Assert.True(PayloadGrammar.IsHash(new WindowsFingerprintReading(Guid, null, null, null, null, true, "S1", null, null).ToFingerprint().Board));
    }

    [Fact]
    public void LastRunTakesTheLaterRecordAndNeverMovesBack()
    {
        DateTime ten = new(2025, 6, 1, 10, 0, 0, DateTimeKind.Utc);
        DateTime eleven = ten.AddHours(1);

        // ReadMaximum returns the later of two stored copies. A copy that does not read, such as
        // three bytes or nine zero bytes, is ignored, and with no valid copy the result is null.
        Assert.Equal(eleven, LastRunRecord.ReadMaximum(LastRunRecord.Build(ten), LastRunRecord.Build(eleven)));
        Assert.Equal(ten, LastRunRecord.ReadMaximum([1, 2, 3], LastRunRecord.Build(ten)));
        Assert.Null(LastRunRecord.ReadMaximum(null, new byte[9]));

        // ValueToWrite returns the later of its first two arguments, capped at the third: a null
        // first argument with eleven and a cap of ten gives ten.
        Assert.Equal(eleven, LastRunRecord.ValueToWrite(eleven, ten, ten.AddDays(7)));
        Assert.Equal(eleven, LastRunRecord.ValueToWrite(null, eleven, ten.AddDays(7)));
        Assert.Equal(ten, LastRunRecord.ValueToWrite(null, eleven, ten)); // never past check_in_by
    }

    [Theory]
    [InlineData("2024-02-29", true)]
    [InlineData("2023-02-29", false)]
    [InlineData("2024-2-29", false)]
    [InlineData(null, false)]
    public void CalendarDateReadsOnlyRealDaysInOneSpelling(string? text, bool valid)
    {
        // Only zero-padded year-month-day text for a real day parses. A parsed date prints back as
        // the same text and compares day by day.
        Assert.Equal(valid, CalendarDate.TryParse(text, out CalendarDate date));
        if (valid)
        {
            Assert.Equal(text, date.ToString());
            Assert.True(new CalendarDate(2024, 2, 28) < date && date <= CalendarDate.Parse("2024-02-29"));
        }
    }

    [Fact]
    public void OffWindowsEveryNativePathTakesItsDocumentedFailure()
    {
        // Runs only where WindowsPlatform.IsSupported is false. Each following line expects one
        // wrapper's fallback: null, false, empty, or PlatformNotSupportedException.
        Assert.SkipWhen(WindowsPlatform.IsSupported, "Windows in a 64-bit process");

        Assert.Null(WindowsFingerprint.Read().MachineGuid);
        Assert.False(Dpapi.TryProtect([1], [2], DpapiScope.CurrentUser, out _));
        Assert.Empty(LicenseFolderReader.Read(Path.GetTempPath(), null));
        Assert.Null(new LastRunStore().Read());
        Assert.False(LoadedModuleHash.TryCompute(LoadedModuleHash.GameAssembly, out _));
        Assert.Throws<PlatformNotSupportedException>(() => BCryptSha256.Hash(new MemoryStream()));
    }
}
