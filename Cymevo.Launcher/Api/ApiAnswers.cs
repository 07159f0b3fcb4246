using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Cymevo.Licensing;

namespace Cymevo.Launcher.Api;

internal static class ApiAnswers
{
    // An unknown status still reports - the admin reviews the list by eye. Returns null on
    // malformed JSON, a missing/invalid array or an invalid entry.
    public static IReadOnlyList<LicenseInfo>? Licenses(byte[] body)
    {
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(body);
            JsonElement root = parsed.RootElement;
            // The root must be an object holding a licenses array. An empty array yields an empty
            // list, not null.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("licenses", out JsonElement array) ||
                array.ValueKind != JsonValueKind.Array) return null;

            List<LicenseInfo> licenses = [];
            foreach (JsonElement item in array.EnumerateArray())
            {
                LicenseInfo? license = License(item);
                if (license is null) return null;
                licenses.Add(license);
            }

            return licenses;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// status is stored in the result as given and is not checked here.
    /// </summary>
    public static IssuedLicense? Issued(byte[] body, int status, bool expectReused)
    {
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(body);
            JsonElement root = parsed.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("activation", out JsonElement active)) return null;
            ActivationInfo? activation = Activation(active);
            bool? reused = Json.Bool(root, "reused");
            string? file = Json.String(root, "license_file");
            // reused is required only when expectReused is set. The activation and license_file
            // are always required.
            if (activation is null || (expectReused && reused is null) || file is null) return null;

            // A fabricated identifier must not reach TryCheckInLicense/Install or the cache name.
            if (!Json.TryId(root, "license_file_id", out string fileId)) return null;
            if (!Json.TryRequiredTimestamp(root, "check_in_by", out DateTimeOffset checkInBy)) return null;
            // Base64 turns every 4 characters into at most 3 bytes, so this buffer is never
            // smaller than the decoded length. For example, 8 characters give a 9-byte buffer for
            // at most 6 decoded bytes. Only the first `used` bytes hold data.
            byte[] raw = new byte[file.Length / 4 * 3 + 3];
            try
            {
                // Decoding appears only in this composition: a fixture builds the same
                // structure from raw bytes (PROTOCOL.md §7.2).
                if (!Convert.TryFromBase64String(file, raw, out int used) || used == 0) return null;
                // raw[..used] copies into a new array, so the returned file survives the Clear in
                // the finally block. Reused is set to null when the caller did not expect it, even
                // if the answer carried one.
                return new IssuedLicense { Activation = activation, Reused = expectReused ? reused : null, LicenseFile = raw[..used], LicenseFileId = fileId, CheckInBy = checkInBy, Status = status };
            }
            finally
            {
                // Wipes the scratch buffer on every path, including the early return after a
                // failed decode.
                Array.Clear(raw);
            }
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static ReleaseInfo? Release(byte[] body)
    {
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(body);
            JsonElement root = parsed.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !Json.TryId(root, "activation_id", out string id) ||
                !Json.TryRequiredTimestamp(root, "released_at", out DateTimeOffset released) ||
                !root.TryGetProperty("self_service_releases", out JsonElement rel))
                return null;
            ReleaseAllowance? allowance = Json.Allowance(rel);
            return allowance is null ? null : new ReleaseInfo(id, released, allowance);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static LicenseInfo? License(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object || !Json.TryId(item, "license_id", out string id)) return null;
        if (!item.TryGetProperty("customer", out JsonElement customer) || !Json.TryId(customer, "customer_id", out string customerId)) return null;
        string? customerName = Json.String(customer, "name");
        string? edition = Json.String(item, "edition");
        string? status = Json.String(item, "status");
        int? pcLimit = Json.Int(item, "pc_limit");
        if (customerName is null || edition is null || status is null || pcLimit is null) return null;

