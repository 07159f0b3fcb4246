using System;

namespace Cymevo.Licensing
{
    /// <summary>
    /// What LicenseVerifier decided. FailureCode is null exactly when Passed is true.
    /// </summary>
    public sealed class LicenseVerificationResult
    {
        private LicenseVerificationResult(bool passed, LicenseCheckCode? failureCode, int step, string? fileName,
            string detail, LicensePayload? payload, byte[]? kernelHalf, DateTime? lastRunToWrite)
        {
            Passed = passed;
            FailureCode = failureCode;
            Step = step;
            FileName = fileName;
            Detail = detail;
            Payload = payload;
            KernelHalf = kernelHalf;
            LastRunToWrite = lastRunToWrite;
        }

        public bool Passed { get; }

        public LicenseCheckCode? FailureCode { get; }

        /// <summary>The step a refusal happened at; 14 for a full pass, 8 for a storage check.</summary>
        public int Step { get; }

        /// <summary>The file refused or chosen; null when no file is named.</summary>
        public string? FileName { get; }

        public string Detail { get; }

        /// <summary>The payload of the chosen or refused file, when it was read.</summary>
        public LicensePayload? Payload { get; }

        /// <summary>A copy of the chosen file's kernel half for the release year; only after Verify passes.</summary>
        public byte[]? KernelHalf { get; }

        /// <summary>The last-run time to store after Verify passes.</summary>
        public DateTime? LastRunToWrite { get; }

        public static LicenseVerificationResult Fail(LicenseCheckCode code, int step, string? name, string detail, LicensePayload? payload)
        {
            return new LicenseVerificationResult(false, code, step, name, detail, payload, null, null);
        }

        public static LicenseVerificationResult Pass(string name, LicensePayload payload, byte[] kernelHalf, DateTime lastRunToWrite)
        {
            return new LicenseVerificationResult(true, null, 14, name, "pass", payload, kernelHalf, lastRunToWrite);
        }

        public static LicenseVerificationResult Accepted(LicensePayload payload, int step)
        {
            return new LicenseVerificationResult(true, null, step, null, "accepted for storage", payload, null, null);
        }
    }
}
