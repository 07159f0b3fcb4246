using System.Globalization;
using System.Text.Json;
using Cymevo.Licensing;

namespace Cymevo.Launcher.Api;

// Small, strict helpers over an already-parsed JsonElement. Strictness is the
// point: a present field of the wrong kind reads as absent/invalid rather than
// being coerced, so every consumer already holds the kind rules we mean.
internal static class Json
{
    /// <summary>
    /// T and Z are literals in this format, so only whole-second UTC text ending in Z parses.
    /// Fractional seconds or a numeric offset read as null.
    /// </summary>
    public const string TimestampFormat = "yyyy-MM-ddTHH:mm:ssZ";

    public static string? String(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p)
        && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    /// <summary>
    /// TryGetInt32 fails on a fraction or on a value outside Int32, so 2.5 or 3000000000 reads as
    /// null rather than being truncated.
    /// </summary>
    public static int? Int(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p)
        && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v)
            ? v : null;
    public static long? Long(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p)
        && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v)
            ? v : null;
    public static bool? Bool(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p)
        && (p.ValueKind is JsonValueKind.True or JsonValueKind.False)
            ? p.GetBoolean() : null;

    // Strict: exactly the pinned UTC shape and calendar-valid, otherwise null.
    public static DateTimeOffset? Timestamp(JsonElement obj, string name) =>
        ParseTimestamp(String(obj, name));
    /// <summary>
    /// With both styles combined, a parsed result always carries a zero offset.
    /// </summary>
    public static DateTimeOffset? ParseTimestamp(string? text) =>
        text is not null && DateTimeOffset.TryParseExact(
            text, TimestampFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var ok) ? ok : null;

    // A missing or wrong-kind array is empty, and non-string items are skipped.
    public static IReadOnlyList<string> Strings(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object
            || !obj.TryGetProperty(name, out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var items = new List<string>();
        foreach (var element in arr.EnumerateArray())
        {
            if (element.ValueKind == JsonValueKind.String)
            {
                // The kind was checked as String, so GetString cannot return null here.
                items.Add(element.GetString()!);
            }
        }
        return items;
    }

    // The member NAMES of an object field: its object keys, not entry fields.
    public static IReadOnlyList<string> MemberNames(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object
            || !obj.TryGetProperty(name, out var map)
            || map.ValueKind != JsonValueKind.Object)
        {
            return [];
        }
        var names = new List<string>();
        names.AddRange(map.EnumerateObject().Select(p => p.Name));
        return [.. names];
    }

    // The allowance's wire form: `limit`, `used` and `next_available_at`.
    // A half-present pair of counts is no allowance.
    public static ReleaseAllowance? Allowance(JsonElement obj)
    {
        var limit = Int(obj, "limit");
        var used = Int(obj, "used");
        // Both counts must be present and non-negative. A missing or malformed next_available_at
        // only leaves that date null; it does not void the allowance.
        return limit is { } l && used is { } u && l >= 0 && u >= 0
            ? new ReleaseAllowance(l, u, Timestamp(obj, "next_available_at"))
            : null;
    }

    // A problem's occupied roster. A structurally invalid entry is skipped and
    // the remainder still yield; only a missing or wrong-kind `activations` is
    // the whole-roster-invalid case of its contract.
    public static IReadOnlyList<OccupiedPc> Occupied(JsonElement obj)
    {
        if (obj.ValueKind != JsonValueKind.Object
            || !obj.TryGetProperty("activations", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var entries = new List<OccupiedPc>();
        foreach (var item in arr.EnumerateArray())
        {
            var id = String(item, "activation_id");
            var pc = String(item, "pc_name");
            // An entry needs a UUID id and a non-blank PC name. Its last_check_in_at is optional
            // and reads null when malformed.
            if (PayloadGrammar.IsUuid(id) && !string.IsNullOrWhiteSpace(pc))
            {
                entries.Add(new OccupiedPc(id!, pc!, Timestamp(item, "last_check_in_at")));
            }
        }
        return entries;
    }

    /// <summary>
    /// On failure id holds the raw string or "", never null, so callers must go by the return value
    /// alone.
    /// </summary>
    public static bool TryId(JsonElement obj, string name, out string id) =>
        PayloadGrammar.IsUuid(id = String(obj, name) ?? "");
    /// <summary>
    /// Absent or JSON null gives true with a null value; a present value must be a valid timestamp.
    /// </summary>
    public static bool TryOptionalTimestamp(JsonElement obj, string name, out DateTimeOffset? value)
    {
        value = null;
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        value = Timestamp(obj, name);
        return value is not null;
    }
    /// <summary>
    /// On failure value is default, which is still a real DateTimeOffset; only the return value
    /// says the field was present.
    /// </summary>
    public static bool TryRequiredTimestamp(JsonElement obj, string name, out DateTimeOffset value)
    {
        var parsed = Timestamp(obj, name);
        value = parsed ?? default;
        return parsed is not null;
    }
}
