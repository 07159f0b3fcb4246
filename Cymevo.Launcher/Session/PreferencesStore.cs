using System.Text.Json;
using Cymevo.Launcher.Platform;

namespace Cymevo.Launcher.Session;

/// <summary>
/// The launcher's own small settings, kept in a file next to the session.
/// </summary>
/// <remarks>
/// <para>It is plain JSON with no signature. A file that cannot be read at all is the user's
///     settings lost, never an error shown to them; the language then falls back to the automatic
///     choice and the start-with-Windows setting to its default (enabled).</para>
/// <para>Persisted through a temporary file, flushed to disk and then replaced in the same folder.</para>
/// </remarks>
public sealed class PreferencesStore
{
    /// <summary>The settings file.</summary>
    public const string FileName = "preferences.json";

    /// <summary>
    /// The member name the start-with-Windows setting is stored under.
    /// </summary>
    public const string StartWithWindowsMember = "start_with_windows";

    /// <summary>
    /// Read gives the empty reading for any other version, so raising this makes every existing
    /// file read as defaults until it is next written.
    /// </summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// Twice anything real, and a hard ceiling on what is read into memory.
    /// </summary>
    private const int MaxFileBytes = 4096;

    /// <summary>A store over <paramref name="folder"/>.</summary>
    public PreferencesStore(string folder)
    {
        if (!Path.IsPathFullyQualified(folder))
            throw new ArgumentException("The preferences folder must be absolute.", nameof(folder));

        Folder = folder;
    }

    /// <summary>The folder the settings file lives in.</summary>
    public string Folder { get; }

    /// <summary>The settings file itself.</summary>
    public string FilePath => Path.Combine(Folder, FileName);

    /// <summary>
    /// The remembered language choice, or <see cref="LanguageChoice.Automatic"/> when none is kept.
    /// </summary>
    /// <remarks>
    /// Automatic for a missing file, a malformed one and a value this version does not know alike.
    /// </remarks>
    public LanguageChoice ReadLanguage() => Read().Language switch
    {
        "en" => LanguageChoice.English,
        "de" => LanguageChoice.German,
        "fr" => LanguageChoice.French,
        _    => LanguageChoice.Automatic,
    };

    /// <summary>
    /// Remembers <paramref name="choice"/>; <see langword="true"/> only when it reached the disk.
    /// </summary>
    /// <remarks>
    /// The other members are carried across exactly as read, so writing one setting never
    /// destroys another.
    /// </remarks>
    public bool WriteLanguage(LanguageChoice choice)
    {
        string code = choice switch
        {
            LanguageChoice.English => "en",
            LanguageChoice.German  => "de",
            LanguageChoice.French  => "fr",
            _                      => "auto",
        };
        // The file is read first so the start-with-Windows member survives. If that read comes
        // back empty, the write starts from nothing and only the language is kept.
        return Write(Read() with { Language = code });
    }

    /// <summary>
    /// Whether the launcher is to start with Windows; on unless the file says otherwise.
    /// </summary>
    public bool ReadStartWithWindows() => Read().StartWithWindows ?? true;

    /// <summary>
    /// Remembers the start-with-Windows setting, carrying every other member across as read,
    /// exactly like <see cref="WriteLanguage"/>.
    /// </summary>
    public bool WriteStartWithWindows(bool on) =>
        Write(Read() with { StartWithWindows = on });

    /// <summary>
    /// Everything the file says, reduced to what this version understands. Any reason for that
    /// to be nothing — missing, unreadable, malformed, or a version it does not know — yields the
    /// empty reading; the file is never repaired in place, because the next write replaces it
    /// whole anyway.
    /// </summary>
    private Preferences Read()
    {
        try
        {
            var info = new FileInfo(FilePath);
            // The size is checked before anything is loaded. An oversized file reads as missing
            // and is never truncated or partly parsed.
            if (!info.Exists || info.Length > MaxFileBytes)
                return Preferences.Empty;

            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(FilePath));
            JsonElement root = document.RootElement;
            // The version must be a number that fits an Int32 and equals FormatVersion exactly.
            // Anything else, a string "1" included, gives the empty reading.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out JsonElement version) ||
                version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int number) ||
                number != FormatVersion)
                return Preferences.Empty;

            // A member of the wrong type reads as absent on its own, without discarding the other
            // member.
            return new Preferences(Text(root, "language"), Flag(root, StartWithWindowsMember));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return Preferences.Empty;
        }
    }

    /// <summary>
    /// A language stored as anything but a string reads as absent, which ReadLanguage turns into
    /// Automatic.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// A boolean member, or <see langword="null"/> when absent or of another type.
    /// </summary>
    private static bool? Flag(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement element) &&
        element.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? element.GetBoolean()
            : null;

    private bool Write(Preferences preferences)
    {
        // The temporary file sits in the same folder as the target so the replace never crosses
        // volumes. FileShare.None makes a second concurrent writer fail with IOException, which
        // returns false.
        string temporary = FilePath + ".tmp";
        try
        {
            Directory.CreateDirectory(Folder);

            // FileMode.Create truncates a temporary file left behind by an earlier attempt.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The writer is disposed, and so emptied into the stream, before the stream is
                // flushed to disk. That order is why the using blocks are nested.
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("version", FormatVersion);
                    // A null language is written as "auto", which reads back as Automatic, the
                    // same as an absent member.
                    writer.WriteString("language", preferences.Language ?? "auto");
                    // An absent setting stays absent rather than being written as true, so its
                    // default lives only in ReadStartWithWindows.
                    if (preferences.StartWithWindows is { } on)
                        writer.WriteBoolean(StartWithWindowsMember, on);
                    writer.WriteEndObject();
                }
                stream.Flush(flushToDisk: true);
            }

            return NativeFiles.Replace(temporary, FilePath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false; // kept for this session only
        }
    }

    /// <summary>
    /// The settings file's content, each member nullable so that an absent one stays absent.
    /// </summary>
    /// <param name="Language">The language code, or <see langword="null"/> when absent.</param>
    /// <param name="StartWithWindows">The setting, or <see langword="null"/> when absent or of
    /// another type.</param>
    private sealed record Preferences(string? Language, bool? StartWithWindows)
    {
        /// <summary>The reading when there is no file or nothing in it — every member absent.</summary>
        public static readonly Preferences Empty = new(Language: null, StartWithWindows: null);
    }
}
