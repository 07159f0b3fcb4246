namespace Cymevo.Licensing
{
    /// <summary>
    /// This PC's identity as five normalised components, null where a component could not be read.
    /// The same form is carried, signed, inside a license payload.
    /// </summary>
    public sealed class Fingerprint
    {
        /// <summary>The normalisation scheme this library writes.</summary>
        public const int CurrentVersion = 1;

        public Fingerprint(int version, string? machineGuid, string? volumeSerial, string? cpu, string? board, string? mac)
        {
            Version = version;
            MachineGuid = machineGuid;
            VolumeSerial = volumeSerial;
            Cpu = cpu;
            Board = board;
            Mac = mac;
        }

        public int Version { get; }

        public string? MachineGuid { get; }

        public string? VolumeSerial { get; }

        public string? Cpu { get; }

        public string? Board { get; }

        public string? Mac { get; }
    }
}
