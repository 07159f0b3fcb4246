using System;
using System.Collections.Generic;

namespace Cymevo.Licensing
{
    public static class LicenseVerifier
    {
        // Checks the license files in a fixed order and picks one of them.
        // An empty list fails at step 1 with "no .pclic file".
        //
        // Steps per file, in order: (2) the file could be read and the container
        // parses, (4) its key is trusted, (5) the signature holds, (6) the payload
        // reads, (7) the edition matches, (8) the fingerprint matches this PC,
        // then the time rules (9) to (12) and the kernel half for this release (13).
        //
        // Among the files that pass, the latest `check_in_by` wins, with
        // `issued_at` as the tie-break. Otherwise the refusal reported is the one
        // that got furthest.
        public static LicenseVerificationResult Verify(IReadOnlyList<LicenseFileCandidate> files, LicenseCheckContext context)
        {
            // Null arguments throw. A null entry in files also throws rather than counting as a
            // failed file.
            if (files == null) { throw new ArgumentNullException(nameof(files)); }
            if (context == null) { throw new ArgumentNullException(nameof(context)); }
            if (files.Count == 0)
            {
                return LicenseVerificationResult.Fail(LicenseCheckCode.NoLicenseFile, 1, null, "no .pclic file", null);
            }

            // Ordinal over the name, with the index as tie-break, so the order
            // is total and the sort needs no stability.
            int[] order = new int[files.Count];
            for (int i = 0; i < order.Length; i++)
            {
                if (files[i] == null)
                {
                    throw new ArgumentException("Null candidate.", nameof(files));
                }
                order[i] = i;
            }
            Array.Sort(order, (x, y) =>
            {
                int comparison = string.CompareOrdinal(files[x].Name, files[y].Name);
                return comparison != 0 ? comparison : x.CompareTo(y);
            });

            // At most eight files are checked.
            int checked_ = Math.Min(order.Length, 8);
            // Only the first eight by name are read. A ninth file never affects the result,
            // whatever it holds.
            FileOutcome[] outcomes = new FileOutcome[checked_];
            for (int i = 0; i < checked_; i++)
            {
                outcomes[i] = CheckFile(files[order[i]], context);
            }

            FileOutcome winner = null;
            for (int i = 0; i < checked_; i++)
            {
                // No code means the file passed every step through 13.
                if (outcomes[i].Code.HasValue == false)
                {
                    // WinsOver is strict, so on a full tie the file earlier by name stays the
                    // winner.
                    if (winner == null || WinsOver(outcomes[i], winner))
                    {
                        winner = outcomes[i];
                    }
                }
            }

            if (winner != null)
            {
                LicensePayload chosen = winner.Payload;
                // Step 13 guarantees a half for a winner. It is copied here because ClearAll wipes
                // the halves held in every payload.
                byte[] kernelHalf = (byte[])chosen.FindKernelHalf(context.ReleaseYear).HalfA.Clone();
                DateTime write = LastRunRecord.ValueToWrite(context.LastRun, context.Now, chosen.CheckInBy);
                ClearAll(outcomes);
                return LicenseVerificationResult.Pass(winner.Name, chosen, kernelHalf, write);
            }

            // The one that went furthest; among equals the newer payload.
            FileOutcome refusal = outcomes[0];
            // refusal starts at outcomes[0], which exists because files is not empty here.
            for (int i = 1; i < checked_; i++)
            {
                if (GotFurther(outcomes[i], refusal))
                {
                    refusal = outcomes[i];
                }
            }

            // The kernel halves live inside the payloads, so they are cleared
            // before the refusal is returned.
            ClearAll(outcomes);

            return LicenseVerificationResult.Fail(refusal.Code.Value, refusal.Step, refusal.Name, refusal.Detail, refusal.Payload);
        }

        // Runs the checks up to the fingerprint on a container about to be stored.
        public static LicenseVerificationResult VerifyForStorage(byte[] container, TrustedKeySet trustedKeys, bool allowTestKeys, Fingerprint localFingerprint)
        {
            // Unlike Verify, nothing is checked after step 8. buildEdition is null, so step 7
            // accepts any edition, and there are no time rules or kernel half check.
            if (container == null) { throw new ArgumentNullException(nameof(container)); }
            if (trustedKeys == null) { throw new ArgumentNullException(nameof(trustedKeys)); }
            if (localFingerprint == null) { throw new ArgumentNullException(nameof(localFingerprint)); }

            // The empty name means the result carries no file name.
            FileOutcome outcome = new FileOutcome(string.Empty);
            CheckThroughFingerprint(container, trustedKeys, allowTestKeys, null, localFingerprint, outcome);
            // Kernel halves are wiped on both the pass and the fail path.
            outcome.Payload?.ClearKernelHalves();
            if (outcome.Code.HasValue)
            {
                return LicenseVerificationResult.Fail(outcome.Code.Value, outcome.Step, null, outcome.Detail, outcome.Payload);
            }
            // 8 is the last step this path runs.
            return LicenseVerificationResult.Accepted(outcome.Payload, 8);
        }

