/*
 * Holds machine facts as they were read and turns them on demand into a Fingerprint at
 * Fingerprint.CurrentVersion. Each part goes through its own FingerprintNormaliser method. Missing
 * facts pass through as null, and the normaliser decides what a null becomes. The stored values
 * never change after construction, so repeated calls build equal fingerprints.
 */
using System.Collections.Generic;

namespace Cymevo.Licensing.Windows
{
    /// <summary>
    /// The raw machine facts as read, null where a source failed. ToFingerprint normalises them.
    /// </summary>
    public sealed class WindowsFingerprintReading
    {
        private readonly string? _machineGuid;
        private readonly uint? _volumeSerial;
        private readonly string? _cpuVendor;
        private readonly string? _cpuIdentifier;
        private readonly string? _processorName;
        private readonly string? _baseboardSerial;
        private readonly byte[]? _systemUuid;
        private readonly IReadOnlyList<NetworkAdapterFacts>? _adapters;

        /// <summary>
        /// smbiosGathered tells whether the SMBIOS table itself was read; the serial and UUID may
        /// still be null when it was.
        /// </summary>
        public WindowsFingerprintReading(string? machineGuid, uint? volumeSerial, string? cpuVendor, string? cpuIdentifier,
            string? processorName, bool smbiosGathered, string? baseboardSerial, byte[]? systemUuid,
            IReadOnlyList<NetworkAdapterFacts>? adapters)
        {
            _machineGuid = machineGuid;
            _volumeSerial = volumeSerial;
            _cpuVendor = cpuVendor;
            _cpuIdentifier = cpuIdentifier;
            _processorName = processorName;
            SmbiosGathered = smbiosGathered;
            _baseboardSerial = baseboardSerial;
            // The UUID array is copied, so later edits by the caller do not reach the fingerprint.
            // The adapter list is kept by reference.
            _systemUuid = systemUuid == null ? null : (byte[])systemUuid.Clone();
            _adapters = adapters;
        }

        /// <summary>
        /// ToFingerprint does not read this flag. It lets callers tell an unread SMBIOS table apart
        /// from one whose serial or UUID was simply empty.
        /// </summary>
        public bool SmbiosGathered { get; }

        public Fingerprint ToFingerprint()
        {
            // There are five normalised parts: the three CPU strings make one, and the baseboard
            // serial and system UUID make another.
            return new Fingerprint(
                Fingerprint.CurrentVersion,
                FingerprintNormaliser.MachineGuid(_machineGuid),
                FingerprintNormaliser.VolumeSerial(_volumeSerial),
                FingerprintNormaliser.Cpu(_cpuVendor, _cpuIdentifier, _processorName),
                FingerprintNormaliser.Board(_baseboardSerial, _systemUuid),
                FingerprintNormaliser.Mac(_adapters));
        }
    }
}
