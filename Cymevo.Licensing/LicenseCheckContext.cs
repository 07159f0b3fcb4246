using System;

namespace Cymevo.Licensing
{
    /// <summary>
    /// Everything LicenseVerifier.Verify checks a license against. Now and LastRun are UTC, the same
    /// time base as the payload's times.
    /// </summary>
    public sealed class LicenseCheckContext
    {
        public LicenseCheckContext(TrustedKeySet trustedKeys, bool allowTestKeys, string? buildEdition,
            Fingerprint localFingerprint, DateTime now, CalendarDate ruleDate, DateTime? lastRun, int releaseYear)
        {
            TrustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
            AllowTestKeys = allowTestKeys;
            BuildEdition = buildEdition;
            LocalFingerprint = localFingerprint ?? throw new ArgumentNullException(nameof(localFingerprint));
            Now = now;
            RuleDate = ruleDate;
            LastRun = lastRun;
            ReleaseYear = releaseYear;
        }

        public TrustedKeySet TrustedKeys { get; }

        public bool AllowTestKeys { get; }

        /// <summary>null accepts any edition.</summary>
        public string? BuildEdition { get; }

        public Fingerprint LocalFingerprint { get; }

        public DateTime Now { get; }

        /// <summary>The release's rule date, which maintenance must reach.</summary>
        public CalendarDate RuleDate { get; }

        /// <summary>The stored last-run time, null when none is stored.</summary>
        public DateTime? LastRun { get; }

        public int ReleaseYear { get; }
    }
}
