using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Cymevo.Licensing
{
    /// <summary>
    /// Turns raw machine facts into the fingerprint's components (version 1). Every component is
    /// lower-case and made only of PayloadGrammar string characters, so a payload can carry it.
    /// </summary>
    internal static class FingerprintNormaliser
    {
        // IF_TYPE_ETHERNET_CSMACD and IF_TYPE_IEEE80211.
        private const int EthernetType = 6;
        private const int WirelessType = 71;

        /// <summary>A GUID in any common spelling, written as lower-case 8-4-4-4-12; null otherwise.</summary>
        internal static string? MachineGuid(string? value)
        {
            return value != null && Guid.TryParse(value.Trim(), out Guid guid) ? guid.ToString("D") : null;
        }

        /// <summary>Eight lower-case hex digits.</summary>
        internal static string? VolumeSerial(uint? serial)
        {
            return serial?.ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>SHA-256 of the three processor strings, trimmed; null when all are empty.</summary>
        internal static string? Cpu(string? vendor, string? identifier, string? processorName)
        {
            return HashOf(Trimmed(vendor), Trimmed(identifier), Trimmed(processorName));
        }

        /// <summary>
        /// SHA-256 of the baseboard serial and the system UUID. A UUID of all 0x00 or all 0xFF
        /// bytes means "not set" and counts as absent; null when both are absent.
        /// </summary>
        public static string? Board(string? baseboardSerial, byte[]? systemUuid)
        {
            string? uuid = null;
            if (systemUuid != null && systemUuid.Length != 0 &&
                Array.TrueForAll(systemUuid, b => b == 0x00) == false && Array.TrueForAll(systemUuid, b => b == 0xFF) == false)
            {
                uuid = Convert.ToHexStringLower(systemUuid);
            }
            return HashOf(Trimmed(baseboardSerial), uuid);
        }

        /// <summary>
        /// The lowest 6-byte, non-zero address among wired and wireless adapters, as 12 lower-case
        /// hex digits; null when there is none or the adapters could not be read.
        /// </summary>
        internal static string? Mac(IReadOnlyList<NetworkAdapterFacts>? adapters)
        {
            string? lowest = null;
            if (adapters == null)
            {
                return null;
            }
            for (int i = 0; i < adapters.Count; i++)
            {
                byte[] address = adapters[i].PhysicalAddress;
                if ((adapters[i].InterfaceType != EthernetType && adapters[i].InterfaceType != WirelessType) ||
                    address.Length != 6 || Array.TrueForAll(address, b => b == 0))
                {
                    continue;
                }
                string text = Convert.ToHexStringLower(address);
                if (lowest == null || string.CompareOrdinal(text, lowest) < 0)
                {
                    lowest = text;
                }
            }
            return lowest;
        }

        private static string? Trimmed(string? value)
        {
            string? trimmed = value?.Trim();
            return string.IsNullOrEmpty(trimmed) ? null : trimmed;
        }

        // The parts are joined with '\n', an absent part written empty.
        private static string? HashOf(params string?[] parts)
        {
            if (Array.TrueForAll(parts, p => p == null))
            {
                return null;
            }
            byte[] text = Encoding.UTF8.GetBytes(string.Join("\n", parts));
            return Convert.ToHexStringLower(SHA256.HashData(text));
        }
    }
}
