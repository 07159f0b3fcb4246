/*
 * Lists network adapters as NetworkAdapterFacts (interface type and hardware address) read from
 * GetAdaptersAddresses. Read retries with the buffer size the API asks for. Walk follows the
 * returned linked list and checks every entry against the buffer bounds before reading it. Null
 * means the data could not be read or looked inconsistent; an empty list means the system reports
 * no adapters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Cymevo.Licensing.Windows
{
    // Reads the few used fields of IP_ADAPTER_ADDRESSES at fixed offsets instead of marshalling a managed struct.
    internal static class NetworkAdapterReader
    {
        /// <summary>
        /// These offsets match the 64-bit layout of IP_ADAPTER_ADDRESSES.
        /// </summary>
        private const int LengthOffset = 0;
        private const int NextOffset = 8;
        private const int PhysicalAddressOffset = 80;
        private const int PhysicalAddressLengthOffset = 88;
        private const int IfTypeOffset = 100;
        /// <summary>
        /// Every field read ends within the first 104 bytes of an entry: IfType starts at offset
        /// 100 and is four bytes long.
        /// </summary>
        private const int MinimumEntryLength = 104;
        private const int MaxAdapterAddressLength = 8;

        // Skip anycast, multicast and DNS server addresses.
        private const uint AdapterFlags = 0x2 | 0x4 | 0x8;

        private const uint InitialBufferBytes = 15000;
        private const uint MaxBufferBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Allows up to four calls, since the list can grow between a too-small call and the retry.
        /// </summary>
        private const int Attempts = 4;
        private const int MaxAdapters = 1024;

        internal static List<NetworkAdapterFacts> Read()
        {
            uint size = InitialBufferBytes;
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                IntPtr buffer = NativeBuffer.Allocate((int)size);
                try
                {
                    uint requested = size;
                    // Family 0 requests adapters of every address family. On overflow, requested
                    // is updated to the size needed.
                    uint status = NativeIpHlpApi.GetAdaptersAddresses(0, AdapterFlags, IntPtr.Zero, buffer, ref requested);
                    if (status == NativeIpHlpApi.ErrorNoData)
                    {
                        return new List<NetworkAdapterFacts>();
                    }

                    if (status == NativeIpHlpApi.ErrorBufferOverflow)
                    {
                        // The retry happens only when the needed size grew and stays within
                        // MaxBufferBytes. For example, a 15000-byte buffer and a request for 20000
                        // lead to a second call with 20000 bytes.
                        if (requested <= size || requested > MaxBufferBytes)
                        {
                            return null;
                        }

                        size = requested;
                        continue;
                    }

                    if (status != NativeIpHlpApi.Success)
                    {
                        return null;
                    }

                    // Walk runs before the finally frees the buffer, because the entries and their
                    // Next pointers lie inside it.
                    return Walk(buffer, size);
                }
                finally
                {
                    NativeBuffer.Free(buffer);
                }
            }

            return null;
        }

        private static List<NetworkAdapterFacts> Walk(IntPtr buffer, uint size)
        {
            List<NetworkAdapterFacts> result = new List<NetworkAdapterFacts>();
            long start = buffer.ToInt64();
            long end = start + size;
            for (IntPtr entry = buffer; entry != IntPtr.Zero; entry = Marshal.ReadIntPtr(entry, NextOffset))
            {
                long begin = entry.ToInt64();
                // The entry must start inside the buffer with room for MinimumEntryLength bytes.
                // At most MaxAdapters entries are accepted, which also ends a list that loops back
                // on itself.
                if (result.Count >= MaxAdapters || begin < start || begin > end - MinimumEntryLength)
                {
                    return null;
                }

                long length = unchecked((uint)Marshal.ReadInt32(entry, LengthOffset));
                // The entry's own Length field must cover the fields read and keep the entry
                // inside the buffer.
                if (length < MinimumEntryLength || begin + length > end)
                {
                    return null;
                }

                int macLength = Marshal.ReadInt32(entry, PhysicalAddressLengthOffset);
                // The hardware address sits in an 8-byte inline array, so lengths above
                // MaxAdapterAddressLength are rejected.
                if (macLength < 0 || macLength > MaxAdapterAddressLength)
                {
                    return null;
                }

                byte[] mac = new byte[macLength];
                for (int i = 0; i < macLength; i++)
                {
                    mac[i] = Marshal.ReadByte(entry, PhysicalAddressOffset + i);
                }

                result.Add(new NetworkAdapterFacts(Marshal.ReadInt32(entry, IfTypeOffset), mac));
            }

            return result;
        }
    }
}