        // No-maintenance otherwise (PROTOCOL.md §3 / contract-content): an explicit null, or the field being absent.
        // A present non-null value must be a valid date - a mistyped one never turns into "no maintenance".
        CalendarDate maintenanceEnd = NoMaintenanceLimit;
        if (item.TryGetProperty("maintenance_end", out JsonElement field) &&
            field.ValueKind != JsonValueKind.Null &&
            !CalendarDate.TryParse(Json.String(item, "maintenance_end"), out maintenanceEnd)) return null;
        if (!Json.TryOptionalTimestamp(item, "valid_until", out DateTimeOffset? validUntil)) return null;

        // Array ABSENT is an unavailable one -> no answer at all, not an empty list.
        if (!item.TryGetProperty("activations", out JsonElement array) || array.ValueKind != JsonValueKind.Array) return null;
        List<ActivationInfo> activations = [];
        foreach (JsonElement activation in array.EnumerateArray())
        {
            ActivationInfo? parsed = Activation(activation);
            if (parsed is null) return null;
            activations.Add(parsed);
        }

        // The allowance is required for every license. An absent or invalid one rejects the
        // license, and with it the list.
        if (!item.TryGetProperty("self_service_releases", out JsonElement rel))
            return null;
        ReleaseAllowance? release = Json.Allowance(rel);
        if (release is null) return null;
        return new LicenseInfo(id, customerId, customerName, edition, StatusOf(status), pcLimit.Value, maintenanceEnd, validUntil, activations, release)
        {
            Model = ModelOf(Json.String(item, "model")),
            // A malformed year degrades to unknown instead of denying the row.
            Year = Json.Int(item, "year") is int value && value is >= 1000 and <= 9999 ? value : null,
        };
    }

    // EXACTLY PROTOCOL.md §3 model (matched exactly). An unknown/malformed value is UNKNOWN - the
    // license listing NEVER denies the row over it (the cached outcome's model/year carries the
    // authenticated value - entitlement).
    internal static LicenseModel? ModelOf(string? text) => text switch { "edition_year" => LicenseModel.EditionYear, "subscription" => LicenseModel.Subscription, _ => null };

    // "no maintenance otherwise" (PROTOCOL.md §3 / contract-content): stands in where maintenance_end
    // is an explicit null or absent.
    internal static readonly CalendarDate NoMaintenanceLimit = new(9999, 12, 31);

    /// <summary>
    /// Shared by Licenses and Issued, so a missing field here voids the whole enclosing answer.
    /// </summary>
    private static ActivationInfo? Activation(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !Json.TryId(element, "activation_id", out string id)) return null;
        string? name = Json.String(element, "pc_name");
        if (name is null) return null;
        // Both check-in timestamps are required. A PC lacking either rejects the activation and,
        // through Licenses, the entire list.
        if (!Json.TryRequiredTimestamp(element, "first_check_in_at", out DateTimeOffset first) || !Json.TryRequiredTimestamp(element, "last_check_in_at", out DateTimeOffset last)) return null;
        return new ActivationInfo(id, name, first, last);
    }

    // A future status (PROTOCOL.md §6 / contract-content) is UNKNOWN.
    private static LicenseStatus StatusOf(string text) => text switch
    {
        "active" => LicenseStatus.Active,
        "expired" => LicenseStatus.Expired,
        "revoked" => LicenseStatus.Revoked,
        _ => LicenseStatus.Unknown,
    };
}

