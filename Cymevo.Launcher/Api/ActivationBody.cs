using System.Text.Json;
using Cymevo.Licensing;

namespace Cymevo.Launcher.Api;

/// <summary>
/// The body of issue and reissue (<c>fingerprint</c>, <c>pc_name</c>,
/// <c>launcher_version</c>, <c>installed_release_ids</c>).
/// </summary>
/// <remarks>
/// The fingerprint always carries all five components; missing ones are JSON <c>null</c>.
/// </remarks>
public sealed record ActivationBody(
    Fingerprint Fingerprint,
    string PcName,
    string LauncherVersion,
    IReadOnlyList<string> InstalledReleaseIds)
{
    /// <summary>
    /// Serializes the activation body to UTF-8 JSON bytes of the form
    /// <c>{"fingerprint":{…},"pc_name":…,"launcher_version":…,"installed_release_ids":[…]}</c>.
    /// </summary>
    internal byte[] ToJson()
    {
        using var buffer = new MemoryStream();
        // The writer is disposed at the end of its own block so that its buffered output is
        // flushed into the stream before the bytes are read.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();

            writer.WriteStartObject("fingerprint");
            writer.WriteNumber("version", Fingerprint.Version);
            WriteComponent(writer, "machine_guid", Fingerprint.MachineGuid);
            WriteComponent(writer, "volume_serial", Fingerprint.VolumeSerial);
            WriteComponent(writer, "cpu", Fingerprint.Cpu);
            WriteComponent(writer, "board", Fingerprint.Board);
            WriteComponent(writer, "mac", Fingerprint.Mac);
            writer.WriteEndObject();

            writer.WriteString("pc_name", PcName);
            writer.WriteString("launcher_version", LauncherVersion);
            writer.WriteStartArray("installed_release_ids");
            // An empty list still writes the key, with an empty array.
            foreach (var id in InstalledReleaseIds)
                writer.WriteStringValue(id);
            writer.WriteEndArray();

            writer.WriteEndObject();
        }

        // Runs only after the writer is disposed, so the array holds the complete JSON document.
        return buffer.ToArray();
    }

    /// <summary>A text summary: the length of the PC name, the launcher version, the number
    /// of installed releases.</summary>
    public override string ToString()
        => $"pc_name_length={PcName.Length} launcher_version={LauncherVersion} installed={InstalledReleaseIds.Count}";

    // A fingerprint wire field, `null` → JSON null, string → quoted.
    private static void WriteComponent(Utf8JsonWriter writer, string name, string? value)
    {
        // Writing the key even for null keeps all five fingerprint components present; skipping it
        // would drop the key from the object.
        if (value is null)
            writer.WriteNull(name);
        else
            writer.WriteString(name, value);
    }
}
