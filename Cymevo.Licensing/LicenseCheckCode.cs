using System.Globalization;

namespace Cymevo.Licensing
{
    /// <summary>
    /// Why a license file was refused. The value is the number of the PCL-NN code the product
    /// reports for it.
    /// </summary>
    public enum LicenseCheckCode
    {
        NoLicenseFile = 1,
        LicenseUnreadable = 2,
        UnknownSigningKey = 3,
        BadSignature = 4,
        UnsupportedFormat = 5,
        MalformedPayload = 6,
        EditionMismatch = 7,
        FingerprintUnavailable = 8,
        FingerprintMismatch = 9,
        SubscriptionEnded = 10,
        MaintenanceBeforeRelease = 11,
        CheckInPassed = 12,
        CheckInTooFar = 13,
        ClockBehind = 14,
        KernelHalfMissing = 15
    }

    public static class LicenseCheckCodes
    {
        // Example: LicenseCheckCode.MalformedPayload gives "PCL-06".
        public static string ToCode(this LicenseCheckCode code)
        {
            return "PCL-" + ((int)code).ToString("D2", CultureInfo.InvariantCulture);
        }
    }
}
