namespace Cymevo.Licensing.Windows
{
    public interface IAesGcmDecryptor
    {
        /// <summary>
        /// Decrypts ciphertext into plaintext, which is as long. false when the tag does not verify.
        /// </summary>
        bool TryDecrypt(byte[] key, byte[] nonce, byte[] ciphertext, byte[] tag, byte[] associatedData, byte[] plaintext);
    }
}
