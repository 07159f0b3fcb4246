/*
 * Declares the DPAPI protect and unprotect calls and the DATA_BLOB they exchange. The output
 * blob's pbData is allocated by the system, so the caller frees it with LocalFree from
 * NativeKernel32. Failure detail comes from Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace Cymevo.Licensing.Windows
{
    /// <summary>DATA_BLOB: a byte count and a pointer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// crypt32 DPAPI imports, loaded only from System32. Both return nonzero on success.
    /// </summary>
    internal static class NativeCrypt32
    {
        /// <summary>
        /// These flags are OR-ed into dwFlags. The first stops any prompt; the second protects for
        /// the whole machine instead of the user.
        /// </summary>
        internal const int CryptProtectUiForbidden = 0x1;
        internal const int CryptProtectLocalMachine = 0x4;

        [DllImport("crypt32.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int CryptProtectData(ref DataBlob pDataIn, IntPtr szDataDescr, ref DataBlob pOptionalEntropy, IntPtr pvReserved,
            IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

        /// <summary>
        /// Unprotect needs the same entropy blob that was given to protect. A zero ppszDataDescr
        /// skips returning the description.
        /// </summary>
        [DllImport("crypt32.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int CryptUnprotectData(ref DataBlob pDataIn, IntPtr ppszDataDescr, ref DataBlob pOptionalEntropy, IntPtr pvReserved,
            IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);
    }
}
