/*
 * Character and format tests for values in a license payload. Each test is a pure function of its
 * argument: null, a wrong length or any char outside the allowed set gives false, and none of them
 * throws. TrustedKey uses IsKeyId to reject a key at construction.
 */
namespace Cymevo.Licensing
{
    public static class PayloadGrammar
    {
        // Example: `IsStringCharacter('-')` is `true`, `IsStringCharacter('+')` is
        // `false`. Only ASCII letters, digits, `_`, `-`, `:` and `.` are allowed.
        public static bool IsStringCharacter(int c)
        {
            if (c >= 'A' && c <= 'Z')
            {
                return true;
            }
            if (c >= 'a' && c <= 'z')
            {
                return true;
            }
            if (c >= '0' && c <= '9')
            {
                return true;
            }
            if (c == '_' || c == '-' || c == ':')
            {
                return true;
            }
            return c == '.';
        }

        /// <summary>
        /// Null is false, but an empty string is true because the loop never runs. Example: "a.b:c"
        /// is true and "a b" is false, since a space is not a string character.
        /// </summary>
        public static bool IsCanonicalString(string value)
        {
            if (value == null)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                if (IsStringCharacter(value[i]) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The id must be 1 to 32 chars of lowercase ASCII letters, digits or `-`. Example:
        /// "prod-2" is true, while "Prod-2" (uppercase) and "" (empty) are false.
        /// </summary>
        public static bool IsKeyId(string value)
        {
            if (value == null || value.Length < 1 || value.Length > 32)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts only the lowercase 8-4-4-4-12 text form, with hyphens at indexes 8, 13, 18 and
        /// 23. Uppercase hex digits are refused, so a UUID in uppercase fails even if it is
        /// otherwise valid.
        /// </summary>
        public static bool IsUuid(string value)
        {
            if (value == null || value.Length != 36)
            {
                return false;
            }
            for (int i = 0; i < 36; i++)
            {
                char c = value[i];
                if (i == 8 || i == 13 || i == 18 || i == 23)
                {
                    if (c != '-')
                    {
                        return false;
                    }
                    continue;
                }
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
                {
                    continue;
                }
                return false;
            }
            // Version 7, RFC 9562 variant: the first digit of group four is
            // `8`, `9`, `a` or `b`.
            char version = value[14];
            char variant = value[19];
            return version == '7' && (variant == '8' || variant == '9' || variant == 'a' || variant == 'b');
        }

        /// <summary>
        /// The value and the length 64 are passed to Hex.IsLowerHex.
        /// </summary>
        public static bool IsHash(string value)
        {
            return Hex.IsLowerHex(value, 64);
        }

        /// <summary>
        /// Bounds are inclusive, so both 1000 and 9999 pass and 999 fails.
        /// </summary>
        public static bool IsYear(int value)
        {
            return value >= 1000 && value <= 9999;
        }
    }
}
