/*
 * Gathers machine facts for a Fingerprint: the MachineGuid and processor values from
 * HKEY_LOCAL_MACHINE, the Windows volume serial, the baseboard serial and system UUID from SMBIOS,
 * and the network adapters. ReadRaw collects each fact on its own and turns an exception into a
 * null for that fact, so one unreadable source does not stop the others. Read converts the raw
 * reading with ToFingerprint.
 */
using System;
using System.Collections.Generic;

namespace Cymevo.Licensing.Windows
{
    public static class WindowsFingerprint
    {
        private const string CryptographyKey = @"SOFTWARE\Microsoft\Cryptography";
        private const string MachineGuidValue = "MachineGuid";
        private const string ProcessorKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        private const string VendorIdentifierValue = "VendorIdentifier";
        private const string IdentifierValue = "Identifier";
        private const string ProcessorNameStringValue = "ProcessorNameString";

        public static Fingerprint Read()
        {
            return ReadRaw().ToFingerprint();
        }

        public static WindowsFingerprintReading ReadRaw()
        {
            if (!WindowsPlatform.IsSupported)
            {
                // Unsupported platforms get a reading with every fact null and the board flag
                // false.
                return new WindowsFingerprintReading(null, null, null, null, null, false, null, null, null);
            }

            string guid = ReadString(CryptographyKey, MachineGuidValue);
            uint? serial = ReadVolumeSerial();
            string vendor = ReadString(ProcessorKey, VendorIdentifierValue);
            string identifier = ReadString(ProcessorKey, IdentifierValue);
            string processorName = ReadString(ProcessorKey, ProcessorNameStringValue);
            bool gathered = ReadBoardFacts(out string serialNumber, out byte[] uuid);
            List<NetworkAdapterFacts> adapters = ReadAdapters();
            return new WindowsFingerprintReading(guid, serial, vendor, identifier, processorName, gathered, serialNumber, uuid, adapters);
        }

        private static string ReadString(string subKey, string valueName)
        {
            try
            {
                return WindowsRegistry.ReadString(NativeAdvapi32.HkeyLocalMachine, subKey, valueName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static uint? ReadVolumeSerial()
        {
            try
            {
                return VolumeSerialReader.Read();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true once an SMBIOS table has been read, whatever SmbiosParser finds in it, so
        /// the caller can tell a missing table from a table without these fields.
        /// </summary>
        private static bool ReadBoardFacts(out string baseboardSerial, out byte[] systemUuid)
        {
            baseboardSerial = null;
            systemUuid = null;
            byte[] table;
            try
            {
                table = SmbiosTableReader.Read();
            }
            catch (Exception)
            {
                return false;
            }

            if (table == null)
            {
                return false;
            }

            SmbiosParser.ReadBoardFacts(table, out baseboardSerial, out systemUuid);
            return true;
        }

        private static List<NetworkAdapterFacts> ReadAdapters()
        {
            try
            {
                // Null here means the adapter list could not be read, as distinct from an empty
                // list.
                return NetworkAdapterReader.Read();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
