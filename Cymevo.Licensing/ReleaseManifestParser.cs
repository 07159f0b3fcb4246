/*
 * Turns the bytes of an install manifest into a ReleaseManifest, or into one error message,
 * checking only JSON shape and leaving value rules to ReleaseManifestValidator. TryParse reads the
 * files array first, then rule_date and year, then the other top-level members. The helpers
 * Required, Optional and Number throw FormatException for a wrong kind, and the one catch turns
 * that, OverflowException or JsonException into the returned message. The first fault met
 * therefore ends the read, and only that fault is reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Cymevo.Licensing;

/// <summary>
/// Reads <c>install.manifest.json</c>: a UTF-8 JSON object with the members named on
/// <see cref="ReleaseManifest"/>. Only the shape is checked here - member types, and rule_date
/// being a date; the values' rules are <see cref="ReleaseManifestValidator"/>'s. Members not
/// named there are ignored.
/// </summary>
public static class ReleaseManifestParser
{
    public static bool TryParse(byte[] bytes, [NotNullWhen(true)] out ReleaseManifest? manifest, [NotNullWhen(false)] out string? error)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Clearing manifest first means every false result, including those that leave through the
        // catch, hands back null.
        manifest = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = "the manifest is not a JSON object";
                return false;
            }
            // A missing or non-array files fails here. An empty array passes and gives a manifest
            // with no files.
            if (!root.TryGetProperty("files", out JsonElement filesElement) || filesElement.ValueKind != JsonValueKind.Array)
            {
                error = "files is not an array";
                return false;
            }
            List<ReleaseManifestFile> files = [];
            // Path is read first, through Optional, so a non-object entry fails with "a file entry
            // is not an object" before Number, which does no kind check, reads from it.
            foreach (JsonElement item in filesElement.EnumerateArray())
            {
                files.Add(new ReleaseManifestFile
                {
                    Path = Required(item, "path"),
                    Size = Number(item, "size") ?? throw new FormatException("a file lacks size"),
                    Sha256 = Required(item, "sha256"),
                    Object = Required(item, "object"),
                    ObjectSize = Number(item, "object_size") ?? throw new FormatException("a file lacks object_size"),
                });
            }
            // rule_date is read ahead of the other members. When it is absent or null,
            // ruleDateValue stays default.
            string? ruleDate = Optional(root, "rule_date");
            CalendarDate ruleDateValue = default;
            // A rule_date that does not parse fails the whole read, while release_date stays plain
            // text for the validator to judge.
            if (ruleDate is not null && !CalendarDate.TryParse(ruleDate, out ruleDateValue))
            {
                error = "rule_date is not a date yyyy-MM-dd";
                return false;
            }
            // The year is read as a long and narrowed with checked. 2024 fits, but 3000000000
            // throws OverflowException, which is caught below.
            long? year = Number(root, "year");
            // Initializer order decides which fault is reported: a missing product is named before
            // a missing release_id or version.
            manifest = new ReleaseManifest
            {
                Product = Required(root, "product"),
                ReleaseId = Required(root, "release_id"),
                Version = Required(root, "version"),
                Edition = Optional(root, "edition"),
                Year = year is null ? null : checked((int)year.Value),
                InstallSubdir = Optional(root, "install_subdir"),
                ReleaseDate = Optional(root, "release_date"),
                RuleDate = ruleDate,
                RuleDateValue = ruleDateValue,
                MinLauncherVersion = Optional(root, "min_launcher_version"),
                Entry = Optional(root, "entry"),
                Files = files,
            };
            error = null;
            return true;
        }
        catch (Exception e) when (e is JsonException or FormatException or OverflowException)
        {
            // JsonException gets a fixed text. FormatException messages come from the helpers, for
            // example "sha256 is missing or not a string".
            error = e is JsonException ? "the manifest is not JSON" : e.Message;
            return false;
        }
    }

    /// <summary>
    /// Absent, null and non-string all throw, but an empty string is accepted here.
    /// </summary>
    private static string Required(JsonElement item, string name) =>
        Optional(item, name) ?? throw new FormatException(name + " is missing or not a string");

    /// <summary>Absent or null gives null; any other kind than a string is malformed.</summary>
    private static string? Optional(JsonElement item, string name)
    {
        // The message speaks of file entries because the root has already been checked to be an
        // object.
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("a file entry is not an object");
        }
        // An explicit JSON null counts as absent.
        if (!item.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return value.ValueKind == JsonValueKind.String ? value.GetString() : throw new FormatException(name + " is not a string");
    }

    private static long? Number(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        // A quoted "12", a fraction such as 1.5, or a number beyond Int64 all fail as "size is not
        // an integer".
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number)
            ? number : throw new FormatException(name + " is not an integer");
    }
}
