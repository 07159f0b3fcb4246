using System;
using System.Security.Cryptography;

namespace Cymevo.Licensing
{
    // RS256 verification, and nothing else.
    public static class Rs256
    {
        // Example: a 256-byte signature that really covers `data` verifies
        // `true`. A changed signature, a changed payload and a 255-byte
        // signature all verify `false`. No exception for any of these - the
        // caller has to be able to tell "the data is wrong" apart from
        // "the code is wrong".
        public static bool Verify(TrustedKey key, byte[] data, byte[] signature)
        {
            // Null arguments throw. Every case about the data itself returns a bool.
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (signature == null)
            {
                throw new ArgumentNullException(nameof(signature));
            }
            // A signature of the wrong length is refused, not an error.
            if (signature.Length != 256)
            {
                // 256 bytes is TrustedKey.ModulusLength, the size of a 2048-bit signature.
                return false;
            }
            using (RSA rsa = RSA.Create())
            {
                RSAParameters parameters = new RSAParameters
                {
                    Modulus = key.CopyModulus(),
                    Exponent = key.CopyExponent()
                };
                rsa.ImportParameters(parameters);
                // TrustedKey only admits 256-byte moduli with the top bit set, so this throws on a
                // broken key rather than on bad input.
                if (rsa.KeySize != TrustedKey.ModulusLength * 8)
                {
                    throw new CryptographicException("Imported key is not 2048 bits.");
                }
                // PKCS#1 v1.5 padding with SHA-256 over data.
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
