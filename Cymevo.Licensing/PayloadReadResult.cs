/*
 * Holds the reader's outcome in one of three shapes, and fields that don't apply get fixed values.
 * Ok sets the payload, takes FormatVersion from it and leaves Error null. Unsupported keeps only
 * the version it read. Malformed keeps only an offset and a message. An unused offset or version
 * is -1. LicenseVerifier.CheckThroughFingerprint reads Status first and then also checks that
 * Payload is not null.
 */
namespace Cymevo.Licensing
{
    // Returned by CanonicalPayloadReader.Read.
    public sealed class PayloadReadResult
    {
        private PayloadReadResult(PayloadReadStatus status, LicensePayload payload, int formatVersion,
            int errorOffset, string error)
        {
            Status = status;
            Payload = payload;
            FormatVersion = formatVersion;
            ErrorOffset = errorOffset;
            Error = error;
        }

        public PayloadReadStatus Status { get; }

        public LicensePayload Payload { get; }

        public int FormatVersion { get; }

        public int ErrorOffset { get; }

        public string Error { get; }

        internal static PayloadReadResult Ok(LicensePayload payload)
        {
            // The version is read from the payload itself, so a null payload fails here with a
            // NullReferenceException.
            return new PayloadReadResult(PayloadReadStatus.Ok, payload, payload.FormatVersion, -1, null);
        }

        internal static PayloadReadResult Unsupported(int formatVersion)
        {
            return new PayloadReadResult(
                PayloadReadStatus.UnsupportedFormatVersion,
                null,
                formatVersion,
                -1,
                "format_version " + formatVersion + " is not supported");
        }

        internal static PayloadReadResult Malformed(int offset, string error)
        {
            return new PayloadReadResult(PayloadReadStatus.Malformed, null, -1, offset, error);
        }
    }
}
