using System;
using System.Collections.Generic;

namespace Cymevo.Licensing
{
    /// <summary>
    /// A license payload as CanonicalPayloadReader read it. Times are UTC; the kernel halves are
    /// the only secret in it and are wiped by ClearKernelHalves.
    /// </summary>
    public sealed class LicensePayload
    {
        private readonly KernelHalf[] _kernelHalves;

        internal LicensePayload(int formatVersion, string keyId, string licenseId, string activationId, string edition,
            DateTime issuedAt, DateTime checkInBy, DateTime? validUntil, CalendarDate maintenanceEnd,
            Fingerprint fingerprint, KernelHalf[] kernelHalves)
        {
            FormatVersion = formatVersion;
            KeyId = keyId;
            LicenseId = licenseId;
            ActivationId = activationId;
            Edition = edition;
            IssuedAt = issuedAt;
            CheckInBy = checkInBy;
            ValidUntil = validUntil;
            MaintenanceEnd = maintenanceEnd;
            Fingerprint = fingerprint;
            _kernelHalves = kernelHalves;
        }

        public int FormatVersion { get; }

        public string KeyId { get; }

        public string LicenseId { get; }

        public string ActivationId { get; }

        public string Edition { get; }

        public DateTime IssuedAt { get; }

        public DateTime CheckInBy { get; }

        /// <summary>null for a license that does not end, such as an edition-year license.</summary>
        public DateTime? ValidUntil { get; }

        public CalendarDate MaintenanceEnd { get; }

        /// <summary>The fingerprint the license was issued for.</summary>
        public Fingerprint Fingerprint { get; }

        /// <summary>One per release year, years ascending.</summary>
        public IReadOnlyList<KernelHalf> KernelHalves => _kernelHalves;

        public KernelHalf? FindKernelHalf(int year)
        {
            for (int i = 0; i < _kernelHalves.Length; i++)
            {
                if (_kernelHalves[i].Year == year)
                {
                    return _kernelHalves[i];
                }
            }
            return null;
        }

        /// <summary>Zeroes every half in place. The years stay readable.</summary>
        public void ClearKernelHalves()
        {
            for (int i = 0; i < _kernelHalves.Length; i++)
            {
                SecureBuffer.Clear(_kernelHalves[i].HalfA);
            }
        }
    }

    /// <summary>The license's half of the kernel key for one release year.</summary>
    public sealed class KernelHalf
    {
        internal KernelHalf(int year, byte[] halfA)
        {
            Year = year;
            HalfA = halfA;
        }

        public int Year { get; }

        /// <summary>The stored array itself; ClearKernelHalves zeroes it.</summary>
        public byte[] HalfA { get; }
    }
}
