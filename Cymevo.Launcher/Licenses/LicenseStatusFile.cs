/*
 * Reads and checks the licence status report that CymeVo leaves in a small JSON file. Read opens
 * the file and hands at most MaxBytes + 1 bytes to Parse. Parse accepts only a root object with a
 * PCL-style code and an in-range Unix time. Any malformed part makes the whole report Unreadable,
 * while a bad release id or edition is only dropped.
 */
using System.Text.Json;

namespace Cymevo.Launcher.Licenses;

public static class LicenseStatusFile
{
    public const string FileName = "license-status.json";
    public const int MaxBytes = 4096;
    public const int GateExitCode = 3;

    public static readonly IReadOnlySet<string> KnownCodes = new HashSet<string>(StringComparer.Ordinal)
    {
        "PCL-01", "PCL-02", "PCL-03", "PCL-04", "PCL-05", "PCL-06", "PCL-07", "PCL-08", "PCL-09",
        "PCL-10", "PCL-11", "PCL-12", "PCL-13", "PCL-14", "PCL-15", "PCL-16", "PCL-17", "PCL-19",
    };

    /// <summary>A report written more than this long before the start time counts as stale.</summary>
    public static readonly TimeSpan StartTolerance = TimeSpan.FromMinutes(2);

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "valtelor", "CymeVo", "Licensing", FileName);

    /// <summary>
    /// The status file CymeVo wrote at its licence check, read once after it ended with
    /// <see cref="GateExitCode"/>: Missing when there is none, Unreadable when it cannot be read.
    /// </summary>
    public static LicenseStatusReport Read(string path, DateTimeOffset startedAt)
    {
        try
        {
            // The sharing flags let the file be opened while another process still holds it for
            // writing or deleting.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The buffer is one byte larger than the limit, so an oversize file shows up as
            // MaxBytes + 1 bytes; a 5000-byte file yields 4097, which Parse rejects.
            var bytes = new byte[MaxBytes + 1];
            var length = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
            return Parse(bytes[..length], startedAt);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return new LicenseStatusReport(LicenseStatusKind.Missing);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new LicenseStatusReport(LicenseStatusKind.Unreadable);
        }
    }

    internal static LicenseStatusReport Parse(byte[] bytes, DateTimeOffset startedAt)
    {
        // An empty file and a file over the limit are both Unreadable rather than Missing.
        if (bytes.Length is 0 or > MaxBytes)
            return new LicenseStatusReport(LicenseStatusKind.Unreadable, null, null, null, null);
        try
        {
            // A depth of 2 allows the root object and one level of values inside it, and deeper
            // nesting throws JsonException.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 2 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new LicenseStatusReport(LicenseStatusKind.Unreadable, null, null, null, null);
            if (!root.TryGetProperty("code", out var codeElement) || codeElement.ValueKind != JsonValueKind.String)
                return new LicenseStatusReport(LicenseStatusKind.Unreadable, null, null, null, null);
            var code = codeElement.GetString()!;
            if (!IsCodeForm(code))
                return new LicenseStatusReport(LicenseStatusKind.Unreadable, null, null, null, null);
            // The upper bound matches the largest value FromUnixTimeSeconds accepts, so the
            // conversion below cannot throw an exception that the JsonException handler would
            // miss.
            if (!root.TryGetProperty("at", out var atElement)
                || atElement.ValueKind != JsonValueKind.Number
                || !atElement.TryGetInt64(out var seconds)
                || seconds is < 0 or > 253402300799L)
                return new LicenseStatusReport(LicenseStatusKind.Unreadable, null, null, null, null);
            var at = DateTimeOffset.FromUnixTimeSeconds(seconds);
            var releaseId = Text(root, "release_id");
            // An invalid release id or unknown edition is set to null, and the report keeps its
            // other fields.
            if (releaseId is not null && !Cymevo.Licensing.PayloadGrammar.IsUuid(releaseId))
                releaseId = null;
            var edition = Text(root, "edition");
            if (edition is not null && !Cymevo.Licensing.LicenseEditions.IsKnown(edition))
                edition = null;
            // Only reports that are too old are Stale. With startedAt 10:00:00, at 09:57:59 is
            // Stale, 09:58:30 is Read, and a time after the start is also Read.
            return new LicenseStatusReport(at < startedAt - StartTolerance ? LicenseStatusKind.Stale : LicenseStatusKind.Read,
                code, at, releaseId, edition);
        }
        catch (JsonException)
        {
            return new LicenseStatusReport(LicenseStatusKind.Unreadable, null, null, null, null);
        }
    }

    /// <summary>
    /// Accepts any two digits after the prefix, so PCL-99 passes even though it is not in
    /// KnownCodes.
    /// </summary>
    public static bool IsCodeForm(string code) =>
        code != null && code.Length == 6 && code.StartsWith("PCL-", StringComparison.Ordinal)
        && char.IsAsciiDigit(code[4]) && char.IsAsciiDigit(code[5]);

    /// <summary>
    /// Expects a string that passed IsCodeForm; NumberStyles.None takes digits only, so "PCL-07"
    /// gives 7.
    /// </summary>
    public static int Number(string code) => int.Parse(code.AsSpan(4),
        System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null both when the property is missing and when it is not a JSON string.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
}
