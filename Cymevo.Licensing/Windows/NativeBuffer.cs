/*
 * Helpers around unmanaged HGlobal memory for the interop code: allocate, copy bytes in and out,
 * wipe, free, and convert UTF-16 strings. Free and ZeroAndFree accept a null pointer, so callers
 * can release in a finally without tracking what was allocated.
 */
using System;
using System.Runtime.InteropServices;

namespace Cymevo.Licensing.Windows
{
    internal static class NativeBuffer
    {
        private const int ZeroChunkLength = 64 * 1024;

        internal static IntPtr Allocate(int length)
        {
            // Allocates at least one byte, so even an empty request gets a real pointer.
            return Marshal.AllocHGlobal(Math.Max(length, 1));
        }

        internal static IntPtr CopyIn(byte[] data)
        {
            IntPtr buffer = Allocate(data.Length);
            if (data.Length != 0)
            {
                Marshal.Copy(data, 0, buffer, data.Length);
            }

            return buffer;
        }

        internal static byte[] CopyOut(IntPtr source, int length)
        {
            byte[] data = new byte[length];
            if (length > 0)
            {
                Marshal.Copy(source, data, 0, length);
            }

            return data;
        }

        internal static void Zero(IntPtr buffer, int length)
        {
            if (buffer == IntPtr.Zero || length <= 0)
            {
                return;
            }

            // Wipes in chunks from one zero array of at most 64 KiB. For 150000 bytes the copies
            // are 65536, 65536 and 18928 bytes.
            byte[] zeros = new byte[Math.Min(length, ZeroChunkLength)];
            int offset = 0;
            while (offset < length)
            {
                Marshal.Copy(zeros, 0, IntPtr.Add(buffer, offset), Math.Min(zeros.Length, length - offset));
                offset += zeros.Length;
            }
        }

        internal static void ZeroAndFree(IntPtr buffer, int length)
        {
            if (buffer == IntPtr.Zero)
            {
                return;
            }

            Zero(buffer, length);
            Marshal.FreeHGlobal(buffer);
        }

        internal static IntPtr Utf16(string text)
        {
            return Marshal.StringToHGlobalUni(text);
        }

        internal static void Free(IntPtr buffer)
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        internal static string ReadUtf16(IntPtr buffer, int charCount)
        {
            if (charCount <= 0)
            {
                return string.Empty;
            }

            // The buffer may hold a NUL within the given count, and the string is cut at that
            // point.
            string value = Marshal.PtrToStringUni(buffer, charCount);
            int nul = value.IndexOf('\0');
            return nul < 0 ? value : value.Substring(0, nul);
        }
    }
}
