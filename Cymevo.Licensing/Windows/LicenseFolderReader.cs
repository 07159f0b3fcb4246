/*
 * Finds license files with the .pclic extension in a folder, by default under the common
 * application data folder, and turns each into a LicenseFileCandidate. Read lists matching names,
 * optionally only the one named after a given license id, sorts them ordinally and keeps at most
 * eight. Each file is then read with a size bound and decrypted with the machine-scope license
 * entropy. A file that is too large, cannot be read or cannot be decrypted still yields a
 * candidate marked oversize or unreadable, so the caller gets one entry per listed name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Cymevo.Licensing.Windows
{
    public static class LicenseFolderReader
    {
        public const string Extension = ".pclic";

        private const int MaxContainerFiles = 8;
        private const int MaxContainerBytes = 32 * 1024;

        public static string DefaultFolder()
        {
            string common;
            try
            {
                common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            }
            catch (Exception)
            {
                return string.Empty;
            }

            return string.IsNullOrEmpty(common)
                ? string.Empty
                : Path.Combine(common, "valtelor", "CymeVo", "Licenses");
        }

        public static IReadOnlyList<LicenseFileCandidate> Read(string folder, string licenseId)
        {
            if (folder == null)
            {
                throw new ArgumentNullException(nameof(folder));
            }

            List<LicenseFileCandidate> candidates = new List<LicenseFileCandidate>();
            if (!WindowsPlatform.IsSupported)
            {
                return candidates;
            }

            // A non-null licenseId must pass PayloadGrammar.IsUuid before it becomes part of a
            // file name; otherwise no candidates are returned. A null id lists every .pclic file.
            if (licenseId != null && !PayloadGrammar.IsUuid(licenseId))
            {
                return candidates;
            }

            List<string> names = ListNames(folder, licenseId);
            for (int i = 0; i < names.Count; i++)
            {
                candidates.Add(ReadCandidate(folder, names[i]));
            }

            return candidates;
        }

        // Only fully qualified locations. Listing is bounded to eight names, ordinal-ordered.
        private static List<string> ListNames(string folder, string licenseId)
        {
            List<string> names = new List<string>();
            if (folder.Length == 0 || !Path.IsPathFullyQualified(folder))
            {
                return names;
            }

            // With a pinned name, only a file whose name equals the id plus the extension,
            // ignoring case, is kept.
            string pinned = licenseId == null ? null : licenseId + Extension;
            try
            {
                if (!Directory.Exists(folder))
                {
                    return names;
                }

                foreach (string path in Directory.EnumerateFiles(folder))
                {
                    string name = Path.GetFileName(path);
                    if (!name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (pinned != null && !string.Equals(name, pinned, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    names.Add(name);
                }
            }
            catch (Exception)
            {
                // Any failure during enumeration drops every name gathered so far, giving an empty
                // list rather than a partial one.
                names.Clear();
                return names;
            }

            // Sorting before the cap makes the chosen eight stable. With ten files named a.pclic
            // through j.pclic, i and j are dropped whatever order the file system returns them in.
            names.Sort(StringComparer.Ordinal);
            if (names.Count > MaxContainerFiles)
            {
                names.RemoveRange(MaxContainerFiles, names.Count - MaxContainerFiles);
            }

            return names;
        }

        private static LicenseFileCandidate ReadCandidate(string folder, string name)
        {
            byte[] blob = null;
            byte[] container = null;
            try
            {
                // Bound the read to 32 KiB + 1.
                using (FileStream stream = new FileStream(Path.Combine(folder, name), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    long length = stream.Length;
                    // The length is checked before reading, so a huge file is rejected without
                    // being loaded.
                    if (LicenseFileCandidate.IsOversize(length))
                    {
                        return LicenseFileCandidate.FromOversize(name, length);
                    }

                    // A file longer than MaxContainerBytes still returns MaxContainerBytes + 1
                    // bytes. A file that grew after the length check therefore shows up as
                    // oversize at the next check instead of being silently cut to size.
                    blob = ReadAtMost(stream, MaxContainerBytes + 1);
                }

                if (LicenseFileCandidate.IsOversize(blob.Length))
                {
                    return LicenseFileCandidate.FromOversize(name, blob.Length);
                }

                if (!Dpapi.TryUnprotectLicense(blob, out container))
                {
                    return LicenseFileCandidate.FromUnreadable(name);
                }

                // Clearing the local reference hands the decrypted array to the candidate, so the
                // finally does not wipe bytes the candidate still holds.
                LicenseFileCandidate candidate = LicenseFileCandidate.FromContainer(name, container);
                container = null;
                return candidate;
            }
            catch (Exception)
            {
                // Any I/O or decryption exception, including a file removed after listing, marks
                // only that name as unreadable.
                return LicenseFileCandidate.FromUnreadable(name);
            }
            finally
            {
                SecureBuffer.Clear(blob);
                SecureBuffer.Clear(container);
            }
        }

        /// <summary>
        /// Reads until limit bytes are in or the stream ends, copies them into an array of the
        /// exact length read, and clears the larger working buffer.
        /// </summary>
        private static byte[] ReadAtMost(Stream stream, int limit)
        {
            byte[] buffer = new byte[limit];
            int total = 0;
            while (total < limit)
            {
                int read = stream.Read(buffer, total, limit - total);
                if (read <= 0)
                {
                    break;
                }

                total += read;
            }

            byte[] result = new byte[total];
            Buffer.BlockCopy(buffer, 0, result, 0, total);
            SecureBuffer.Clear(buffer);
            return result;
        }
    }
}
