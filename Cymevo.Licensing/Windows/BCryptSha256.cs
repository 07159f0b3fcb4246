/*
 * Computes the SHA-256 of a stream through the Windows CNG bcrypt API and returns the 32-byte
 * digest. The stream is read from its current position to its end in chunks of up to 1 MiB, and
 * each chunk is copied to one reused native buffer and fed to the hash. Handles and native buffers
 * are released in finally on every path, and the stream is left open.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Cymevo.Licensing.Windows
{
    public static class BCryptSha256
    {
        public const int HashBytes = 32;
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes. Example: a 2.5 MiB stream is hashed as 1 MiB, 1 MiB and
        /// 0.5 MiB, then a read of 0 ends the loop. An empty stream skips the loop and gives the
        /// hash of no input.
        /// </summary>
        private const int ChunkBytes = 1024 * 1024;

        public static byte[] Hash(Stream stream)
        {
            if (stream == null) { throw new ArgumentNullException(nameof(stream)); }
            // Nothing is allocated yet, so this throws before the try.
            if (!WindowsPlatform.IsSupported)
            {
                throw new PlatformNotSupportedException("BCryptSha256 needs Windows.");
            }

            IntPtr hAlg = IntPtr.Zero;
            IntPtr hHash = IntPtr.Zero;
            IntPtr pId = IntPtr.Zero;
            IntPtr pData = IntPtr.Zero;
            IntPtr pHash = IntPtr.Zero;
            byte[] staging = new byte[ChunkBytes];

            try
            {
                pId = NativeBuffer.Utf16("SHA256");
                Check("BCryptOpenAlgorithmProvider", NativeBCrypt.BCryptOpenAlgorithmProvider(out hAlg, pId, IntPtr.Zero, 0), ref hAlg);
                Check("BCryptCreateHash", NativeBCrypt.BCryptCreateHash(hAlg, out hHash, IntPtr.Zero, 0, IntPtr.Zero, 0, 0), ref hHash);

                pData = NativeBuffer.Allocate(ChunkBytes);
                int read;
                while ((read = stream.Read(staging, 0, staging.Length)) > 0)
                {
                    // Only the bytes actually read are copied and hashed, so a short final chunk
                    // never adds leftover bytes from the previous one.
                    System.Runtime.InteropServices.Marshal.Copy(staging, 0, pData, read);
                    Check("BCryptHashData", NativeBCrypt.BCryptHashData(hHash, pData, read, 0));
                }

                pHash = NativeBuffer.Allocate(HashBytes);
                Check("BCryptFinishHash", NativeBCrypt.BCryptFinishHash(hHash, pHash, HashBytes, 0));
                return NativeBuffer.CopyOut(pHash, HashBytes);
            }
            finally
            {
                // The hash object belongs to the provider, so it is destroyed before the provider
                // is closed.
                if (hHash != IntPtr.Zero)
                {
                    NativeBCrypt.BCryptDestroyHash(hHash);
                }
                if (hAlg != IntPtr.Zero)
                {
                    NativeBCrypt.BCryptCloseAlgorithmProvider(hAlg, 0);
                }

                NativeBuffer.Free(pHash);
                NativeBuffer.Free(pData);
                NativeBuffer.Free(pId);
            }
        }

        private static void Check(string api, int status)
        {
            if (status != 0)
            {
                throw new CryptographicException(api + " failed, NTSTATUS 0x" + status.ToString("X8", CultureInfo.InvariantCulture) + ".");
            }
        }

        /// <summary>
        /// On failure the handle is reset to zero before the exception, so finally never releases a
        /// handle the call did not return.
        /// </summary>
        private static void Check(string api, int status, ref IntPtr handle)
        {
            if (status != 0)
            {
                handle = IntPtr.Zero;
            }
            Check(api, status);
        }
    }
}
