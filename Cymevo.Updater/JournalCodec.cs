/*
 * Turns update plans and commit markers into checksummed journal lines, and reads a journal back
 * into at most one plan plus a commit flag. On the write side, PlanJson or CommitJson builds the
 * JSON and Line frames it with a truncated SHA-256 and a newline. On the read side, ReadFile
 * refuses oversized files and Read walks the lines. It stops at the first unterminated, malformed
 * or checksum-mismatched line, then strictly parses each verified record through Members and the
 * typed readers. The records must be a plan, optionally followed by the commit of the same release
 * and nothing more; any violation clears both results and sets Corruption.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cymevo.Licensing;

namespace Cymevo.Updater;

// The update journal's records.
//
// Every record is a checksummed JSON line:
//   <16 hex chars of sha256 of the JSON bytes> SP <json> LF
//
// A record is accepted only whole: the checksum and the LF must precede the
// end of the file. A half line at the end is dropped.
internal static class JournalCodec
{
    /// <summary>The checksum's hex length.</summary>
    internal const int ChecksumLength = 16;

    /// <summary>The journal's hard cap.</summary>
    internal const int MaxJournalBytes = 64 * 1024 * 1024;

    /// <summary>Present when the plan removes the installation itself.</summary>
    internal const string RemovesInstallationMember = "removes_installation";

    /// <summary>
    /// Strict options: trailing commas or comments make the parser throw JsonException, which
    /// TryParseRecord catches. MaxDepth 8 is above the deepest shape written here (root, entries
    /// array, entry, version object).
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 8
    };

    // Every accepted member name; a plan may also carry the optional removal
    // flag. Anything else is corruption.
    private static readonly string[] PlanMembers =
    [
        "kind", "release_id", "install_levels_created", "replaces_classic",
        "create_directories", "remove_directories", "entries"
    ];

    /// <summary>
    /// Exact member sets for commits, plan entries and file versions; Members rejects anything
    /// outside a set and requires every name in it.
    /// </summary>
    private static readonly string[] CommitMembers = ["kind", "release_id"];
    private static readonly string[] EntryMembers = ["path", "op", "old", "new"];
    private static readonly string[] VersionMembers = ["size", "sha256"];

    /// <summary>
    /// Keeps the first 16 of the 64 lowercase hex characters of the SHA-256 digest, i.e. 64 bits.
    /// Read compares these bytes case-sensitively, so an uppercase checksum would not match.
    /// </summary>
    internal static string Checksum(ReadOnlySpan<byte> json)
        => Convert.ToHexStringLower(SHA256.HashData(json))[..ChecksumLength];

    internal static byte[] Line(ReadOnlySpan<byte> json)
    {
        // Room for the checksum, the space, the JSON and the newline: a 100-byte JSON becomes a
        // 118-byte line.
        byte[] line = new byte[ChecksumLength + 1 + json.Length + 1];
        // Hex digits are ASCII, so the 16 characters fill exactly bytes 0 to 15.
        Encoding.ASCII.GetBytes(Checksum(json), line);
        line[ChecksumLength] = (byte)' ';
        json.CopyTo(line.AsSpan(ChecksumLength + 1));
        line[^1] = (byte)'\n';
        return line;
    }

    /// <summary>
    /// Emits every member ParsePlan requires. removes_installation is written only when true,
    /// because the reader rejects that member with any other value.
    /// </summary>
    internal static byte[] PlanJson(UpdatePlan plan)
    {
        ArrayBufferWriter<byte> target = new();
        // The writer is disposed before WrittenSpan is read; disposing flushes its buffered output
        // into target, so reading inside the block could miss bytes.
        using (Utf8JsonWriter writer = new(target))
        {
            writer.WriteStartObject();
            writer.WriteString("kind", "plan");
            writer.WriteString("release_id", plan.ReleaseId);
            writer.WriteNumber("install_levels_created", plan.InstallLevelsCreated);
            writer.WriteBoolean("replaces_classic", plan.ReplacesClassic);
            if (plan.RemovesInstallation) writer.WriteBoolean(RemovesInstallationMember, true);
            WriteStrings(writer, "create_directories", plan.CreateDirectories);
            WriteStrings(writer, "remove_directories", plan.RemoveDirectories);
            writer.WriteStartArray("entries");
            foreach (PlanEntry entry in plan.Entries)
            {
                writer.WriteStartObject();
                writer.WriteString("path", entry.Path);
                // Any operation other than Write is written as "delete", one of the two op values
                // ParsePlan accepts.
                writer.WriteString("op", entry.Operation == PlanOperation.Write ? "write" : "delete");
                WriteVersion(writer, "old", entry.Old);
                WriteVersion(writer, "new", entry.New);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return target.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Produces exactly the two members in CommitMembers, which Read accepts as the second record
    /// when release_id matches the plan's.
    /// </summary>
    internal static byte[] CommitJson(string releaseId)
    {
        ArrayBufferWriter<byte> target = new();
        using (Utf8JsonWriter writer = new(target))
        {
            writer.WriteStartObject();
            writer.WriteString("kind", "commit");
            writer.WriteString("release_id", releaseId);
            writer.WriteEndObject();
        }

        return target.WrittenSpan.ToArray();
    }

    // A missing file is "no journal"; an oversized one is corruption.
    internal static JournalContent? ReadFile(string path)
    {
        FileInfo info = new(path);
        if (!info.Exists) return null;
        // The length is checked before reading, so an oversized file is never loaded. TotalBytes
        // is pinned to int.MaxValue because the real length may not fit in an int, and ValidBytes
        // 0 marks no part as accepted.
        if (info.Length > MaxJournalBytes)
        {
            return new JournalContent
            {
                Plan = null,
                Committed = false,
                Corruption = "journal larger than 64 MiB",
                ValidBytes = 0,
                TotalBytes = int.MaxValue
            };
        }

        return Read(File.ReadAllBytes(path));
    }

    /// <summary>
    /// Empty input yields no plan, no commit, no corruption and ValidBytes 0. Example: a plan line,
    /// a commit line and a half-written third line give the plan, Committed true, no corruption,
    /// and ValidBytes equal to the two full lines' length, below TotalBytes.
    /// </summary>
    internal static JournalContent Read(ReadOnlySpan<byte> bytes)
    {
        List<Record> records = [];
        string? bad = null;
        int offset = 0;
        while (offset < bytes.Length)
        {
            // The index is relative to offset, so newline is also the length of the current line
            // without its LF.
            int newline = bytes[offset..].IndexOf((byte)'\n');
            if (newline < 0) break;  // a tail that never got its newline

            ReadOnlySpan<byte> line = bytes.Slice(offset, newline);
            // The line needs at least one JSON byte after the checksum and the space. A bad frame,
            // like a checksum mismatch below, ends the scan without setting Corruption and leaves
            // the rest outside ValidBytes.
            if (line.Length <= ChecksumLength + 1 || line[ChecksumLength] != (byte)' ') break;

            ReadOnlySpan<byte> json = line[(ChecksumLength + 1)..];
            if (!line[..ChecksumLength].SequenceEqual(Encoding.ASCII.GetBytes(Checksum(json)))) break;

            // Offset moves past the line before parsing, so a checksummed but invalid record still
            // counts in ValidBytes while Corruption is set.
            offset += newline + 1;
            if (!TryParseRecord(json, out Record? record, out string error))
            {
                bad = "a checksummed record is not valid: " + error;
                break;
            }

            records.Add(record);
        }

        UpdatePlan? plan = null;
        bool committed = false;
        // Sequence rules apply only when every record parsed; with no records the journal is
        // empty, not corrupt.
        if (bad is null && records.Count > 0)
        {
            if (records[0].Plan is null) bad = "the first record is not a plan";
            else plan = records[0].Plan;

            if (bad is null && records.Count > 1)
            {
                // plan is non-null here because bad is still null after the first check. A second
                // record is a commit only when its Plan is null, and its release id must equal the
                // plan's ordinally.
                if (records[1].Plan is not null || !string.Equals(records[1].ReleaseId, plan!.ReleaseId, StringComparison.Ordinal))
                {
                    bad = "the second record is not the commit of this plan";
                }
                else committed = true;
            }

            if (bad is null && records.Count > 2) bad = "more than two records";
        }

        // Corruption discards anything found so far, so a corrupt journal reports neither a plan
        // nor a commit.
        if (bad is not null)
        {
            plan = null;
            committed = false;
        }

        return new JournalContent
        {
            Plan = plan,
            Committed = committed,
            Corruption = bad,
            ValidBytes = offset,
            TotalBytes = bytes.Length
        };
    }

    /// <summary>
    /// Reads kind first through Property, because the member set to enforce depends on it. A JSON
    /// error, a wrong shape or a broken rule becomes false with a message; other exceptions
    /// propagate.
    /// </summary>
    private static bool TryParseRecord(ReadOnlySpan<byte> json, [NotNullWhen(true)] out Record? record, out string error)
    {
        record = null;
        // The span is copied to an array for JsonDocument.Parse, and the document is disposed when
        // the try block ends.
        try
        {
            using JsonDocument document = JsonDocument.Parse(json.ToArray(), Options);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new RecordException("the record is not an object");

            string kind = String(Property(root, "kind"), "kind");
            if (kind == "commit")
            {
                Dictionary<string, JsonElement> members = Members(root, CommitMembers, "commit");
                record = new Record(ReleaseId(members["release_id"]), null);
            }
            else if (kind == "plan")
            {
                // Only plans may carry the optional removal flag as an extra member.
                UpdatePlan plan = ParsePlan(Members(root, PlanMembers, "plan", RemovesInstallationMember));
                record = new Record(plan.ReleaseId, plan);
            }
            else
            {
                throw new RecordException($"unknown record kind '{kind}'");
            }

            error = "";
            return true;
        }
        catch (RecordException exception)
        {
            error = exception.Message;
            return false;
        }
        catch (JsonException exception)
        {
            error = "not valid JSON: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks run in this order and the first failure is the reported error; release_id is
    /// validated only when the result is built.
    /// </summary>
    private static UpdatePlan ParsePlan(Dictionary<string, JsonElement> m)
    {
        JsonElement levels = m["install_levels_created"];
        // TryGetInt32 fails on fractions such as 1.5 and on values outside int, so those also get
        // this message.
        if (levels.ValueKind != JsonValueKind.Number || !levels.TryGetInt32(out int created)
            || created < 0 || created > 2)
        {
            throw new RecordException("install_levels_created must be 0, 1 or 2");
        }

        bool replaces = m["replaces_classic"].ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new RecordException("replaces_classic must be true or false")
        };

        // Replacing a classic installation and creating install levels are mutually exclusive.
        if (replaces && created != 0) throw new RecordException("a classic replacement creates no install levels");

        bool removesInstallation = false;
        if (m.TryGetValue(RemovesInstallationMember, out JsonElement removeElement))
        {
            if (removeElement.ValueKind != JsonValueKind.True)
            {
                throw new RecordException($"{RemovesInstallationMember} must be true when present");
            }

            removesInstallation = true;
        }

        List<string> createDirectories = Directories(m["create_directories"], "create_directories");
        List<string> removeDirectories = Directories(m["remove_directories"], "remove_directories");
        // A removal may still list directories to remove.
        if (removesInstallation && (created != 0 || replaces || createDirectories.Count != 0))
        {
            throw new RecordException("a removal creates no install level or folder and replaces no classic installation");
        }

        JsonElement entriesElement = m["entries"];
        if (entriesElement.ValueKind != JsonValueKind.Array)
        {
            throw new RecordException("entries is not an array");
        }

        List<PlanEntry> entries = [];
        // Paths are unique ignoring case: "Bin/A.dll" and "bin/a.dll" count as the same entry.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement element in entriesElement.EnumerateArray())
        {
            Dictionary<string, JsonElement> e = Members(element, EntryMembers, "entry");
            string path = String(e["path"], "path");
            if (!PlanPaths.IsEntryPath(path)) throw new RecordException($"entry path '{path}' breaks the path rules");
            if (!seen.Add(path)) throw new RecordException($"entry path '{path}' appears twice");

            string op = String(e["op"], "op");
            FileVersion? old = Version(e["old"], "old");
            FileVersion? @new = Version(e["new"], "new");

            // A write needs a new version and may lack an old one. A delete needs an old version
            // and no new one. Any other combination, including an unknown op, is rejected.
            PlanEntry entry = (op, old is not null, @new is not null) switch
            {
                ("write", _, true) => new PlanEntry(path, PlanOperation.Write, old, @new),
                ("delete", true, false) => new PlanEntry(path, PlanOperation.Delete, old, null),
                _ => throw new RecordException($"entry '{path}' has an invalid op '{op}' for its versions")
            };

            if (removesInstallation && entry.Operation != PlanOperation.Delete)
            {
                throw new RecordException($"entry '{path}' of a removal is not a delete");
            }

            entries.Add(entry);
        }

        return new UpdatePlan
        {
            ReleaseId = ReleaseId(m["release_id"]),
            Entries = entries,
            InstallLevelsCreated = created,
            CreateDirectories = createDirectories,
            RemoveDirectories = removeDirectories,
            ReplacesClassic = replaces,
            RemovesInstallation = removesInstallation
        };
    }

    private static FileVersion? Version(JsonElement element, string what)
    {
        // JSON null means no version, matching what WriteVersion writes for a missing one.
        if (element.ValueKind == JsonValueKind.Null) return null;

        Dictionary<string, JsonElement> m = Members(element, VersionMembers, what);
        JsonElement size = m["size"];
        // Size must be a non-negative integer that fits in a long.
        if (size.ValueKind != JsonValueKind.Number || !size.TryGetInt64(out long value) || value < 0)
        {
            throw new RecordException($"{what}.size is not a size");
        }

        string sha256 = String(m["sha256"], $"{what}.sha256");
        if (!PayloadGrammar.IsHash(sha256)) throw new RecordException($"{what}.sha256 is not 64 lowercase hex");
        return new FileVersion(value, sha256);
    }

    /// <summary>
    /// Empty arrays are accepted and duplicate paths are not checked.
    /// </summary>
    private static List<string> Directories(JsonElement element, string what)
    {
        if (element.ValueKind != JsonValueKind.Array) throw new RecordException($"{what} is not an array");

        List<string> paths = [];
        foreach (JsonElement item in element.EnumerateArray())
        {
            string path = String(item, $"{what}[]");
            if (!PlanPaths.IsDirectoryPath(path)) throw new RecordException($"{what} entry '{path}' breaks the path rules");
            paths.Add(path);
        }

        return paths;
    }

    private static string ReleaseId(JsonElement element)
    {
        string value = String(element, "release_id");
        if (!PayloadGrammar.IsUuid(value)) throw new RecordException("release_id is not a lowercase UUIDv7");
        return value;
    }

    /// <summary>
    /// Used only for kind, before the record's member set is known; a non-object root has already
    /// been rejected.
    /// </summary>
    private static JsonElement Property(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value))
        {
            throw new RecordException($"the record lacks '{name}'");
        }

        return value;
    }

    /// <summary>
    /// Unknown members, repeated members and absent required ones each throw. JsonDocument keeps
    /// duplicate property names, so TryAdd is what catches them. Example: {"kind":"commit"} against
    /// CommitMembers fails with "commit lacks the member 'release_id'".
    /// </summary>
    private static Dictionary<string, JsonElement> Members(JsonElement element, string[] names, string what, string? optional = null)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new RecordException($"{what} is not an object");

        Dictionary<string, JsonElement> dictionary = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!names.Contains(property.Name) && property.Name != optional)
            {
                throw new RecordException($"{what} has the unknown member '{property.Name}'");
            }

            if (!dictionary.TryAdd(property.Name, property.Value))
            {
                throw new RecordException($"{what} has the member '{property.Name}' twice");
            }
        }

        foreach (string name in names)
        {
            if (!dictionary.ContainsKey(name)) throw new RecordException($"{what} lacks the member '{name}'");
        }

        return dictionary;
    }

    private static string String(JsonElement element, string what)
    {
        if (element.ValueKind != JsonValueKind.String) throw new RecordException($"{what} is not a string");
        // GetString returns non-null for a String element, hence the suppression.
        return element.GetString()!;
    }

    private static void WriteStrings(Utf8JsonWriter writer, string name, IEnumerable<string> values)
    {
        writer.WriteStartArray(name);
        foreach (string value in values) writer.WriteStringValue(value);
        writer.WriteEndArray();
    }

    /// <summary>
    /// Writes null, or an object with exactly the VersionMembers names that Version reads back.
    /// </summary>
    private static void WriteVersion(Utf8JsonWriter writer, string name, FileVersion? version)
    {
        if (version is null)
        {
            writer.WriteNull(name);
            return;
        }

        writer.WriteStartObject(name);
        writer.WriteNumber("size", version.Value.Size);
        writer.WriteString("sha256", version.Value.Sha256);
        writer.WriteEndObject();
    }

    /// <summary>
    /// A commit record has Plan null; Read tells the two kinds apart by that alone.
    /// </summary>
    private sealed record Record(string ReleaseId, UpdatePlan? Plan);

    /// <summary>
    /// Thrown only during parsing; TryParseRecord turns its message into the error text.
    /// </summary>
    private sealed class RecordException(string message) : Exception(message);
}
