using System;

namespace Cymevo.Licensing
{
    public enum PayloadReadStatus
    {
        Ok,
        UnsupportedFormatVersion,
        Malformed
    }

    public static class CanonicalPayloadReader
    {
        public const int FormatVersion = 1;

        public static PayloadReadResult Read(byte[] payload)
        {
            throw new NotImplementedException();
        }
    }
}
