using System.Globalization;
using System.Text;
using System.Text.Json;
using Cymevo.Launcher.Platform;
using Cymevo.Licensing;
using Dpapi = Cymevo.Licensing.Windows.Dpapi;
using DpapiScope = Cymevo.Licensing.Windows.DpapiScope;

namespace Cymevo.Launcher.Session;

/// <summary>
/// The signed-in account's remembered session, protected for this Windows user.
/// </summary>
/// <remarks>
/// <para>DPAPI with <see cref="DpapiScope.CurrentUser"/>, and nothing weaker: under a machine
///     scope any local user could unprotect it.</para>
/// <para><see cref="Entropy"/> is a second barrier on top of the user key.</para>
/// <para>Persisted through a temporary file, flushed to disk and then replaced in the same folder.
///       The plaintext JSON never reaches the disk — not even its temporary file.</para>
/// <para>A file that cannot be read back is treated as no session: <see cref="Read"/>
///     returns <see langword="null"/> and leaves the file exactly where it was, so a transient
///     failure can never delete a session. Only <see cref="Delete"/> removes it.</para>
/// </remarks>
public sealed class SessionStore
{
    /// <summary>The session file.</summary>
    public const string FileName = "session.bin";

    /// <summary>
    /// Additional DPAPI entropy.
    /// </summary>
    public const string Entropy = "valtelor.CymeVo.session.v1";

    /// <summary>
    /// A record under any other version reads as no session, which amounts to being signed out.
    /// </summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// Twice anything real, and a hard ceiling on what is read into memory.
    /// </summary>
    private const int MaxFileBytes = 65_536;

    /// <summary>A store in <paramref name="folder"/>, which must already exist where used.</summary>
    public SessionStore(string folder)
    {
        if (!Path.IsPathFullyQualified(folder))
            throw new ArgumentException("The session folder must be absolute.", nameof(folder));

        Folder = folder;
    }

    /// <summary>The folder the session file lives in.</summary>
    public string Folder { get; }

    /// <summary>The session file itself.</summary>
    public string FilePath => Path.Combine(Folder, FileName);

    /// <summary>
    /// The per-user session folder (<c>%LocalAppData%\valtelor\CymeVo Launcher</c>).
    /// </summary>
    public static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "valtelor", "CymeVo Launcher");

    /// <summary>
    /// The remembered session, or <see langword="null"/> when there is none this process can use.
    /// </summary>
    /// <remarks>
    /// Every reason for <see langword="null"/> — nothing on disk, an unreadable file, a protection
    /// this user cannot open, a malformed record — is the same answer: there is no session here to
    /// resume with.
    /// </remarks>
    public SessionRecord? Read()
    {
        byte[]? stored    = null;
        byte[]? plaintext = null;

        try
        {
            var info = new FileInfo(FilePath);
            // An oversized file reads as no session and is left on disk untouched.
            if (!info.Exists || info.Length > MaxFileBytes)
                return null;

            stored = File.ReadAllBytes(FilePath);
            // The entropy bytes must match those used in Write exactly. Changing the constant or
            // its encoding makes every stored session unreadable, which is read as no session.
            if (!Dpapi.TryUnprotect(stored, Encoding.ASCII.GetBytes(Entropy), out plaintext))
                return null;

            using JsonDocument document = JsonDocument.Parse(plaintext);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // GetInt32 throws FormatException for a fractional or out-of-range number. The catch
            // below lists it, so such a file is also no session.
            if (!root.TryGetProperty("version", out JsonElement version) ||
                version.ValueKind != JsonValueKind.Number ||
                version.GetInt32() != FormatVersion)
                return null;

            string? refresh = Text(root, "refresh_token");
            string? subject = Text(root, "sub");
            string? email   = Text(root, "email");
            string? signed  = Text(root, "signed_in_at");
            // The token and subject must be non-empty. The email must be present but may be empty.
            if (string.IsNullOrEmpty(refresh) || string.IsNullOrEmpty(subject) ||
                email is null || signed is null)
                return null;

            // In this pattern Z is a literal character, not an offset. AssumeUniversal is what
            // makes the parsed time UTC; without it, the time would be read as local.
            if (!DateTimeOffset.TryParseExact(signed, "yyyy-MM-ddTHH:mm:ssZ",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out DateTimeOffset signedInAt))
                return null;

            return new SessionRecord(refresh, subject, email, signedInAt);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException
                  or FormatException or InvalidOperationException)
        {
            return null;
        }
        finally
        {
            // This runs on every exit, so the early returns above also clear both buffers.
            SecureBuffer.Clear(stored);
            SecureBuffer.Clear(plaintext);  // decrypted from DPAPI — the plaintext does not outlive this call
        }
    }

    /// <summary>
    /// Remembers <paramref name="record"/>; <see langword="true"/> only when it actually reached the disk.
    /// </summary>
    public bool Write(SessionRecord record)
    {
        byte[]? plaintext = null;
        byte[]? sealed_   = null;
        // This is the same temporary name that Delete removes.
        string temporary  = FilePath + ".tmp";

        try
        {
            // The JSON is built only in memory. Only the DPAPI output below is ever written.
            using (var buffer = new MemoryStream())
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WriteNumber("version", FormatVersion);
                writer.WriteString("refresh_token", record.RefreshToken);
                writer.WriteString("sub", record.Subject);
                writer.WriteString("email", record.Email);
                writer.WriteString("signed_in_at",
                    record.SignedInAt.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ",
                        CultureInfo.InvariantCulture));
                writer.WriteEndObject();
                // The flush must come before ToArray, or bytes the writer still holds would be
                // missing from the array.
                writer.Flush();

                plaintext = buffer.ToArray();
                // GetBuffer returns the whole backing array, spare capacity included, so all of it
                // is cleared.
                Array.Clear(buffer.GetBuffer());  // the stream's own buffer still holds the plaintext
            }

            // If protection fails, this returns before anything touches the disk, so an existing
            // session file stays as it was.
            if (!Dpapi.TryProtect(plaintext, Encoding.ASCII.GetBytes(Entropy),
                    DpapiScope.CurrentUser, out sealed_))
                return false;

            // The folder is created only once there is ciphertext to write.
            Directory.CreateDirectory(Folder);

            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(sealed_);
                stream.Flush(flushToDisk: true);
            }

            return NativeFiles.Replace(temporary, FilePath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            TryDelete(temporary);  // never leave a half-written credential behind
            return false;
        }
        finally
        {
            SecureBuffer.Clear(plaintext); // the refresh token never outlives the write attempt
            SecureBuffer.Clear(sealed_);
        }
    }

    /// <summary>Signs this machine out, by removing the remembered session if there is one.</summary>
    public void Delete()
    {
        // A write interrupted before its replace can leave a protected copy in the temporary file,
        // so signing out removes that too.
        TryDelete(FilePath);
        TryDelete(FilePath + ".tmp");
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Already gone, or locked: either way there is nothing for the caller to act on.
        }
    }

    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
}
