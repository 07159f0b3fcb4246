using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cymevo.Licensing
{
    public enum PayloadReadStatus
    {
        Ok,
        UnsupportedFormatVersion,
        Malformed
    }

    // The license file formats, written down once here.
    //
    // Container (the bytes inside the DPAPI blob of a .pclic file, and the license_file the
    // server issues), in this order:
    //   1 byte         key_id_length, 1 to 32
    //   key_id_length  key_id, ASCII matching ^[a-z0-9-]{1,32}$
    //   2 bytes        signature_length, big-endian (256 for RS256 with a 2048-bit key)
    //   signature_length bytes  signature: RS256 (PKCS#1 v1.5, SHA-256) over the payload bytes
    //   the rest       payload, at least one byte
    //
    // Payload: one line of ASCII JSON in exactly this form, members in this order, no whitespace:
    //   {"format_version":1,"key_id":S,"license_id":S,"activation_id":S,"edition":S,
    //    "issued_at":T,"check_in_by":T,"valid_until":T|null,"maintenance_end":D,
    //    "fingerprint":{"version":N,"machine_guid":S|null,"volume_serial":S|null,"cpu":S|null,
    //    "board":S|null,"mac":S|null},"kernel_halves":[{"year":N,"half_a":S},...]}
    // S is a string of PayloadGrammar string characters between double quotes. None of them
    // needs escaping, so each value has exactly one spelling. N is an integer of at most nine
    // digits without sign or leading zero. T is a UTC time "yyyy-MM-ddTHH:mm:ssZ", D a day
    // "yyyy-MM-dd". key_id is a key id, license_id and activation_id are UUIDv7s, edition is one
    // of LicenseEditions, fingerprint strings are not empty. Kernel halves are sorted by year,
    // each year once; half_a is the half's bytes in Base64Url, not empty.
    // A payload whose format_version is another integer is UnsupportedFormatVersion; anything
    // else that departs from this form is Malformed, with the offset of the first byte at fault.
    public static class CanonicalPayloadReader
    {
        public const int FormatVersion = 1;

        public static PayloadReadResult Read(byte[] payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            Cursor cursor = new Cursor(payload);
            List<KernelHalf> halves = new List<KernelHalf>();
            try
            {
                cursor.Expect("{\"format_version\":");
                int formatVersion = cursor.Integer();
                if (formatVersion != FormatVersion)
                {
                    return PayloadReadResult.Unsupported(formatVersion);
                }

                string keyId = cursor.Member(",\"key_id\":", PayloadGrammar.IsKeyId, "key_id is not a key id");
                string licenseId = cursor.Member(",\"license_id\":", PayloadGrammar.IsUuid, "license_id is not a UUIDv7");
                string activationId = cursor.Member(",\"activation_id\":", PayloadGrammar.IsUuid, "activation_id is not a UUIDv7");
                string edition = cursor.Member(",\"edition\":", LicenseEditions.IsKnown, "edition is not an edition name");
                DateTime issuedAt = cursor.Time(",\"issued_at\":");
                DateTime checkInBy = cursor.Time(",\"check_in_by\":");
                DateTime? validUntil = cursor.Skip(",\"valid_until\":null") ? null : cursor.Time(",\"valid_until\":");

                cursor.Expect(",\"maintenance_end\":");
                int dateAt = cursor.Position;
                if (!CalendarDate.TryParse(cursor.String(), out CalendarDate maintenanceEnd))
                {
                    throw new MalformedException(dateAt, "not a date yyyy-MM-dd");
                }

                cursor.Expect(",\"fingerprint\":{\"version\":");
                int fingerprintVersion = cursor.Integer();
                Fingerprint fingerprint = new Fingerprint(fingerprintVersion,
                    cursor.Component(",\"machine_guid\":"), cursor.Component(",\"volume_serial\":"),
                    cursor.Component(",\"cpu\":"), cursor.Component(",\"board\":"), cursor.Component(",\"mac\":"));
                cursor.Expect("},\"kernel_halves\":[");

                if (!cursor.Skip("]"))
                {
                    do
                    {
                        cursor.Expect("{\"year\":");
                        int yearAt = cursor.Position;
                        int year = cursor.Integer();
                        if (!PayloadGrammar.IsYear(year) || (halves.Count > 0 && year <= halves[halves.Count - 1].Year))
                        {
                            throw new MalformedException(yearAt, "year not a four-digit year above the one before");
                        }
                        cursor.Expect(",\"half_a\":");
                        int halfAt = cursor.Position;
                        byte[]? half = Base64Url.TryDecode(cursor.String());
                        if (half == null || half.Length == 0)
                        {
                            throw new MalformedException(halfAt, "half_a not Base64Url");
                        }
                        halves.Add(new KernelHalf(year, half));
                        cursor.Expect("}");
                    }
                    while (cursor.Skip(","));
                    cursor.Expect("]");
                }

                cursor.Expect("}");
                if (cursor.Position != payload.Length)
                {
                    throw new MalformedException(cursor.Position, "bytes after the payload's end");
                }

                return PayloadReadResult.Ok(new LicensePayload(formatVersion, keyId, licenseId, activationId, edition,
                    issuedAt, checkInBy, validUntil, maintenanceEnd, fingerprint, halves.ToArray()));
            }
            catch (MalformedException e)
            {
                // Halves read before the fault are wiped; the caller never sees them.
                for (int i = 0; i < halves.Count; i++)
                {
                    SecureBuffer.Clear(halves[i].HalfA);
                }
                return PayloadReadResult.Malformed(e.Offset, e.Message);
            }
        }

        private sealed class MalformedException : Exception
        {
            public MalformedException(int offset, string message)
                : base(message)
            {
                Offset = offset;
            }

            public int Offset { get; }
        }

        private sealed class Cursor
        {
            private readonly byte[] _bytes;

            public Cursor(byte[] bytes)
            {
                _bytes = bytes;
            }

            public int Position { get; private set; }

            public bool Skip(string literal)
            {
                for (int i = 0; i < literal.Length; i++)
                {
                    if (Position + i >= _bytes.Length || _bytes[Position + i] != literal[i])
                    {
                        return false;
                    }
                }
                Position += literal.Length;
                return true;
            }

            public void Expect(string literal)
            {
                for (int i = 0; i < literal.Length; i++)
                {
                    if (Position >= _bytes.Length || _bytes[Position] != literal[i])
                    {
                        throw new MalformedException(Position, "expected " + literal);
                    }
                    Position++;
                }
            }

            public int Integer()
            {
                int start = Position;
                int value = 0;
                while (Position < _bytes.Length && _bytes[Position] >= '0' && _bytes[Position] <= '9' && Position - start < 10)
                {
                    value = value * 10 + (_bytes[Position] - '0');
                    Position++;
                }
                int digits = Position - start;
                if (digits == 0 || digits > 9 || (digits > 1 && _bytes[start] == '0'))
                {
                    throw new MalformedException(start, "not an integer of one to nine digits without leading zero");
                }
                return value;
            }

            public string String()
            {
                Expect("\"");
                int start = Position;
                while (Position < _bytes.Length && PayloadGrammar.IsStringCharacter(_bytes[Position]))
                {
                    Position++;
                }
                char[] chars = new char[Position - start];
                for (int i = 0; i < chars.Length; i++)
                {
                    chars[i] = (char)_bytes[start + i];
                }
                if (Position < _bytes.Length && _bytes[Position] != '"')
                {
                    throw new MalformedException(Position, "character not allowed in a string");
                }
                Expect("\"");
                return new string(chars);
            }

            public string Member(string prefix, Func<string, bool> rule, string problem)
            {
                Expect(prefix);
                return Checked(rule, problem);
            }

            public string? Component(string prefix)
            {
                Expect(prefix);
                return Skip("null") ? null : Checked(value => value.Length != 0, "empty fingerprint component");
            }

            public DateTime Time(string prefix)
            {
                Expect(prefix);
                int start = Position;
                string text = String();
                if (text.Length != 20 || !DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime value))
                {
                    throw new MalformedException(start, "not a time yyyy-MM-ddTHH:mm:ssZ");
                }
                return value;
            }

            private string Checked(Func<string, bool> rule, string problem)
            {
                int start = Position;
                string value = String();
                if (!rule(value))
                {
                    throw new MalformedException(start, problem);
                }
                return value;
            }
        }
    }
}
