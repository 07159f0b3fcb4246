/*
 * Reads and writes registry values through native calls; on unsupported platforms reads give null
 * and writes false. Both read forms go through Read, which asks for the size, allocates, reads,
 * copies out and may retry. WriteBinary creates or opens the key and then sets the value. Every
 * unmanaged buffer is released in a finally.
 */
using System;
using System.Runtime.InteropServices;

namespace Cymevo.Licensing.Windows
{
    /// <summary>
    /// The few registry reads and writes the library needs, over NativeAdvapi32. Reads see the
    /// 64-bit view. A missing key or value, a value of another type or one over the cap is null.
    /// </summary>
    internal static class WindowsRegistry
    {
        /// <summary>
        /// A string value over 64 KiB, counting its terminator, reads as null.
        /// </summary>
        private const int MaxStringBytes = 64 * 1024;

        internal static string? ReadString(IntPtr hkey, string subKey, string valueName)
        {
            // The type flag makes a value of any other type fail, so it reads as null.
            byte[]? data = Read(hkey, subKey, valueName, NativeAdvapi32.RrfRtRegSz, MaxStringBytes);
            if (data == null)
            {
                return null;
            }
            // The value arrives as UTF-16 with its terminator, which is cut off here.
            string text = System.Text.Encoding.Unicode.GetString(data, 0, data.Length & ~1);
            // Everything from the first NUL is cut. Bytes of "ab" plus terminator, 6 in all, give
            // "ab", and an odd count such as 7 first drops its last byte.
            int nul = text.IndexOf('\0');
            return nul < 0 ? text : text.Substring(0, nul);
        }

        internal static byte[]? ReadBinary(IntPtr hkey, string subKey, string valueName, int maxBytes)
        {
            // The caller chooses the size cap for binary values.
            return Read(hkey, subKey, valueName, NativeAdvapi32.RrfRtRegBinary, maxBytes);
        }

        /// <summary>Creates the key when missing; true when the value was written.</summary>
        internal static bool WriteBinary(IntPtr hkey, string subKey, string valueName, byte[] data)
        {
            // The supported check comes before any native call.
            if (!WindowsPlatform.IsSupported)
            {
                return false;
            }
            // The pointers start at zero so the finally releases only what was set up.
            IntPtr pSubKey = IntPtr.Zero;
            IntPtr pValue = IntPtr.Zero;
            IntPtr pData = IntPtr.Zero;
            IntPtr key = IntPtr.Zero;
            try
            {
                pSubKey = NativeBuffer.Utf16(subKey);
                pValue = NativeBuffer.Utf16(valueName);
                // The key is opened with set-value access only. Non-volatile means it persists
                // across restarts.
                if (NativeAdvapi32.RegCreateKeyExW(hkey, pSubKey, 0, IntPtr.Zero, NativeAdvapi32.RegOptionNonVolatile, NativeAdvapi32.KeySetValue,
                    IntPtr.Zero, out key, IntPtr.Zero) != NativeAdvapi32.ErrorSuccess)
                {
                    // Resetting the handle on failure keeps the finally from closing a handle that
                    // was never opened.
                    key = IntPtr.Zero;
                    return false;
                }
                pData = NativeBuffer.CopyIn(data);
                return NativeAdvapi32.RegSetValueExW(key, pValue, 0, NativeAdvapi32.RegBinary, pData, (uint)data.Length) == NativeAdvapi32.ErrorSuccess;
            }
            finally
            {
                if (key != IntPtr.Zero)
                {
                    NativeAdvapi32.RegCloseKey(key);
                }
                // The data copy is cleared and freed using the caller's array length.
                NativeBuffer.ZeroAndFree(pData, data.Length);
                NativeBuffer.Free(pValue);
                NativeBuffer.Free(pSubKey);
            }
        }

        private static byte[]? Read(IntPtr hkey, string subKey, string valueName, uint typeFlag, int maxBytes)
        {
            if (!WindowsPlatform.IsSupported)
            {
                return null;
            }
            IntPtr pSubKey = IntPtr.Zero;
            IntPtr pValue = IntPtr.Zero;
            try
            {
                pSubKey = NativeBuffer.Utf16(subKey);
                pValue = NativeBuffer.Utf16(valueName);
                // This flag forces the 64-bit registry view.
                uint flags = typeFlag | NativeAdvapi32.RrfSubkeyWow6464Key;
                // The first call asks for the size; the value can grow in between, so a few tries.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // A zero size with a zero buffer asks only for the value's length.
                    uint size = 0;
                    // Absence, a wrong type or a size over the cap all give null. With a cap of
                    // 65536, a value of 70000 bytes is refused before any allocation.
                    if (NativeAdvapi32.RegGetValueW(hkey, pSubKey, pValue, flags, IntPtr.Zero, IntPtr.Zero, ref size) != NativeAdvapi32.ErrorSuccess ||
                        size > (uint)maxBytes)
                    {
                        return null;
                    }
                    IntPtr buffer = NativeBuffer.Allocate((int)size);
                    try
                    {
                        uint written = size;
                        int status = NativeAdvapi32.RegGetValueW(hkey, pSubKey, pValue, flags, IntPtr.Zero, buffer, ref written);
                        // More data means the value grew after sizing, so the loop asks for the
                        // size again. The finally still runs on continue.
                        if (status == NativeAdvapi32.ErrorMoreData)
                        {
                            continue;
                        }
                        // A written count larger than the buffer is refused rather than copied.
                        if (status != NativeAdvapi32.ErrorSuccess || written > size)
                        {
                            return null;
                        }
                        // Exactly the written bytes are copied out, then the buffer is cleared and
                        // freed.
                        return NativeBuffer.CopyOut(buffer, (int)written);
                    }
                    finally
                    {
                        NativeBuffer.ZeroAndFree(buffer, (int)size);
                    }
                }
                // Three growths in a row give null.
                return null;
            }
            finally
            {
                NativeBuffer.Free(pValue);
                NativeBuffer.Free(pSubKey);
            }
        }
    }
}
