/*
 * Fetches the raw SMBIOS firmware table with GetSystemFirmwareTable and returns a managed copy.
 * Returns null when the table is unavailable, empty or larger than 1 MiB.
 */
using System;

namespace Cymevo.Licensing.Windows
{
    internal static class SmbiosTableReader
    {
        // 'RSMB' as a little-endian provider signature (RSMB 0x52534D42).
        private const uint RawSmbiosProvider = 0x52534D42;
        private const uint MaxTableBytes = 1024 * 1024;

        internal static byte[] Read()
        {
            // A call with no buffer returns the size needed.
            uint size = NativeKernel32.GetSystemFirmwareTable(RawSmbiosProvider, 0, IntPtr.Zero, 0);
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (size == 0 || size > MaxTableBytes)
                {
                    return null;
                }

                IntPtr buffer = NativeBuffer.Allocate((int)size);
                try
                {
                    uint returned = NativeKernel32.GetSystemFirmwareTable(RawSmbiosProvider, 0, buffer, size);
                    if (returned == 0)
                    {
                        return null;
                    }

                    // A return value above size means the table grew after it was sized. The loop
                    // then retries with the new size, at most three times in all.
                    if (returned <= size)
                    {
                        return NativeBuffer.CopyOut(buffer, (int)returned);
                    }

                    size = returned;
                }
                finally
                {
                    NativeBuffer.Free(buffer);
                }
            }

            return null;
        }
    }
}
