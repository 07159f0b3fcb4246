using System;

namespace Cymevo.Licensing
{
    public static class FingerprintMatcher
    {
        /// <summary>
        /// The license's fingerprint matches this PC when both use the same version, the machine
        /// GUIDs are equal and present, and at most one of the other four components the license
        /// carries is missing or different here. A component the license lacks is not compared.
        /// </summary>
        public static bool Matches(Fingerprint licensed, Fingerprint local)
        {
            if (licensed == null) { throw new ArgumentNullException(nameof(licensed)); }
            if (local == null) { throw new ArgumentNullException(nameof(local)); }
            if (licensed.Version != local.Version || licensed.MachineGuid == null ||
                !string.Equals(licensed.MachineGuid, local.MachineGuid, StringComparison.Ordinal))
            {
                return false;
            }
            int differences = Differs(licensed.VolumeSerial, local.VolumeSerial) + Differs(licensed.Cpu, local.Cpu) +
                Differs(licensed.Board, local.Board) + Differs(licensed.Mac, local.Mac);
            return differences <= 1;
        }

        private static int Differs(string? licensed, string? local)
        {
            return licensed != null && !string.Equals(licensed, local, StringComparison.Ordinal) ? 1 : 0;
        }
    }
}
