/*
 * Classifies and names Win32 error codes for the updater's file work: Swap uses IsInUse to report
 * a failed move as CymevoRunning rather than IoError, and Describe to name the code in its
 * message.
 */
namespace Cymevo.Updater;

/// <summary>
/// The Win32 error codes the updater classifies and names.
/// </summary>
internal static class Win32Errors
{
    internal const int FileNotFound = 2;
    internal const int PathNotFound = 3;
    internal const int AccessDenied = 5;
    internal const int SharingViolation = 32;
    internal const int LockViolation = 33;
    internal const int DirectoryNotEmpty = 145;
    internal const int UserMappedFile = 1224;

    internal static bool IsInUse(int error)
    {
        // AccessDenied counts as in use here, together with sharing, lock and mapped-file errors.
        return error is AccessDenied or SharingViolation or LockViolation or UserMappedFile;
    }

    internal static bool IsOpenElsewhere(int error)
    {
        // Narrower than IsInUse: AccessDenied and UserMappedFile do not count.
        return error is SharingViolation or LockViolation;
    }

    // The native error code of a failed file operation, or 0 when the exception carries none.
    internal static int Of(Exception exception)
    {
        if (exception is NativeFileException native)
        {
            return native.NativeErrorCode;
        }
        var hresult = exception.HResult;
        // Only an HRESULT of the form 0x8007xxxx carries a Win32 code; for example 0x80070020
        // passes and yields 0x20, which is 32, SharingViolation.
        if ((hresult & unchecked((int)0xFFFF0000)) != unchecked((int)0x80070000))
        {
            return 0;
        }
        return hresult & 0xFFFF;
    }

    internal static string Describe(int error)
    {
        // Codes without a name here still appear as "error N".
        return error switch
        {
            FileNotFound => "FILE_NOT_FOUND (2)",
            PathNotFound => "PATH_NOT_FOUND (3)",
            AccessDenied => "ACCESS_DENIED (5)",
            17 => "NOT_SAME_DEVICE (17)",
            SharingViolation => "SHARING_VIOLATION (32)",
            LockViolation => "LOCK_VIOLATION (33)",
            80 => "FILE_EXISTS (80)",
            112 => "DISK_FULL (112)",
            DirectoryNotEmpty => "DIR_NOT_EMPTY (145)",
            183 => "ALREADY_EXISTS (183)",
            UserMappedFile => "USER_MAPPED_FILE (1224)",
            _ => $"error {error}",
        };
    }
}
