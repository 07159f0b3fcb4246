/*
 * Tests CanonicalPayloadReader, which accepts a license payload only in one exact byte form.
 * Payload builds that form and lets a test swap the valid-until value and the kernel halves;
 * LicenseVerifierTests uses it too. One test reads every field back, one expects an unsupported
 * format version to be reported with its number, and a theory breaks the text at one place and
 * expects a Malformed result at the first bad byte.
 */
using System.Text;
using Cymevo.Licensing;
using Xunit;

namespace Cymevo.Licensing.Tests;

public class PayloadReaderTests
{
    /// <summary>
    /// Being a constant lets it appear inside the InlineData attributes below.
    /// </summary>
    internal const string LicenseId = "01890a5d-ac96-774b-bcce-b302099a8057";

    // The canonical payload of CanonicalPayloadReader.cs, with parts that a test replaces.
    internal static string Payload(string validUntil = "null", string halves = "{\"year\":2024,\"half_a\":\"AAEC\"},{\"year\":2025,\"half_a\":\"_-8\"}") =>
        "{\"format_version\":1,\"key_id\":\"prod-1\",\"license_id\":\"" + LicenseId + "\"," +
        "\"activation_id\":\"01890a5d-ac96-774b-bcce-b302099a8058\",\"edition\":\"Compact\"," +
        "\"issued_at\":\"2025-05-30T10:00:00Z\",\"check_in_by\":\"2025-06-06T10:00:00Z\",\"valid_until\":" + validUntil + "," +
        "\"maintenance_end\":\"2026-01-31\",\"fingerprint\":{\"version\":1,\"machine_guid\":\"0f8fad5b-d9cb-469f-a165-70867728950e\"," +
        "\"volume_serial\":\"1a2b3c4d\",\"cpu\":null,\"board\":null,\"mac\":null},\"kernel_halves\":[" + halves + "]}";

    /// <summary>
    /// The payload text is pure ASCII, so these bytes are exactly what the reader checks.
    /// </summary>
    private static PayloadReadResult Read(string text) => CanonicalPayloadReader.Read(Encoding.ASCII.GetBytes(text));

    [Fact]
    public void ReadsTheCanonicalPayload()
    {
        PayloadReadResult result = Read(Payload(validUntil: "\"2026-05-30T10:00:00Z\""));

        Assert.Equal(PayloadReadStatus.Ok, result.Status);
        LicensePayload payload = result.Payload;
        Assert.Equal(LicenseId, payload.LicenseId);
        Assert.Equal("Compact", payload.Edition);
        // A time ending in Z comes back as UTC. The ValidUntil check holds even though its
        // expected value has no kind, because DateTime equality compares ticks only.
        Assert.Equal(new DateTime(2025, 6, 6, 10, 0, 0, DateTimeKind.Utc), payload.CheckInBy);
        Assert.Equal(DateTimeKind.Utc, payload.IssuedAt.Kind);
        Assert.Equal(new DateTime(2026, 5, 30, 10, 0, 0), payload.ValidUntil);
        Assert.Equal("2026-01-31", payload.MaintenanceEnd.ToString());
        Assert.Equal("1a2b3c4d", payload.Fingerprint.VolumeSerial);
        Assert.Null(payload.Fingerprint.Cpu);
        // Kernel halves are looked up by year, and a year that is not listed gives null.
        Assert.Equal([0xFF, 0xEF], payload.FindKernelHalf(2025)!.HalfA);
        Assert.Null(payload.FindKernelHalf(2023));

        // Clearing zeroes the bytes but keeps each half at its length, so the three-byte 2024 half
        // becomes three zeros.
        payload.ClearKernelHalves();
        Assert.Equal([0, 0, 0], payload.FindKernelHalf(2024)!.HalfA);
    }

    [Fact]
    public void NamesAnotherFormatVersion()
    {
        PayloadReadResult result = Read(Payload().Replace("\"format_version\":1", "\"format_version\":2"));

        Assert.Equal(PayloadReadStatus.UnsupportedFormatVersion, result.Status);
        Assert.Equal(2, result.FormatVersion);
    }

    // The offset is counted from the start of the replacement.
    [Theory]
    [InlineData("\"key_id\":\"prod-1\"", "\"key_id\": \"prod-1\"", 9)] // whitespace
    [InlineData("\"key_id\":\"prod-1\"", "\"key_id\":\"Prod-1\"", 9)] // not a key id
    [InlineData("\"" + LicenseId + "\"", "\"01890A5D-ac96-774b-bcce-b302099a8057\"", 0)] // upper-case UUID
    [InlineData("\"Compact\"", "\"Compa\\u0063t\"", 6)] // an escape
    [InlineData("\"2025-05-30T10:00:00Z\"", "\"2025-02-30T10:00:00Z\"", 0)] // not a time
    [InlineData("{\"format_version\":1", "{\"format_version\":01", 18)] // leading zero
    [InlineData("\"volume_serial\":\"1a2b3c4d\"", "\"volume_serial\":\"\"", 16)] // empty component
    [InlineData("{\"year\":2025", "{\"year\":2023", 8)] // years not ascending
    [InlineData("\"AAEC\"", "\"AAE=\"", 4)] // padded Base64
    [InlineData("]}", "]} ", 2)] // bytes after the end
    public void RefusesAnythingNotCanonicalAtTheByteAtFault(string part, string replacement, int offset)
    {
        // Each replaced part occurs once in the payload. For the whitespace row the offset is 9,
        // which is the space after the nine characters of the quoted key and its colon. For the
        // leading-zero row the offset is 18, which is the '0' itself.
        string text = Payload().Replace(part, replacement);

        PayloadReadResult result = Read(text);

        Assert.Equal(PayloadReadStatus.Malformed, result.Status);
        Assert.Null(result.Payload);
        Assert.Equal(text.IndexOf(replacement, StringComparison.Ordinal) + offset, result.ErrorOffset);
    }
}
