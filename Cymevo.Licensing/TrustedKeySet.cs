/*
 * A fixed list of trusted keys with unique ids, searched by exact ordinal id. Ids that look like
 * test or staging keys are hidden from Find unless the caller allows them. LicenseVerifier uses
 * IsTestKeyId to tell a hidden test key apart from an unknown one.
 */
using System;
using System.Collections.Generic;

namespace Cymevo.Licensing
{
    public sealed class TrustedKeySet
    {
        private readonly TrustedKey[] _keys;

        public TrustedKeySet(IEnumerable<TrustedKey> keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException(nameof(keys));
            }
            List<TrustedKey> list = new List<TrustedKey>();
            foreach (TrustedKey key in keys)
            {
                if (key == null)
                {
                    throw new ArgumentException("Null trusted key.", nameof(keys));
                }
                // Each new key is compared with every key already taken, so a repeated id throws
                // and the constructed set never holds two keys with the same id.
                for (int i = 0; i < list.Count; i++)
                {
                    if (string.Equals(list[i].KeyId, key.KeyId, StringComparison.Ordinal))
                    {
                        throw new ArgumentException("Duplicate trusted key id.", nameof(keys));
                    }
                }
                list.Add(key);
            }
            _keys = list.ToArray();
        }

        public int Count => _keys.Length;

        /// <summary>
        /// This exposes the array behind the set as a read-only list.
        /// </summary>
        public IReadOnlyList<TrustedKey> Keys => _keys;

        // Key ids starting with `test-` or `stg-` are test and staging keys.
        public static bool IsTestKeyId(string keyId)
        {
            // Case-sensitive prefix test. Example: "test-1" and "stg-a" are true, while "testing"
            // and "Test-1" are false.
            return keyId != null &&
                (keyId.StartsWith("test-", StringComparison.Ordinal) || keyId.StartsWith("stg-", StringComparison.Ordinal));
        }

        public TrustedKey Find(string keyId, bool allowTestKeys)
        {
            if (keyId == null)
            {
                return null;
            }
            // The test-id check runs before the search, so a test key stored in the set still
            // returns null unless allowTestKeys is true.
            if (allowTestKeys == false && IsTestKeyId(keyId))
            {
                return null;
            }
            // Ids are unique, so at most one key can match.
            for (int i = 0; i < _keys.Length; i++)
            {
                if (string.Equals(_keys[i].KeyId, keyId, StringComparison.Ordinal))
                {
                    return _keys[i];
                }
            }
            return null;
        }
    }
}
