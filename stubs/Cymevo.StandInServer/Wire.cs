// Part of the stand-in server (see Program.cs): the wire forms the launcher's clients read
// strictly (Cymevo.Launcher/Api/Json.cs): snake_case JSON, yyyy-MM-ddTHH:mm:ssZ times, lowercase UUIDv7 ids,
// and refusals as problem+json with a code and the status the launcher core's ProblemCodes table pairs it with.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cymevo.StandInServer;

internal static class Wire
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Stamp(DateTimeOffset time) =>
        time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>An unguessable token for the sign-in's codes and tokens and the download URLs.</summary>
    public static string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    public static Account AccountOf(HttpContext context) => (Account)context.Items[typeof(Account)]!;

    /// <summary>Serialised at once, so an answer built under a lock reads the state of that moment.</summary>
    public static IResult Json(object value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(value, Options), "application/json", null, status);

    public static IResult Problem(int status, string code, params (string Name, object? Value)[] details)
    {
        var body = new Dictionary<string, object?>
        {
            ["type"] = "about:blank",
            ["status"] = status,
            ["code"] = code,
            ["trace_id"] = Guid.CreateVersion7().ToString(),
        };
        foreach (var (name, value) in details.Where(d => d.Value is not null))
        {
            body[name] = value;
        }

        return Results.Text(JsonSerializer.Serialize(body, Options), "application/problem+json", null, status);
    }

    /// <summary>The request's JSON object, or null when the body is not one.</summary>
    public static async Task<JsonElement?> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
