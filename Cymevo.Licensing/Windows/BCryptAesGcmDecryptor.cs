/*
 * Decrypts and authenticates AES-256-GCM through the Windows CNG bcrypt API. Arguments are checked
 * first. Every input is then copied into native memory, an AES provider is opened and set to GCM,
 * the key object is made, and one BCryptDecrypt call writes into a native buffer that is copied
 * back to the caller's plaintext array. A single decrypt status gives false and any other failure
 * throws, while the finally block zeroes and frees the native buffers on every path.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Cymevo.Licensing.Windows
{
    public sealed class BCryptAesGcmDecryptor : IAesGcmDecryptor
    {
        // The key handle and the algorithm handle are released on every path,
        // and a failed decryption leaves `plaintext` all zero bytes.

        public const int KeyLength = 32;

        /// <summary>
        /// The marshalled size of the mode-info struct must be 88 bytes. This is checked before any
        /// native call, so a mismatched layout throws instead of handing bcrypt a struct of the
        /// wrong size.
        /// </summary>
        private const int ExpectedInfoLength = 88;

        public bool TryDecrypt(byte[] key, byte[] nonce, byte[] ciphertext, byte[] tag, byte[] associatedData, byte[] plaintext)
        {
            if (key == null) { throw new ArgumentNullException(nameof(key)); }
            if (nonce == null) { throw new ArgumentNullException(nameof(nonce)); }
            if (ciphertext == null) { throw new ArgumentNullException(nameof(ciphertext)); }
            if (tag == null) { throw new ArgumentNullException(nameof(tag)); }
            if (associatedData == null) { throw new ArgumentNullException(nameof(associatedData)); }
            if (plaintext == null) { throw new ArgumentNullException(nameof(plaintext)); }
            if (key.Length != KeyLength) { throw new ArgumentException("Key must be 32 bytes (AES-256).", nameof(key)); }
            if (nonce.Length != 12) { throw new ArgumentException("Nonce must be 12 bytes.", nameof(nonce)); }
            if (tag.Length != 16) { throw new ArgumentException("Tag must be 16 bytes.", nameof(tag)); }
            // GCM adds no padding, so the output is exactly as long as the ciphertext.
            if (plaintext.Length != ciphertext.Length)
            {
                throw new ArgumentException("Plaintext buffer must be as long as the ciphertext.", nameof(plaintext));
            }

            // ok becomes true only just before the successful return, so a false return and any
            // exception both reach the clearing of plaintext in finally.
            bool ok = false;
            IntPtr hAlg = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;
            IntPtr pKeyBlob = IntPtr.Zero;
            IntPtr pProperty = IntPtr.Zero;
            IntPtr pMode = IntPtr.Zero;
            IntPtr pNonce = IntPtr.Zero;
            IntPtr pTag = IntPtr.Zero;
            IntPtr pAad = IntPtr.Zero;
            IntPtr pCipher = IntPtr.Zero;
            IntPtr pPlain = IntPtr.Zero;
            IntPtr pAlg = IntPtr.Zero;
            // The value carries its own terminator, and its full byte length is passed as the
            // property size: 16 UTF-16 chars give 32 bytes.
            byte[] chainingModeGcm = Encoding.Unicode.GetBytes("ChainingModeGCM\0");

            try
            {
                // This check sits inside the try, so throwing here still runs finally and leaves
                // plaintext zeroed.
                if (!WindowsPlatform.IsSupported)
                {
                    throw new PlatformNotSupportedException("bcrypt AES-GCM needs Windows in a 64-bit process.");
                }

                int modeInfoSize = Marshal.SizeOf(typeof(AuthenticatedCipherModeInfo));
                if (modeInfoSize != ExpectedInfoLength)
                {
                    throw new CryptographicException("BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO is " + modeInfoSize.ToString() + " bytes, not 88.");
                }

                pAlg = NativeBuffer.Utf16("AES");
                // The ref overload resets the handle to zero when the call fails, so finally
                // releases only handles the call actually returned.
                Check("BCryptOpenAlgorithmProvider", NativeBCrypt.BCryptOpenAlgorithmProvider(out hAlg, pAlg, IntPtr.Zero, 0), ref hAlg);

                pProperty = NativeBuffer.Utf16("ChainingMode");
                pMode = NativeBuffer.CopyIn(chainingModeGcm);
                Check("BCryptSetProperty", NativeBCrypt.BCryptSetProperty(hAlg, pProperty, pMode, chainingModeGcm.Length, 0));

                pKeyBlob = NativeBuffer.CopyIn(key);
                Check("BCryptGenerateSymmetricKey", NativeBCrypt.BCryptGenerateSymmetricKey(hAlg, out hKey, IntPtr.Zero, 0, pKeyBlob, key.Length, 0), ref hKey);
                // The key bytes in native memory are wiped as soon as the key object exists. The
                // buffer is zeroed again and freed in finally.
                NativeBuffer.Zero(pKeyBlob, key.Length);

                pNonce = NativeBuffer.CopyIn(nonce);
                pTag = NativeBuffer.CopyIn(tag);
                // Empty associated data leaves pAad as zero, and cbAuthData is 0.
                if (associatedData.Length != 0)
                {
                    pAad = NativeBuffer.CopyIn(associatedData);
                }
                pCipher = NativeBuffer.CopyIn(ciphertext);
                pPlain = NativeBuffer.Allocate(ciphertext.Length);

                // No MAC context and zero flags make this a single-call decryption rather than a
                // chain of calls. The tag in pbTag is compared by bcrypt.
                AuthenticatedCipherModeInfo modeInfo = new AuthenticatedCipherModeInfo
                {
                    cbSize = modeInfoSize,
                    dwInfoVersion = 1,
                    pbNonce = pNonce,
                    cbNonce = nonce.Length,
                    pbAuthData = pAad,
                    cbAuthData = associatedData.Length,
                    pbTag = pTag,
                    cbTag = tag.Length,
                    pbMacContext = IntPtr.Zero,
                    cbMacContext = 0,
                    cbAAD = 0,
                    cbData = 0,
                    dwFlags = 0
                };

                int status = NativeBCrypt.BCryptDecrypt(hKey, pCipher, ciphertext.Length, ref modeInfo, IntPtr.Zero, 0, pPlain, ciphertext.Length, out int written, 0);
                // This status alone returns false without throwing; finally still zeroes
                // plaintext. Every other nonzero status throws through Check.
                if (status == -1073700862)
                {
                    return false;
                }
                Check("BCryptDecrypt", status);
                // A short write is treated as an error rather than returned as partial plaintext.
                if (written != ciphertext.Length)
                {
                    throw new CryptographicException("BCryptDecrypt wrote " + written.ToString() + " bytes, expected " + ciphertext.Length.ToString() + ".");
                }

                if (ciphertext.Length != 0)
                {
                    Marshal.Copy(pPlain, plaintext, 0, ciphertext.Length);
                }
                ok = true;
                return true;
            }
            finally
            {
                if (!ok)
                {
                    SecureBuffer.Clear(plaintext);
                }

                // The key was made from the provider handle, so it is destroyed before the
                // provider is closed.
                if (hKey != IntPtr.Zero)
                {
                    NativeBCrypt.BCryptDestroyKey(hKey);
                }
                if (hAlg != IntPtr.Zero)
                {
                    NativeBCrypt.BCryptCloseAlgorithmProvider(hAlg, 0);
                }

                // Each buffer is zeroed with its own length before it is freed. pProperty and pAlg
                // only hold the fixed API names, so they are just freed.
                NativeBuffer.ZeroAndFree(pKeyBlob, key.Length);
                NativeBuffer.ZeroAndFree(pPlain, ciphertext.Length);
                NativeBuffer.ZeroAndFree(pCipher, ciphertext.Length);
                NativeBuffer.ZeroAndFree(pAad, associatedData.Length);
                NativeBuffer.ZeroAndFree(pTag, tag.Length);
                NativeBuffer.ZeroAndFree(pNonce, nonce.Length);
                NativeBuffer.ZeroAndFree(pMode, chainingModeGcm.Length);
                NativeBuffer.Free(pProperty);
                NativeBuffer.Free(pAlg);
            }
        }

        /// <summary>
        /// Any nonzero status throws with its 8-digit hex form. Example: a status of -1 gives
        /// "NTSTATUS 0xFFFFFFFF".
        /// </summary>
        private static void Check(string api, int status)
        {
            if (status != 0)
            {
                throw new CryptographicException(api + " failed, NTSTATUS 0x" + status.ToString("X8", CultureInfo.InvariantCulture) + ".");
            }
        }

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
