/*
 * Holds the CNG imports for hashing and for authenticated decryption, plus the mode-info struct
 * that BCryptDecrypt reads. The API expects its handles in a fixed order. Open a provider first,
 * then create a hash or set properties and generate a key, then hash and finish or decrypt.
 * Destroy the hash or key before closing the provider. Each call reports its result as its return
 * value, so SetLastError is off.
 */
using System;
using System.Runtime.InteropServices;

namespace Cymevo.Licensing.Windows
{
    /// <summary>
    /// BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO; 88 bytes in a 64-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AuthenticatedCipherModeInfo
    {
        /// <summary>
        /// The caller must set this to the struct's marshalled size, and dwInfoVersion to 1, or CNG
        /// refuses the struct.
        /// </summary>
        public int cbSize;
        public int dwInfoVersion;
        /// <summary>
        /// These pointers must stay valid, as unmanaged or pinned memory, until BCryptDecrypt
        /// returns.
        /// </summary>
        public IntPtr pbNonce;
        public int cbNonce;
        public IntPtr pbAuthData;
        public int cbAuthData;
        /// <summary>
        /// When decrypting, pbTag points at the tag to check and cbTag gives its length.
        /// </summary>
        public IntPtr pbTag;
        public int cbTag;
        public IntPtr pbMacContext;
        public int cbMacContext;
        public int cbAAD;
        /// <summary>
        /// The native field is a ULONGLONG, hence long here.
        /// </summary>
        public long cbData;
        public int dwFlags;
    }

    /// <summary>
    /// bcrypt imports, loaded only from System32. Each returns an NTSTATUS, 0 on success.
    /// </summary>
    internal static class NativeBCrypt
    {
        /// <summary>
        /// pszAlgId is a pointer to a NUL-terminated UTF-16 name. A zero pszImplementation picks
        /// the default provider.
        /// </summary>
        [DllImport("bcrypt.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptOpenAlgorithmProvider(out IntPtr phAlgorithm, IntPtr pszAlgId, IntPtr pszImplementation, int dwFlags);

        [DllImport("bcrypt.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptCloseAlgorithmProvider(IntPtr hAlgorithm, int dwFlags);

        [DllImport("bcrypt.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptSetProperty(IntPtr hObject, IntPtr pszProperty, IntPtr pbInput, int cbInput, int dwFlags);

        /// <summary>
        /// A zero pbHashObject lets CNG allocate the hash object itself. pbSecret carries an HMAC
        /// key when the provider was opened for HMAC.
        /// </summary>
        [DllImport("bcrypt.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptCreateHash(IntPtr hAlgorithm, out IntPtr phHash, IntPtr pbHashObject, int cbHashObject, IntPtr pbSecret, int cbSecret, int dwFlags);

        [DllImport("bcrypt.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptHashData(IntPtr hHash, IntPtr pbInput, int cbInput, int dwFlags);

        [DllImport("bcrypt.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptFinishHash(IntPtr hHash, IntPtr pbOutput, int cbOutput, int dwFlags);

        [DllImport("bcrypt.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptDestroyHash(IntPtr hHash);

        /// <summary>
        /// The key bytes in pbSecret are read during this call, so their buffer may be cleared once
        /// it returns.
        /// </summary>
        [DllImport("bcrypt.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptGenerateSymmetricKey(IntPtr hAlgorithm, out IntPtr phKey, IntPtr pbKeyObject, int cbKeyObject, IntPtr pbSecret, int cbSecret, int dwFlags);

        /// <summary>
        /// The nonce and tag travel in pPaddingInfo, so pbIV can be zero. pcbResult receives the
        /// count of bytes written.
        /// </summary>
        [DllImport("bcrypt.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptDecrypt(IntPtr hKey, IntPtr pbInput, int cbInput, ref AuthenticatedCipherModeInfo pPaddingInfo, IntPtr pbIV, int cbIV,
            IntPtr pbOutput, int cbOutput, out int pcbResult, int dwFlags);

        [DllImport("bcrypt.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptDestroyKey(IntPtr hKey);
    }
}