// The normative error-code list (PROTOCOL.md §4). Every code in it has EXACTLY ONE
// status - the launcher's state HAS TO RECOGNIZE a fixed code on an unexpected status
// instead of behaving as if it were the expected one. `code` is a GENERIC string.
public static class ProblemCodes
{
    private static readonly Dictionary<string, (ProblemCode Code, int Status)> Table =
        new(StringComparer.Ordinal)
        {
            ["invalid_request"] = (ProblemCode.InvalidRequest, 400),
            ["invalid_token"] = (ProblemCode.InvalidToken, 401),
            ["insufficient_scope"] = (ProblemCode.InsufficientScope, 403),
            ["forbidden"] = (ProblemCode.Forbidden, 403),
            ["license_revoked"] = (ProblemCode.LicenseRevoked, 403),
            ["license_expired"] = (ProblemCode.LicenseExpired, 403),
            ["release_not_allowed"] = (ProblemCode.ReleaseNotAllowed, 403),
            ["license_not_found"] = (ProblemCode.LicenseNotFound, 404),
            ["activation_not_found"] = (ProblemCode.ActivationNotFound, 404),
            ["release_not_found"] = (ProblemCode.ReleaseNotFound, 404),
            ["pc_limit_reached"] = (ProblemCode.PcLimitReached, 409),
            ["fingerprint_mismatch"] = (ProblemCode.FingerprintMismatch, 409),
            ["release_limit_reached"] = (ProblemCode.ReleaseLimitReached, 409),
            ["idempotency_key_reused"] = (ProblemCode.IdempotencyKeyReused, 409),
            ["no_release_covered"] = (ProblemCode.NoReleaseCovered, 409),
            ["activation_released"] = (ProblemCode.ActivationReleased, 410),
            ["fingerprint_invalid"] = (ProblemCode.FingerprintInvalid, 422),
            ["fingerprint_incomplete"] = (ProblemCode.FingerprintIncomplete, 422),
            ["object_not_in_release"] = (ProblemCode.ObjectNotInRelease, 422),
            ["launcher_outdated"] = (ProblemCode.LauncherOutdated, 426),
            ["rate_limited"] = (ProblemCode.RateLimited, 429),
            ["signing_unavailable"] = (ProblemCode.SigningUnavailable, 503),
            ["storage_unavailable"] = (ProblemCode.StorageUnavailable, 503),
            ["payload_too_large"] = (ProblemCode.PayloadTooLarge, 413),
            ["internal_error"] = (ProblemCode.InternalError, 500),
        };

    // The codes WE define (the tampering gate's allowlist). Anything else inside the
    // closed envelope is tampering and is ignored.
    public static IReadOnlyCollection<string> Known => Table.Keys;

    // The ENUM for a wire code. Unknown code OR a non-conforming status
    // -> Unknown.
    public static ProblemCode From(string? code, int status)
    {
        // The lookup is ordinal, so "Forbidden" or "forbidden " is not a known code.
        if (code is not null && Table.TryGetValue(code, out (ProblemCode stateCode, int expected) row))
        {
            // A known code on the wrong status becomes Unknown; for example, "forbidden" with 404
            // or "rate_limited" with 503.
            return row.expected == status ? row.stateCode : ProblemCode.Unknown;
        }

        // An unknown code never falls back to the status mapping, so an unrecognised code on 401
        // stays Unknown rather than becoming InvalidToken.
        if (code is not null) return ProblemCode.Unknown;
        // Only an absent code is inferred from the status, and only for these three statuses. A
        // 403 without a code is Unknown.
        return status switch
        {
            401 => ProblemCode.InvalidToken,
            429 => ProblemCode.RateLimited,
            500 => ProblemCode.InternalError,
            _ => ProblemCode.Unknown,
        };
    }

    // The wire code for an enum (the tampering gate requires it in `code`), or null.
    public static string? Text(ProblemCode code)
    {
        // Returns the first match. Each enum value appears once in Table, so the result is unique.
        // ProblemCode.Unknown has no entry and yields null.
        foreach (KeyValuePair<string, (ProblemCode Code, int Status)> entry in Table)
            if (entry.Value.Code == code) return entry.Key;
        return null;
    }
}

// A pc <-> activation_id pair occupying a license (PROTOCOL.md §6).
public sealed record OccupiedPc(string ActivationId, string PcName, DateTimeOffset? LastCheckInAt);

// The tiered release allowance (PROTOCOL.md §4).
public sealed record ReleaseAllowance(int Limit, int Used, DateTimeOffset? NextAvailableAt)
{
    /// <summary>
    /// Clamped so that more used than allowed never shows a negative count; Limit 3 with Used 5
    /// gives 0.
    /// </summary>
    public int Left => Math.Max(0, Limit - Used);
}

public sealed class ApiProblem
{
    // status, code - in every (closed) envelope. A code outside ProblemCodes.Known maps to
    // ProblemCode.Unknown and the state HAS TO RECOGNIZE it.
    public required int Status { get; init; }

    public required ProblemCode Code { get; init; }

