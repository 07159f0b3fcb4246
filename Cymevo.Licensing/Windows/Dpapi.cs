/*
 * Wraps Windows DPAPI (CryptProtectData and CryptUnprotectData) to encrypt and decrypt byte
 * arrays, with a fixed entropy string for each of two kinds of data: license containers, which are
 * bound to the machine, and last-run records, which are bound to the current user. The Try methods
 * copy managed bytes into native buffers, call crypt32 and copy the result back out. In a finally
 * they zero and free every native buffer, including the one DPAPI allocated. Any failure comes
 * back as false with a null out value; only null arguments and an unknown scope throw.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Cymevo.Licensing.Windows
{
    public static class Dpapi
    {
        /// <summary>
        /// Passed as the optional entropy. Decryption succeeds only with the same bytes, so
        /// changing either string makes every existing blob of that kind unreadable.
        /// </summary>
        public const string LicenseEntropy = "valtelor.CymeVo.license.v1";
        public const string LastRunEntropy = "valtelor.CymeVo.lastrun.v1";

        /// <summary>
        /// Uses machine scope, so any account on this machine can decrypt the blob, but no other
        /// machine can.
        /// </summary>
        public static bool TryProtectLicense(byte[] container, [NotNullWhen(true)] out byte[] blob)
        {
            return TryProtect(container, System.Text.Encoding.ASCII.GetBytes(LicenseEntropy), DpapiScope.LocalMachine, out blob);
        }

        public static bool TryUnprotectLicense(byte[] blob, [NotNullWhen(true)] out byte[] container)
        {
            return TryUnprotect(blob, System.Text.Encoding.ASCII.GetBytes(LicenseEntropy), out container);
        }

        /// <summary>
        /// Uses user scope, so only the same Windows account can decrypt the blob.
        /// </summary>
        public static bool TryProtectLastRun(byte[] record, [NotNullWhen(true)] out byte[] blob)
        {
            return TryProtect(record, System.Text.Encoding.ASCII.GetBytes(LastRunEntropy), DpapiScope.CurrentUser, out blob);
        }

        public static bool TryUnprotectLastRun(byte[] blob, [NotNullWhen(true)] out byte[] record)
        {
            return TryUnprotect(blob, System.Text.Encoding.ASCII.GetBytes(LastRunEntropy), out record);
        }

        /// <summary>
        /// Argument checks run before the platform check, so null arguments or an undefined scope
        /// throw even where DPAPI is unavailable. Empty data returns false rather than producing a
        /// blob.
        /// </summary>
        public static bool TryProtect(byte[] data, byte[] entropy, DpapiScope scope, [NotNullWhen(true)] out byte[] blob)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (entropy == null)
            {
                throw new ArgumentNullException(nameof(entropy));
            }

            // CryptProtectUiForbidden makes the call fail instead of showing a prompt.
            // CryptProtectLocalMachine switches from user scope to machine scope.
            int flags = scope switch
            {
                DpapiScope.CurrentUser => NativeCrypt32.CryptProtectUiForbidden,
                DpapiScope.LocalMachine => NativeCrypt32.CryptProtectLocalMachine | NativeCrypt32.CryptProtectUiForbidden,
                _ => throw new ArgumentOutOfRangeException(nameof(scope))
            };

            blob = null;
            if (data.Length == 0 || !WindowsPlatform.IsSupported)
            {
                return false;
            }

            // These start as default (null pointer, zero length) so the finally can release
            // whatever was allocated before an exception; ZeroAndFree and ReleaseOutput skip null
            // pointers.
            DataBlob input = default;
            DataBlob entropyBlob = default;
            DataBlob output = default;
            try
            {
                input = ToBlob(data);
                entropyBlob = ToBlob(entropy);
                if (NativeCrypt32.CryptProtectData(ref input, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, flags, out output) == 0)
                {
                    return false;
                }

                return TryCopyOut(output, out blob);
            }
            catch (Exception)
            {
                blob = null;
                return false;
            }
            finally
            {
                NativeBuffer.ZeroAndFree(input.pbData, input.cbData);
                NativeBuffer.ZeroAndFree(entropyBlob.pbData, entropyBlob.cbData);
                ReleaseOutput(output);
            }
        }

        /// <summary>
        /// Takes no scope because the blob records the scope it was made with. Unlike TryProtect, a
        /// null or empty blob returns false instead of throwing.
        /// </summary>
        public static bool TryUnprotect(byte[] blob, byte[] entropy, [NotNullWhen(true)] out byte[] data)
        {
            if (entropy == null)
            {
                throw new ArgumentNullException(nameof(entropy));
            }

            data = null;
            if (blob == null || blob.Length == 0 || !WindowsPlatform.IsSupported)
            {
                return false;
            }

            DataBlob input = default;
            DataBlob entropyBlob = default;
            DataBlob output = default;
            try
            {
                input = ToBlob(blob);
                entropyBlob = ToBlob(entropy);
                if (NativeCrypt32.CryptUnprotectData(ref input, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, NativeCrypt32.CryptProtectUiForbidden, out output) == 0)
                {
                    return false;
                }

                return TryCopyOut(output, out data);
            }
            catch (Exception)
            {
                data = null;
                return false;
            }
            finally
            {
                NativeBuffer.ZeroAndFree(input.pbData, input.cbData);
                NativeBuffer.ZeroAndFree(entropyBlob.pbData, entropyBlob.cbData);
                ReleaseOutput(output);
            }
        }

        /// <summary>
        /// Empty input leaves the blob with a null pointer and zero length instead of allocating,
        /// so an empty entropy array is passed as no entropy.
        /// </summary>
        private static DataBlob ToBlob(byte[] data)
        {
            DataBlob blob = default;
            if (data.Length != 0)
            {
                blob.pbData = NativeBuffer.CopyIn(data);
                blob.cbData = data.Length;
            }

            return blob;
        }

        /// <summary>
        /// Rejects a negative length, or a nonzero length with a null pointer. A zero length yields
        /// an empty array and true.
        /// </summary>
        private static bool TryCopyOut(DataBlob output, [NotNullWhen(true)] out byte[] data)
        {
            data = null;
            if (output.cbData < 0 || (output.cbData > 0 && output.pbData == IntPtr.Zero))
            {
                return false;
            }

            data = NativeBuffer.CopyOut(output.pbData, output.cbData);
            return true;
        }

        /// <summary>
        /// DPAPI allocates its output with LocalAlloc, so the output is released with LocalFree
        /// rather than FreeHGlobal, after its bytes are wiped.
        /// </summary>
        private static void ReleaseOutput(DataBlob output)
        {
            if (output.pbData == IntPtr.Zero)
            {
                return;
            }

            NativeBuffer.Zero(output.pbData, output.cbData);
            NativeKernel32.LocalFree(output.pbData);
        }
    }
}
