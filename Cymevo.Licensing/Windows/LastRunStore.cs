/*
 * Keeps a last-run timestamp in two places: a binary registry value under HKEY_CURRENT_USER and a
 * file. Both hold the same record, encrypted with user-scope DPAPI. Read decrypts whichever copies
 * exist and hands both, either possibly null, to LastRunRecord.ReadMaximum. Write first calls Read
 * and never stores a time earlier than the one found, then writes the same encrypted blob to both
 * places and reports which writes succeeded. Plaintext and encrypted buffers are passed to
 * SecureBuffer.Clear once used, and I/O errors become null or false rather than exceptions.
 */
using System;
using System.IO;

namespace Cymevo.Licensing.Windows
{
    public sealed class LastRunStore
    {
        public const string DefaultRegistrySubKey = @"Software\valtelor\CymeVo\Licensing";
        public const string RegistryValueName = "LastRun";

        /// <summary>
        /// Upper bound on a stored blob: the file read rejects longer files, and the registry read
        /// passes this value as its limit.
        /// </summary>
        private const int MaxStoredBytes = 4096;

        /// <summary>
        /// When the local application data folder is unavailable, the default file path is empty,
        /// which turns the file copy off.
        /// </summary>
        public LastRunStore()
            : this(DefaultRegistrySubKey, DefaultFilePath())
        {
        }

        public LastRunStore(string registrySubKey, string filePath)
        {
            if (registrySubKey == null)
            {
                throw new ArgumentNullException(nameof(registrySubKey));
            }

            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            // The subkey is relative to HKEY_CURRENT_USER, so it must be non-empty and must not
            // start with a backslash.
            if (registrySubKey.Length == 0 || registrySubKey[0] == '\\')
            {
                throw new ArgumentException("The registry key must be a path under HKEY_CURRENT_USER.", nameof(registrySubKey));
            }

            // An empty path is allowed and disables the file copy. Any other path must be fully
            // qualified so it does not depend on the current directory.
            if (filePath.Length != 0 && !Path.IsPathFullyQualified(filePath))
            {
                throw new ArgumentException("The file path must be fully qualified.", nameof(filePath));
            }

            RegistrySubKey = registrySubKey;
            FilePath = filePath;
        }

        public string RegistrySubKey { get; }

        public string FilePath { get; }

        /// <summary>
        /// Returns an empty string when the folder lookup throws or returns nothing, and the
        /// constructor accepts that as no file location.
        /// </summary>
        public static string DefaultFilePath()
        {
            string local;
            try
            {
                local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            catch (Exception)
            {
                return string.Empty;
            }

            return string.IsNullOrEmpty(local)
                ? string.Empty
                : Path.Combine(local, "valtelor", "CymeVo", "Licensing", "lastrun.bin");
        }

        public DateTime? Read()
        {
            if (!WindowsPlatform.IsSupported)
            {
                return null;
            }

            // Each copy is decrypted on its own, so a missing, corrupt or other-user copy in one
            // place leaves the other copy usable.
            byte[] registry = Unprotect(ReadRegistryValue());
            byte[] file = Unprotect(ReadFileValue());
            try
            {
                return LastRunRecord.ReadMaximum(registry, file);
            }
            finally
            {
                SecureBuffer.Clear(registry);
                SecureBuffer.Clear(file);
            }
        }

        /// <summary>
        /// Only UTC values are accepted, so stored times compare the same way in any time zone. The
        /// returned flags name the copies that were written; None means nothing was stored.
        /// </summary>
        public LastRunLocations Write(DateTime valueUtc)
        {
            if (valueUtc.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("The value must be UTC.", nameof(valueUtc));
            }

            if (!WindowsPlatform.IsSupported)
            {
                return LastRunLocations.None;
            }

            // Never write an earlier value than one already stored.
            DateTime? existing = Read();
            // Keeps the stored time from going backwards. If 10:00 is already stored and valueUtc
            // is 09:00, the record is rebuilt with 10:00; if valueUtc is 11:00, the record holds
            // 11:00.
            byte[] record = LastRunRecord.Build(existing.HasValue && existing.Value > valueUtc ? existing.Value : valueUtc);
            byte[] blob = null;
            try
            {
                if (!Dpapi.TryProtectLastRun(record, out blob))
                {
                    return LastRunLocations.None;
                }

                // The two writes are independent. A failed registry write does not stop the file
                // write, so the result may be Registry, File, both or None.
                LastRunLocations written = LastRunLocations.None;
                if (WriteRegistryValue(blob))
                {
                    written |= LastRunLocations.Registry;
                }

                if (WriteFileValue(blob))
                {
                    written |= LastRunLocations.File;
                }

                return written;
            }
            finally
            {
                SecureBuffer.Clear(record);
                SecureBuffer.Clear(blob);
            }
        }

        /// <summary>
        /// Clears the encrypted input in every case. Returns null when decryption fails, so a blob
        /// made by another user or with other entropy counts as absent.
        /// </summary>
        private static byte[] Unprotect(byte[] blob)
        {
            if (blob == null)
            {
                return null;
            }

            try
            {
                return Dpapi.TryUnprotectLastRun(blob, out byte[] record) ? record : null;
            }
            finally
            {
                SecureBuffer.Clear(blob);
            }
        }

        private byte[] ReadRegistryValue()
        {
            try
            {
                return WindowsRegistry.ReadBinary(NativeAdvapi32.HkeyCurrentUser, RegistrySubKey, RegistryValueName, MaxStoredBytes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private byte[] ReadFileValue()
        {
            if (FilePath.Length == 0)
            {
                return null;
            }

            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }

                // FileShare.Delete lets another process delete or replace the file while it is
                // open here for reading.
                using (FileStream stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    long length = stream.Length;
                    // An empty file, or one larger than MaxStoredBytes, is treated as absent.
                    if (length < 1 || length > MaxStoredBytes)
                    {
                        return null;
                    }

                    byte[] data = new byte[length];
                    int total = 0;
                    // Stream.Read may return fewer bytes than asked for, so the read loops. A zero
                    // return before the buffer is full means the file shrank during the read, and
                    // that copy is discarded.
                    while (total < data.Length)
                    {
                        int read = stream.Read(data, total, data.Length - total);
                        if (read <= 0)
                        {
                            return null;
                        }

                        total += read;
                    }

                    return data;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private bool WriteRegistryValue(byte[] blob)
        {
            try
            {
                return WindowsRegistry.WriteBinary(NativeAdvapi32.HkeyCurrentUser, RegistrySubKey, RegistryValueName, blob);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool WriteFileValue(byte[] blob)
        {
            if (FilePath.Length == 0)
            {
                return false;
            }

            try
            {
                // Creates the parent folder on the first write. FileMode.Create truncates an
                // existing file, so no bytes of an earlier, longer blob remain.
                string directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (FileStream stream = new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(blob, 0, blob.Length);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
