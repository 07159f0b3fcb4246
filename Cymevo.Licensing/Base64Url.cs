using System;

namespace Cymevo.Licensing
{
    /// <summary>
    /// Base64 with the URL alphabet (`-` and `_`) and no padding, whose characters all pass
    /// PayloadGrammar.IsStringCharacter.
    /// </summary>
    public static class Base64Url
    {
        public static string Encode(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            return System.Buffers.Text.Base64Url.EncodeToString(data);
        }

        /// <summary>
        /// Only the one spelling Encode writes is accepted: no padding, no whitespace and no
        /// stray low bits in the last character.
        /// </summary>
        internal static byte[]? TryDecode(string text)
        {
            byte[] data;
            try
            {
                data = System.Buffers.Text.Base64Url.DecodeFromChars(text);
            }
            catch (FormatException)
            {
                return null;
            }
            return string.Equals(Encode(data), text, StringComparison.Ordinal) ? data : null;
        }
    }
}
