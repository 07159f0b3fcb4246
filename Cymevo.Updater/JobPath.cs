namespace Cymevo.UpdateHelper;

/// <summary>
/// The rule every path of a job is held to, by the launcher before it writes the job and by the
/// helper before it reads one: the jobs folder is writable by the user, so only a plain absolute
/// local path counts.
/// </summary>
public static class JobPath
{
    /// <summary>The longest path a job may name.</summary>
    public const int MaxLength = 240;

    /// <summary>What is wrong with <paramref name="path"/>, or null when it may be used.</summary>
    public static string? Problem(string path) =>
        string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) ? "is not an absolute path"
        : path.StartsWith(@"\\", StringComparison.Ordinal) ? "is a network or device path"
        : path.Length > MaxLength ? "is longer than " + MaxLength + " characters"
        : path.Contains('"') || path.Split('/', '\\').Any(part => part is "." or "..") ? "has a quote or a '.' or '..' part"
        : null;
}