        /// <summary>
        /// Code null means every step run so far passed. Step is the last step reached, and 14
        /// marks a full pass.
        /// </summary>
        private sealed class FileOutcome
        {
            public FileOutcome(string name)
            {
                Name = name;
                Detail = string.Empty;
            }

            public string Name { get; }

            public LicenseCheckCode? Code { get; private set; }

            public int Step { get; set; }

            public string Detail { get; set; }

            public LicensePayload Payload { get; set; }

            public FileOutcome Fail(LicenseCheckCode code, int step, string detail)
            {
                Code = code;
                Step = step;
                Detail = detail;
                return this;
            }
        }

        private static FileOutcome CheckFile(LicenseFileCandidate file, LicenseCheckContext context)
        {
            FileOutcome outcome = new FileOutcome(file.Name);

            // Step 2 records what the caller found when it read the file.
            if (file.Kind == LicenseFileCandidateKind.Oversize)
            {
                return outcome.Fail(LicenseCheckCode.LicenseUnreadable, 2, "file over 32768 bytes on disk, skipped without decrypting");
            }
            if (file.Kind != LicenseFileCandidateKind.Readable || file.ContainerBytes == null)
            {
                return outcome.Fail(LicenseCheckCode.LicenseUnreadable, 2, "file unreadable or DPAPI failed");
            }

            if (!CheckThroughFingerprint(file.ContainerBytes, context.TrustedKeys, context.AllowTestKeys, context.BuildEdition, context.LocalFingerprint, outcome))
            {
                return outcome;
            }
            LicensePayload payload = outcome.Payload;

            // Every comparison below uses raw Ticks. DateTime.Kind is ignored, so Now and the
            // payload dates must share one time base.
            long now = context.Now.Ticks;

            // 9: at or past `valid_until` the subscription has ended.
            if (payload.ValidUntil.HasValue)
            {
                // Reaching valid_until exactly already fails. A payload without valid_until never
                // ends here.
                if (now >= payload.ValidUntil.Value.Ticks)
                {
                    return outcome.Fail(LicenseCheckCode.SubscriptionEnded, 9, "now >= valid_until");
                }
            }

            // 10: maintenance has to reach the release's rule date.
            if (payload.MaintenanceEnd < context.RuleDate)
            {
                return outcome.Fail(LicenseCheckCode.MaintenanceBeforeRelease, 10, "maintenance_end < RuleDate");
            }

            // 11: the check-in date must not be passed.
            long checkInBy = payload.CheckInBy.Ticks;
            long issuedAt = payload.IssuedAt.Ticks;
            // Being exactly at check_in_by still passes. Only a later moment fails.
            if (now > checkInBy)
            {
                return outcome.Fail(LicenseCheckCode.CheckInPassed, 11, "now > check_in_by");
            }
            // 11: nor lie too far ahead - `6048000000000` ticks is seven days and
            // `6912000000000` is eight.
            if (checkInBy - issuedAt > 6048000000000L)
            {
                // Example: check_in_by exactly seven days after issued_at is 6048000000000 ticks
                // and passes. One tick more fails.
                return outcome.Fail(LicenseCheckCode.CheckInTooFar, 11, "check_in_by - issued_at > 7 days");
            }
            // Measured from now, the allowance is eight days, one more than from issued_at.
            if (checkInBy - now > 6912000000000L)
            {
                return outcome.Fail(LicenseCheckCode.CheckInTooFar, 11, "check_in_by - now > 7 days + 24 hours");
            }

            // 12: a clock that is behind the issue date or the last run.
            if (now < issuedAt - 864000000000L)
            {
                // 864000000000 ticks is 24 hours. A clock up to a day before issued_at still
                // passes.
                return outcome.Fail(LicenseCheckCode.ClockBehind, 12, "now < issued_at - 24 hours");
            }
            if (context.LastRun.HasValue)
            {
                // 9000000000 ticks is 15 minutes behind the last recorded run.
                if (now < context.LastRun.Value.Ticks - 9000000000L)
                {
                    return outcome.Fail(LicenseCheckCode.ClockBehind, 12, "now < last_run - 15 minutes");
                }
            }

            // 13: the license must carry a kernel half for this release year.
            if (payload.FindKernelHalf(context.ReleaseYear) == null)
            {
                return outcome.Fail(LicenseCheckCode.KernelHalfMissing, 13, "no kernel half for ReleaseYear");
            }

            // 14 is not a check. It marks that all steps passed, so a pass always outranks any
            // refusal in GotFurther.
            outcome.Step = 14;
            outcome.Detail = "pass";
            return outcome;
        }

