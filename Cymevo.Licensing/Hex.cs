namespace Cymevo.Licensing
{
    internal static class Hex
    {
        /// <summary>
        /// Exactly length characters, each 0-9 or a-f. null and upper case fail.
        /// </summary>
        internal static bool IsLowerHex(string? value, int length)
        {
            if (value == null || value.Length != length)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