    // the wire text handed into a redacted log sink.
    public string? CodeText { get; init; }

    public string? TraceId { get; init; }

    // Retry-After header value.
    public TimeSpan? RetryAfter { get; init; }

    // occupancy detail.
    public int? PcLimit { get; init; }

    public IReadOnlyList<OccupiedPc> Activations { get; init; } = [];

    // release detail.
    public ReleaseAllowance? Releases { get; init; }

    public DateTimeOffset? RevokedAt { get; init; }

    public DateTimeOffset? ValidUntil { get; init; }

    public DateTimeOffset? ReleasedAt { get; init; }

    public string? MaintenanceEnd { get; init; }

    // maintenance detail.
    public string? RuleDate { get; init; }

    public string? Model { get; init; }

    public int? LicenseYear { get; init; }

    public int? ReleaseYear { get; init; }

    public IReadOnlyList<string> Objects { get; init; } = [];

    public long? Limit { get; init; }

    public string? MinSupportedVersion { get; init; }

    public string? RequiredScope { get; init; }

    public IReadOnlyList<string> Missing { get; init; } = [];

    // the `errors` object's member NAMES only (its values are validation details).
    public IReadOnlyList<string> ErrorMembers { get; init; } = [];



    internal static ApiProblem From(Cymevo.Launcher.Http.TransportResult answer)
    {
        // A missing status becomes 0, which matches no expected status in ProblemCodes, so any
        // known code then maps to Unknown.
        int status = answer.Status ?? 0;
        // Stays the default element when the body is empty, does not start with '{' (leading
        // whitespace included), fails to parse, or has a non-object root. The Json helpers below
        // then read from that default element.
        JsonElement root = default;
        JsonDocument? parsed = null;
        try
        {
            // Structured parse - never raw concat (the TransportResult); no parsed body logged.
            if (answer.Body.Length > 0 && answer.Body[0] == (byte)'{')
            {
                parsed = JsonDocument.Parse(answer.Body);
                if (parsed.RootElement.ValueKind == JsonValueKind.Object) root = parsed.RootElement;
            }
        }
        catch (JsonException)
        {
            // Parse threw, so there is no document to dispose. The using below accepts a null
            // document.
            parsed = null;
        }

        // Every value is extracted inside this block, because a JsonElement taken from root cannot
        // be read once the document is disposed.
        using (parsed)
        {
            string? code = Json.String(root, "code");
            ProblemCode problemCode = ProblemCodes.From(code, status);

            // release_limit_reached carries the allowance at the top level of the envelope; the
            // other envelopes carry it nested in a `self_service_releases` member.
            ReleaseAllowance? releases;
            if (problemCode == ProblemCode.ReleaseLimitReached) releases = Json.Allowance(root);
            else releases = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("self_service_releases", out JsonElement allowance) ? Json.Allowance(allowance) : null;

            return new ApiProblem
            {
                Status = status,
                Code = problemCode,
                CodeText = code,
                TraceId = Json.String(root, "trace_id"),
                RetryAfter = answer.RetryAfter,
                PcLimit = Json.Int(root, "pc_limit"),
                Activations = Json.Occupied(root),
                Releases = releases,
                RevokedAt = Json.Timestamp(root, "revoked_at"),
                ValidUntil = Json.Timestamp(root, "valid_until"),
                ReleasedAt = Json.Timestamp(root, "released_at"),
                MaintenanceEnd = Json.String(root, "maintenance_end"),
                RuleDate = Json.String(root, "rule_date"),
                Model = Json.String(root, "model"),
                LicenseYear = Json.Int(root, "license_year"),
                ReleaseYear = Json.Int(root, "release_year"),
                Objects = Json.Strings(root, "objects"),
                Limit = Json.Long(root, "limit"),
                MinSupportedVersion = Json.String(root, "min_supported_version"),
                Missing = Json.Strings(root, "missing"),
                RequiredScope = Json.String(root, "required_scope"),
                ErrorMembers = Json.MemberNames(root, "errors"),
            };
        }
    }

    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"status={Status} code={CodeText ?? "-"} trace={TraceId ?? "-"}");
}