        private static bool CheckThroughFingerprint(byte[] containerBytes, TrustedKeySet trustedKeys, bool allowTestKeys, string buildEdition, Fingerprint localFingerprint, FileOutcome outcome)
        {
            // When parsing fails, container is not used, so the try/finally that clears it only
            // starts after a successful parse.
            if (!LicenseContainer.TryParse(containerBytes, out LicenseContainer container, out string parseError))
            {
                outcome.Fail(LicenseCheckCode.LicenseUnreadable, 2, "container: " + parseError);
                return false;
            }

            try
            {
                // Test and staging key ids are only found during a self-test.
                TrustedKey key = trustedKeys.Find(container.KeyId, allowTestKeys);
                if (key == null)
                {
                    // Both cases give UnknownSigningKey. Only the detail text tells a reserved
                    // test id from an unknown one.
                    bool reserved = !allowTestKeys && TrustedKeySet.IsTestKeyId(container.KeyId);
                    outcome.Fail(LicenseCheckCode.UnknownSigningKey, 4, reserved ? "test or staging key id outside a self-test" : "key id not trusted");
                    return false;
                }

                // A signature whose length differs from the modulus is refused before RSA runs.
                if (container.Signature.Length != TrustedKey.ModulusLength)
                {
                    outcome.Fail(LicenseCheckCode.BadSignature, 5, "signature_length differs from the modulus length");
                    return false;
                }
                if (Rs256.Verify(key, container.Payload, container.Signature) == false)
                {
                    outcome.Fail(LicenseCheckCode.BadSignature, 5, "signature invalid");
                    return false;
                }

                // The payload is read only after its signature has held.
                PayloadReadResult read = CanonicalPayloadReader.Read(container.Payload);
                if (read.Status == PayloadReadStatus.UnsupportedFormatVersion)
                {
                    outcome.Fail(LicenseCheckCode.UnsupportedFormat, 6, "format_version " + read.FormatVersion + " not supported");
                    return false;
                }
                if (read.Status != PayloadReadStatus.Ok || read.Payload == null)
                {
                    outcome.Fail(LicenseCheckCode.MalformedPayload, 6, "payload not canonical: " + read.Error + " at offset " + read.ErrorOffset);
                    return false;
                }

                LicensePayload payload = read.Payload;
                // Set before the remaining checks, so refusals at steps 6 to 8 still carry the
                // payload for GotFurther and for the result.
                outcome.Payload = payload;

                if (string.Equals(payload.KeyId, container.KeyId, StringComparison.Ordinal) == false)
                {
                    // A payload that names a key id other than the container's is refused at step
                    // 6 with BadSignature.
                    outcome.Fail(LicenseCheckCode.BadSignature, 6, "payload key_id differs from the container key id");
                    return false;
                }

                if (buildEdition != null)
                {
                    if (string.Equals(payload.Edition, buildEdition, StringComparison.Ordinal) == false)
                    {
                        outcome.Fail(LicenseCheckCode.EditionMismatch, 7, "license edition differs from the build edition");
                        return false;
                    }
                }

                // A PC whose machine GUID could not be read fails with its own code, before any
                // matching.
                if (localFingerprint.MachineGuid == null)
                {
                    outcome.Fail(LicenseCheckCode.FingerprintUnavailable, 8, "machine GUID unreadable on this PC");
                    return false;
                }
                if (FingerprintMatcher.Matches(payload.Fingerprint, localFingerprint) == false)
                {
                    outcome.Fail(LicenseCheckCode.FingerprintMismatch, 8, "fingerprint does not match this PC");
                    return false;
                }

                outcome.Step = 8;
                return true;
            }
            finally
            {
                // The container is cleared on every path after a successful parse. The parsed
                // payload object survives.
                container.Clear();
            }
        }

        /// <summary>
        /// The later check_in_by wins. On equal check_in_by the later issued_at wins. A full tie
        /// returns false.
        /// </summary>
        private static bool WinsOver(FileOutcome candidate, FileOutcome current)
        {
            LicensePayload a = candidate.Payload;
            LicensePayload b = current.Payload;
            if (a.CheckInBy != b.CheckInBy)
            {
                return a.CheckInBy > b.CheckInBy;
            }
            return a.IssuedAt > b.IssuedAt;
        }

        /// <summary>
        /// A later step always wins, whatever the payloads hold.
        /// </summary>
        private static bool GotFurther(FileOutcome candidate, FileOutcome current)
        {
            if (candidate.Step != current.Step)
            {
                return candidate.Step > current.Step;
            }
            // At the same step the newer payload wins; one without a payload
            // never replaces the current one.
            if (candidate.Payload == null)
            {
                return false;
            }
            if (current.Payload == null)
            {
                return true;
            }
            return candidate.Payload.IssuedAt > current.Payload.IssuedAt;
        }

        private static void ClearAll(FileOutcome[] outcomes)
        {
            for (int i = 0; i < outcomes.Length; i++)
            {
                outcomes[i].Payload?.ClearKernelHalves();
            }
        }
    }
}
