/*
 * A signing key id plus an RSA public key that is checked when constructed and can't be changed
 * afterwards. The modulus and exponent are copied on the way in and on each read. Rs256.Verify
 * imports the copies and checks the resulting key size against ModulusLength.
 */
using System;

namespace Cymevo.Licensing
{
    public sealed class TrustedKey
    {
        /// <summary>
        /// 256 bytes is 2048 bits. LicenseVerifier also requires a signature of exactly this
        /// length.
        /// </summary>
        public const int ModulusLength = 256;

        private readonly byte[] _modulus;
        private readonly byte[] _exponent;

        public TrustedKey(string keyId, byte[] modulus, byte[] exponent)
        {
            if (PayloadGrammar.IsKeyId(keyId) == false)
            {
                throw new ArgumentException("Key id does not match ^[a-z0-9-]{1,32}$.", nameof(keyId));
            }
            if (modulus == null)
            {
                throw new ArgumentNullException(nameof(modulus));
            }
            if (exponent == null)
            {
                throw new ArgumentNullException(nameof(exponent));
            }
            // The top bit must be set, so the modulus is a full 2048 bits; the
            // exponent must be odd, at least 3 and at most four bytes.
            if (modulus.Length != ModulusLength || (modulus[0] & 0x80) == 0)
            {
                throw new ArgumentException("Modulus is not a 2048-bit RSA modulus.", nameof(modulus));
            }
            // Big-endian with no leading zero byte. Example: {0x01,0x00,0x01} passes (odd, three
            // bytes), {0x03} passes, {0x01} fails as below 3, and {0x00,0x03} fails for its
            // leading zero.
            if (exponent.Length < 1 || exponent.Length > 4 || exponent[0] == 0 || (exponent[exponent.Length - 1] & 1) == 0 ||
                (exponent.Length == 1 && exponent[0] < 3))
            {
                throw new ArgumentException("Exponent is not a valid RSA public exponent.", nameof(exponent));
            }

            KeyId = keyId;
            _modulus = (byte[])modulus.Clone();
            _exponent = (byte[])exponent.Clone();
        }

        public string KeyId { get; }

        public byte[] CopyModulus()
        {
            return (byte[])_modulus.Clone();
        }

        public byte[] CopyExponent()
        {
            return (byte[])_exponent.Clone();
        }
    }
}
