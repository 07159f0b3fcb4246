/*
 * Reads the serial number of the volume that holds the Windows directory. It gets the directory
 * path, reduces it to a drive root such as "C:\" and asks GetVolumeInformationW for the serial.
 * Any unexpected path form or API failure returns null.
 */
using System;

namespace Cymevo.Licensing.Windows
{
    internal static class VolumeSerialReader
    {
        private const uint InitialChars = 261;
        private const uint MaxChars = 32768;

        // Reads the serial of the volume that holds the Windows directory (GetWindowsDirectoryW).
        internal static uint? Read()
        {
            string windows = ReadWindowsDirectory();
            // Only a drive-letter path is handled; a UNC or other form returns null rather than a
            // guessed root.
            if (windows == null || windows.Length < 3 || !IsAsciiLetter(windows[0]) || windows[1] != ':' || windows[2] != '\\')
            {
                return null;
            }

            IntPtr root = IntPtr.Zero;
            try
            {
                root = NativeBuffer.Utf16(windows.Substring(0, 3));
                // Only the serial is requested; every other output is passed as a null pointer
                // with zero length.
                if (NativeKernel32.GetVolumeInformationW(root, IntPtr.Zero, 0, out uint serial, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0) == 0)
                {
                    return null;
                }

                return serial;
            }
            finally
            {
                NativeBuffer.Free(root);
            }
        }

        private static string ReadWindowsDirectory()
        {
            uint capacity = InitialChars;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                IntPtr buffer = NativeBuffer.Allocate((int)capacity * 2);
                try
                {
                    uint chars = NativeKernel32.GetWindowsDirectoryW(buffer, capacity);
                    if (chars == 0)
                    {
                        return null;
                    }

                    // GetWindowsDirectoryW returns the length without the terminator on success,
                    // and the needed size when the buffer is too small, so a count below capacity
                    // means the path fit.
                    if (chars < capacity)
                    {
                        return NativeBuffer.ReadUtf16(buffer, (int)chars);
                    }

                    if (chars >= MaxChars)
                    {
                        return null;
                    }

                    // For example, a capacity of 261 and a return of 300 lead to a retry with a
                    // capacity of 301.
                    capacity = checked(chars + 1);
                }
                finally
                {
                    NativeBuffer.Free(buffer);
                }
            }

            return null;
        }

        private static bool IsAsciiLetter(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }
    }
}
