using System;
using System.Diagnostics.CodeAnalysis;

namespace Cymevo.Licensing
{
    /// <summary>
    /// The signed envelope of a license: key id, signature and payload bytes. The byte layout is
    /// written down at the top of CanonicalPayloadReader.cs.
    /// </summary>
    internal sealed class LicenseContainer
    {
        private LicenseContainer(string keyId, byte[] signature, byte[] payload)
        {
            KeyId = keyId;
            Signature = signature;
            Payload = payload;
        }

        public string KeyId { get; }

        public byte[] Signature { get; }

        public byte[] Payload { get; }

        /// <summary>
        /// Copies the signature and payload out of bytes, so the caller's array stays its own.
        /// </summary>
        public static bool TryParse(byte[] bytes, [MaybeNullWhen(false)] out LicenseContainer container, out string error)
        {
            container = null;
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }
            if (bytes.Length < 1)
            {
                error = "empty";
                return false;
            }
            int keyIdLength = bytes[0];
            int offset = 1;
            if (bytes.Length < offset + keyIdLength + 2)
            {
                error = "truncated before signature_length";
                return false;
            }
            char[] chars = new char[keyIdLength];
            for (int i = 0; i < keyIdLength; i++)
            {
                chars[i] = (char)bytes[offset + i];
            }
            string keyId = new string(chars);
            if (!PayloadGrammar.IsKeyId(keyId))
            {
                error = "key_id is not ^[a-z0-9-]{1,32}$";
                return false;
            }
            offset += keyIdLength;
            int signatureLength = (bytes[offset] << 8) | bytes[offset + 1];
            offset += 2;
            if (bytes.Length - offset <= signatureLength)
            {
                error = "truncated: no payload after the signature";
                return false;
            }
            byte[] signature = new byte[signatureLength];
            Buffer.BlockCopy(bytes, offset, signature, 0, signatureLength);
            offset += signatureLength;
            byte[] payload = new byte[bytes.Length - offset];
            Buffer.BlockCopy(bytes, offset, payload, 0, payload.Length);
            container = new LicenseContainer(keyId, signature, payload);
            error = string.Empty;
            return true;
        }

        public void Clear()
        {
            SecureBuffer.Clear(Signature);
            SecureBuffer.Clear(Payload);
        }
    }
}
