using System;

namespace Cymevo.Licensing
{
    public enum LicenseFileCandidateKind
    {
        /// <summary>Read and decrypted; ContainerBytes holds the container.</summary>
        Readable,

        /// <summary>Over MaxBytes on disk; never decrypted.</summary>
        Oversize,

        /// <summary>Could not be read or decrypted.</summary>
        Unreadable
    }

    /// <summary>
    /// One license file as the caller found it, handed to LicenseVerifier.Verify.
    /// </summary>
    public sealed class LicenseFileCandidate
    {
        public const int MaxBytes = 32768;

        private LicenseFileCandidate(string name, LicenseFileCandidateKind kind, byte[]? containerBytes)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Kind = kind;
            ContainerBytes = containerBytes;
        }

        public string Name { get; }

        public LicenseFileCandidateKind Kind { get; }

        /// <summary>Set only for Readable; the candidate owns the array and Clear zeroes it.</summary>
        public byte[]? ContainerBytes { get; }

        /// <summary>More than 32768 bytes; exactly 32768 is not oversize.</summary>
        public static bool IsOversize(long length)
        {
            return length > MaxBytes;
        }

        public static LicenseFileCandidate FromOversize(string name, long length)
        {
            return new LicenseFileCandidate(name, LicenseFileCandidateKind.Oversize, null);
        }

        public static LicenseFileCandidate FromUnreadable(string name)
        {
            return new LicenseFileCandidate(name, LicenseFileCandidateKind.Unreadable, null);
        }

        /// <summary>Takes the array itself, without a copy.</summary>
        public static LicenseFileCandidate FromContainer(string name, byte[] containerBytes)
        {
            if (containerBytes == null)
            {
                throw new ArgumentNullException(nameof(containerBytes));
            }
            return new LicenseFileCandidate(name, LicenseFileCandidateKind.Readable, containerBytes);
        }

        public void Clear()
        {
            SecureBuffer.Clear(ContainerBytes!);
        }
    }
}
