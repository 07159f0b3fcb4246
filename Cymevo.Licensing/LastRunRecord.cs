using System;
using System.Buffers.Binary;

namespace Cymevo.Licensing
{
    /// <summary>
    /// The last-run record: exactly 8 bytes, the UTC time's ticks as a little-endian Int64. The
    /// store keeps it twice, DPAPI-protected.
    /// </summary>
    public static class LastRunRecord
    {
        public const int Length = 8;

        public static byte[] Build(DateTime valueUtc)
        {
            byte[] record = new byte[Length];
            BinaryPrimitives.WriteInt64LittleEndian(record, valueUtc.Ticks);
            return record;
        }

        /// <summary>
        /// The later of the two records. A null, short, long or out-of-range record counts as
        /// absent; null when neither is usable.
        /// </summary>
        public static DateTime? ReadMaximum(byte[]? first, byte[]? second)
        {
            DateTime? a = Read(first);
            DateTime? b = Read(second);
            if (a.HasValue && b.HasValue)
            {
                return a.Value >= b.Value ? a : b;
            }
            return a ?? b;
        }

        /// <summary>
        /// After a pass: the later of now and the last run, so the record never moves back, but
        /// never past the chosen license's check_in_by. The result is UTC.
        /// </summary>
        public static DateTime ValueToWrite(DateTime? lastRun, DateTime now, DateTime checkInBy)
        {
            long ticks = now.Ticks;
            if (lastRun.HasValue && lastRun.Value.Ticks > ticks)
            {
                ticks = lastRun.Value.Ticks;
            }
            if (ticks > checkInBy.Ticks)
            {
                ticks = checkInBy.Ticks;
            }
            return new DateTime(ticks, DateTimeKind.Utc);
        }

        private static DateTime? Read(byte[]? record)
        {
            if (record == null || record.Length != Length)
            {
                return null;
            }
            long ticks = BinaryPrimitives.ReadInt64LittleEndian(record);
            if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
            {
                return null;
            }
            return new DateTime(ticks, DateTimeKind.Utc);
        }
    }
}
