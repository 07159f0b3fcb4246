/*
 * Reads raw SMBIOS data: an 8-byte header whose bytes 4 to 7 give the table length, then the
 * structures. It keeps the serial string of the first type 2 structure and the 16 UUID bytes of
 * the first type 1 structure, then Board hands both to FingerprintNormaliser. Each structure is a
 * formatted part whose length is in its second byte, followed by strings that end in a double
 * zero. Parsing stops without an error at the first inconsistency, and any value not yet found
 * stays null.
 */
using System;

namespace Cymevo.Licensing
{
    public static class SmbiosParser
    {
        private const int RawHeaderLength = 8;

        public static string Board(byte[] rawSmbiosData)
        {
            ReadBoardFacts(rawSmbiosData, out string baseboardSerial, out byte[] systemUuid);
            return FingerprintNormaliser.Board(baseboardSerial, systemUuid);
        }

        public static void ReadBoardFacts(byte[] rawSmbiosData, out string baseboardSerial, out byte[] systemUuid)
        {
            // Both outputs start as null, so each early return or break leaves a value not found
            // as null.
            baseboardSerial = null;
            systemUuid = null;
            if (rawSmbiosData == null || rawSmbiosData.Length < RawHeaderLength)
            {
                return;
            }

            // The header's 32-bit value is the length of the table behind it;
            // reading never goes past the end of the array handed over.
            long tableLength = (uint)(rawSmbiosData[4] | (rawSmbiosData[5] << 8) | (rawSmbiosData[6] << 16) | (rawSmbiosData[7] << 24));
            // The little-endian length is capped by the bytes actually present. Example: a
            // 108-byte array whose header says 1000 gives end = 8 + min(1000, 100) = 108; a header
            // saying 40 gives end = 48.
            int end = RawHeaderLength + (int)Math.Min(tableLength, rawSmbiosData.Length - RawHeaderLength);
            bool foundBoard = false;
            bool foundSystem = false;

            int offset = RawHeaderLength;
            // Four bytes are the least a structure header needs: type, length and a two-byte
            // handle.
            while (offset + 4 <= end)
            {
                int type = rawSmbiosData[offset];
                int length = rawSmbiosData[offset + 1];
                // Shorter than a structure header, or running past the table, means the data is not SMBIOS.
                if (length < 4 || offset + length > end)
                {
                    break;
                }
                int stringsStart = offset + length;
                // next is the offset just after the strings area's double zero. If no double zero
                // comes before end, the remaining bytes are not a complete structure and parsing
                // stops.
                int next = FindStructureEnd(rawSmbiosData, stringsStart, end);
                if (next < 0)
                {
                    break;
                }

                // A later structure of the same type never overwrites the first one found.
                if (type == 2 && foundBoard == false)
                {
                    foundBoard = true;
                    // Byte 7 holds the serial's string number, so the formatted part must be
                    // longer than 7 for that byte to belong to this structure.
                    if (length > 7)
                    {
                        int serialNumber = rawSmbiosData[offset + 7];
                        baseboardSerial = ReadString(rawSmbiosData, stringsStart, end, serialNumber);
                    }
                }
                else if (type == 1 && foundSystem == false)
                {
                    foundSystem = true;
                    // The UUID takes bytes 8 to 23, so the formatted part needs at least 0x18 = 24
                    // bytes.
                    if (length >= 0x18)
                    {
                        // The UUID is kept as raw bytes in table order.
                        byte[] uuid = new byte[16];
                        Array.Copy(rawSmbiosData, offset + 8, uuid, 0, 16);
                        systemUuid = uuid;
                    }
                }

                // This test comes after the type handling, so the end marker is itself parsed like
                // any other structure first.
                if (type == 127)
                {
                    // End of table.
                    break;
                }

                offset = next;
            }
        }

        // Returns the offset after the terminating double zero, -1 if absent.
        private static int FindStructureEnd(byte[] data, int start, int end)
        {
            // i + 1 < end keeps both bytes of the pair inside the table. Example: an empty strings
            // area is just two zeros and returns start + 2; "AB" then two zeros at offset 100
            // returns 104.
            for (int i = start; i + 1 < end; i++)
            {
                if (data[i] == 0 && data[i + 1] == 0)
                {
                    return i + 2;
                }
            }
            return -1;
        }

        // Number 0 means "no string".
        private static string ReadString(byte[] data, int start, int end, int number)
        {
            if (number == 0)
            {
                return null;
            }
            // Strings are numbered from 1 in order. A zero byte at a string's start marks the end
            // of the area, so a number past the last string returns null.
            int current = 1;
            int position = start;
            while (position < end && data[position] != 0)
            {
                int zero = position;
                while (zero < end && data[zero] != 0)
                {
                    zero++;
                }
                if (current == number)
                {
                    char[] chars = new char[zero - position];
                    for (int i = 0; i < chars.Length; i++)
                    {
                        // Each byte becomes the char with the same code, with no text decoding.
                        chars[i] = (char)data[position + i];
                    }
                    return new string(chars);
                }
                current++;
                position = zero + 1;
            }
            return null;
        }
    }
}
