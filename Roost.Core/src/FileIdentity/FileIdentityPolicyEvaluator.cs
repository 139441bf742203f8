/*
 * Decides whether a stored snapshot of a file and a newly observed one describe the same file, and
 * how far the caller may act on that answer. Evaluate first compares the two snapshots field by
 * field, using a path comparer that ignores case, slash direction and trailing separators. It then
 * gathers that comparison into grouped evidence facts. Next it walks an ordered cascade of checks
 * and returns at the first one that applies: acquisition failures, then unreachable locations,
 * then volume conflicts, then path and native-identity agreement. Every result is built through
 * Result, so each one carries the full comparison and the same four fact lists, whichever branch
 * chose it.
 */
using System.Collections;

namespace Roost.Core.FileIdentity;

/// <summary>
/// Holds no state; each call works only on the two snapshots passed in.
/// </summary>
public static class FileIdentityPolicyEvaluator
{
    /// <summary>
    /// The order of the checks below matters. Failure and reachability problems are decided before
    /// any evidence is weighed, and conflicting strong evidence is decided before any continuity
    /// result. Moving a branch changes which classification wins when several conditions hold at
    /// once.
    /// </summary>
    public static FileIdentityPolicyResult Evaluate(
        FileIdentitySnapshot stored,
        FileIdentitySnapshot observed)
    {
        // Both snapshots are dereferenced by every later step, so null is rejected up front with
        // ArgumentNullException.
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(observed);

        // With this comparer, "C:/Data/" and "c:\data" count as the same normalized path.
        var comparison = FileIdentityEvidenceComparer.Compare(
            stored,
            observed,
            NormalizedPathComparer.Instance);
        // Facts are gathered before any branch can return, so even a failure result lists what
        // each side held.
        var facts = EvidenceFacts.Create(stored, observed, comparison);

        // A Failed state in any identity field or in the path, native identity, volume identity or
        // reachability capability on either side ends evaluation here. This runs ahead of the
        // missing-file check, so a failed probe is never reported as a merely missing file.
        if (HasCriticalAcquisitionFailure(stored) || HasCriticalAcquisitionFailure(observed))
        {
            return Result(
                FileIdentityPolicyClassification.EvidenceAcquisitionFailed,
                FileIdentityEvidenceStrength.Unavailable,
                FileIdentityPolicyGuidance.RefuseAutomaticResolution,
                comparison,
                facts);
        }

        // A file known to be missing, or a reachability capability of Unavailable or Unknown on
        // either side, yields a retry instead of a verdict.
        if (IsMissingOrUnreachable(stored) || IsMissingOrUnreachable(observed))
        {
            return Result(
                FileIdentityPolicyClassification.EvidenceUnavailable,
                FileIdentityEvidenceStrength.Unavailable,
                FileIdentityPolicyGuidance.RetryWhenLocationIsAvailable,
                comparison,
                facts);
        }

        // Only exact Match and Different count here; any other comparison state leaves both flags
        // false for that field.
        var normalizedPathMatch = comparison.NormalizedPath == FileEvidenceComparisonState.Match;
        var normalizedPathDifferent = comparison.NormalizedPath == FileEvidenceComparisonState.Different;
        var nativeIdentityMatch = comparison.NativeFileId == FileEvidenceComparisonState.Match;
        var nativeIdentityDifferent = comparison.NativeFileId == FileEvidenceComparisonState.Different;
        // Folds the two volume comparisons into one view; see GetVolumeFacts.
        var volume = GetVolumeFacts(comparison);

        // && binds tighter than ||, so this reads: path or native id matches while a volume field
        // differs, or both path and native id match yet the comparison still reports conflicting
        // identity evidence. Example: same path with volume serial Different gives true.
        var conflictingStrongEvidence = (normalizedPathMatch ||
                                         nativeIdentityMatch) &&
                                        volume.Different ||
                                        normalizedPathMatch &&
                                        nativeIdentityMatch &&
                                        comparison.HasConflictingIdentityEvidence;
        // volume.Conflicting catches one volume field matching while the other differs, whatever
        // path and native id say.
        if (volume.Conflicting || conflictingStrongEvidence)
        {
            return Result(
                FileIdentityPolicyClassification.ConflictingStrongEvidence,
                FileIdentityEvidenceStrength.Conflicting,
                FileIdentityPolicyGuidance.RefuseAutomaticResolution,
                comparison,
                facts);
        }

        // Reached only when no volume field differs, because a differing volume with a matching
        // path has already returned above.
        if (normalizedPathMatch && nativeIdentityMatch)
        {
            return Result(
                FileIdentityPolicyClassification.StrongContinuity,
                FileIdentityEvidenceStrength.Conclusive,
                FileIdentityPolicyGuidance.AutomaticActivationPermitted,
                comparison,
                facts);
        }

        // A matching path with a changed native id is accepted, with user confirmation, only when
        // NativeReplacementIsPlausible holds. Otherwise resolution is refused as an unresolved
        // replacement.
        if (normalizedPathMatch && nativeIdentityDifferent)
        {
            var plausibleReplacement = NativeReplacementIsPlausible(
                stored,
                observed,
                volume);
            // Example: path Match, native id Different, both files Exists, native identity and
            // reachability Available on both sides, and volume serial Match gives
            // ConditionalAtomicSaveContinuity with UserConfirmationRequired.
            return plausibleReplacement
                ? Result(
                    FileIdentityPolicyClassification.ConditionalAtomicSaveContinuity,
                    FileIdentityEvidenceStrength.Conditional,
                    FileIdentityPolicyGuidance.UserConfirmationRequired,
                    comparison,
                    facts)
                : Result(
                    FileIdentityPolicyClassification.UnresolvedPathReplacementConflict,
                    FileIdentityEvidenceStrength.Conflicting,
                    FileIdentityPolicyGuidance.RefuseAutomaticResolution,
                    comparison,
                    facts);
        }

        // A differing volume field with a matching native id has already returned above. So when
        // volume.Match is false here, neither volume field compared as Match or Different, and the
        // user must confirm.
        if (nativeIdentityMatch && normalizedPathDifferent)
        {
            return Result(
                FileIdentityPolicyClassification.NativeIdentityContinuityWithPathChange,
                volume.Match
                    ? FileIdentityEvidenceStrength.Conclusive
                    : FileIdentityEvidenceStrength.Conditional,
                volume.Match
                    ? FileIdentityPolicyGuidance.AutomaticActivationPermitted
                    : FileIdentityPolicyGuidance.UserConfirmationRequired,
                comparison,
                facts);
        }

        // Both locators differ. On a matching volume this is a plain different file. When no
        // volume field matches, the caller is asked to locate or relink the file.
        if (normalizedPathDifferent && nativeIdentityDifferent)
        {
            if (volume.Match)
                return Result(
                    FileIdentityPolicyClassification.DifferentFile,
                    FileIdentityEvidenceStrength.Conclusive,
                    FileIdentityPolicyGuidance.RefuseAutomaticResolution,
                    comparison,
                    facts);

            return Result(
                FileIdentityPolicyClassification.ConflictingStrongEvidence,
                FileIdentityEvidenceStrength.Conflicting,
                FileIdentityPolicyGuidance.LocateOrRelinkRequired,
                comparison,
                facts);
        }

        // The path matches, and the native id compared as neither Match nor Different, so
        // continuity rests on the path alone.
        if (normalizedPathMatch)
        {
            return Result(
                FileIdentityPolicyClassification.PathOnlyContinuity,
                FileIdentityEvidenceStrength.Conditional,
                FileIdentityPolicyGuidance.UserConfirmationRequired,
                comparison,
                facts);
        }

        // This mirrors the path-only case: the native id matches while the path was not
        // comparable. The volume decides between conclusive and conditional, as above.
        if (nativeIdentityMatch)
        {
            return Result(
                FileIdentityPolicyClassification.NativeIdentityOnlyContinuity,
                volume.Match
                    ? FileIdentityEvidenceStrength.Conclusive
                    : FileIdentityEvidenceStrength.Conditional,
                volume.Match
                    ? FileIdentityPolicyGuidance.AutomaticActivationPermitted
                    : FileIdentityPolicyGuidance.UserConfirmationRequired,
                comparison,
                facts);
        }

        // True only when none of the four locator fields could be compared. Recognition fields
        // such as size or write time play no part in this flag.
        var locatorUnavailable =
               comparison.NormalizedPath == FileEvidenceComparisonState.Unavailable &&
               comparison.NativeFileId == FileEvidenceComparisonState.Unavailable &&
               comparison.VolumeIdentity == FileEvidenceComparisonState.Unavailable &&
               comparison.NativeVolumeSerialNumber == FileEvidenceComparisonState.Unavailable;

        // Unsupported locator evidence or capability is checked before recognition metadata. So a
        // snapshot that cannot supply identity at all gets a relink request even when file name,
        // size and time are comparable.
        if (locatorUnavailable && HasUnsupportedLocatorEvidence(stored, observed))
        {
            return Result(
                FileIdentityPolicyClassification.EvidenceUnsupported,
                FileIdentityEvidenceStrength.Unavailable,
                FileIdentityPolicyGuidance.LocateOrRelinkRequired,
                comparison,
                facts);
        }

        // If recognition metadata is all that compared, it is too weak to act on, and resolution
        // is refused.
        if (comparison.OnlyRecognitionMetadataAvailable)
        {
            return Result(
                FileIdentityPolicyClassification.InsufficientIdentityEvidence,
                FileIdentityEvidenceStrength.Weak,
                FileIdentityPolicyGuidance.RefuseAutomaticResolution,
                comparison,
                facts);
        }

        // Locator evidence that is Unavailable, as opposed to Unsupported, leads to a retry
        // instead of a relink.
        if (locatorUnavailable && HasUnavailableLocatorEvidence(stored, observed))
        {
            return Result(
                FileIdentityPolicyClassification.EvidenceUnavailable,
                FileIdentityEvidenceStrength.Unavailable,
                FileIdentityPolicyGuidance.RetryWhenLocationIsAvailable,
                comparison,
                facts);
        }

        // Fallback for every other mix. Example: path Different while native id could not be
        // compared falls through all branches above and lands here.
        return Result(
            FileIdentityPolicyClassification.InsufficientIdentityEvidence,
            FileIdentityEvidenceStrength.Weak,
            FileIdentityPolicyGuidance.LocateOrRelinkRequired,
            comparison,
            facts);
    }

    /// <summary>
    /// Unpacks the four fact lists into the public result alongside the chosen classification,
    /// strength and guidance.
    /// </summary>
    private static FileIdentityPolicyResult Result(
        FileIdentityPolicyClassification classification,
        FileIdentityEvidenceStrength strength,
        FileIdentityPolicyGuidance guidance,
        FileIdentityEvidenceComparison comparison,
        EvidenceFacts facts)
    {
        return new FileIdentityPolicyResult(
            classification,
            strength,
            guidance,
            comparison,
            facts.Supporting,
            facts.Conflicting,
            facts.Recognition,
            facts.Availability);
    }

    /// <summary>
    /// Both sides must be known to exist, both must have native identity and location reachability
    /// Available, and no volume field may differ. An Unknown existence or an Unsupported capability
    /// on either side is enough to reject the replacement reading.
    /// </summary>
    private static bool NativeReplacementIsPlausible(
        FileIdentitySnapshot stored,
        FileIdentitySnapshot observed,
        VolumeFacts volume)
    {
        return !volume.Different &&
               Exists(stored) &&
               Exists(observed) &&
               stored.Acquisition.Capabilities.NativeFileIdentity == FileCapabilityState.Available &&
               observed.Acquisition.Capabilities.NativeFileIdentity == FileCapabilityState.Available &&
               stored.Acquisition.Capabilities.LocationReachability == FileCapabilityState.Available &&
               observed.Acquisition.Capabilities.LocationReachability == FileCapabilityState.Available;
    }

    /// <summary>
    /// Existence that could not be read counts as not existing, so this is false both for Missing
    /// and for an unread value.
    /// </summary>
    private static bool Exists(FileIdentitySnapshot snapshot)
    {
        return snapshot.Acquisition.Existence.TryGetValue(out var existence) &&
               existence == FileExistenceState.Exists;
    }

    /// <summary>
    /// The Metadata capability is not among these checks, so a failed metadata read does not stop
    /// evaluation; it only shows up in the availability facts.
    /// </summary>
    private static bool HasCriticalAcquisitionFailure(FileIdentitySnapshot snapshot)
    {
        return snapshot.Identity.NormalizedPath.State == FileEvidenceState.Failed ||
               snapshot.Identity.VolumeIdentity.State == FileEvidenceState.Failed ||
               snapshot.Identity.NativeVolumeSerialNumber.State == FileEvidenceState.Failed ||
               snapshot.Identity.NativeFileId.State == FileEvidenceState.Failed ||
               snapshot.Acquisition.Existence.State == FileEvidenceState.Failed ||
               snapshot.Acquisition.Capabilities.PathEvidence == FileCapabilityState.Failed ||
               snapshot.Acquisition.Capabilities.NativeFileIdentity == FileCapabilityState.Failed ||
               snapshot.Acquisition.Capabilities.VolumeIdentity == FileCapabilityState.Failed ||
               snapshot.Acquisition.Capabilities.LocationReachability == FileCapabilityState.Failed;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. The first clause needs a readable existence value equal to
    /// Missing, while the reachability clause applies regardless of existence. An unread existence
    /// alone therefore does not count as missing.
    /// </summary>
    private static bool IsMissingOrUnreachable(FileIdentitySnapshot snapshot)
    {
        return snapshot.Acquisition.Existence.TryGetValue(out var existence) &&
               existence == FileExistenceState.Missing ||
               snapshot.Acquisition.Capabilities.LocationReachability is
                   FileCapabilityState.Unavailable or
                   FileCapabilityState.Unknown;
    }

    /// <summary>
    /// Looks at the four identity evidence states and three capabilities (path, native identity,
    /// volume) of both snapshots; reachability and metadata are not part of this set.
    /// </summary>
    private static bool HasUnsupportedLocatorEvidence(
        FileIdentitySnapshot left,
        FileIdentitySnapshot right)
    {
        return LocatorEvidence(left)
            .Concat(LocatorEvidence(right))
            .Any(state => state == FileEvidenceState.Unsupported) ||
               LocatorCapabilities(left)
                   .Concat(LocatorCapabilities(right))
                   .Any(state => state == FileCapabilityState.Unsupported);
    }

    /// <summary>
    /// Unlike the unsupported check, this looks only at evidence states; an Unavailable capability
    /// alone does not count.
    /// </summary>
    private static bool HasUnavailableLocatorEvidence(
        FileIdentitySnapshot left,
        FileIdentitySnapshot right)
    {
        return LocatorEvidence(left).Concat(LocatorEvidence(right))
            .Any(state => state == FileEvidenceState.Unavailable);
    }

    /// <summary>
    /// A lazy iterator, so each enumeration reads the snapshot again. The yield order matches the
    /// order in which AddUnavailableEvidence reports these fields.
    /// </summary>
    private static IEnumerable<FileEvidenceState> LocatorEvidence(FileIdentitySnapshot snapshot)
    {
        yield return snapshot.Identity.NormalizedPath.State;
        yield return snapshot.Identity.VolumeIdentity.State;
        yield return snapshot.Identity.NativeVolumeSerialNumber.State;
        yield return snapshot.Identity.NativeFileId.State;
    }

    /// <summary>
    /// Covers the capabilities behind the locator fields; LocationReachability and Metadata are
    /// left out.
    /// </summary>
    private static IEnumerable<FileCapabilityState> LocatorCapabilities(FileIdentitySnapshot snapshot)
    {
        yield return snapshot.Acquisition.Capabilities.PathEvidence;
        yield return snapshot.Acquisition.Capabilities.NativeFileIdentity;
        yield return snapshot.Acquisition.Capabilities.VolumeIdentity;
    }

    /// <summary>
    /// Match and Different are each true if either volume field has that state, so both can hold at
    /// once. Example: VolumeIdentity Match with serial number Different sets Match, Different and
    /// Conflicting. VolumeIdentity Unavailable with serial Match sets only Match.
    /// </summary>
    private static VolumeFacts GetVolumeFacts(FileIdentityEvidenceComparison comparison)
    {
        var volumeStates = new[]
        {
            comparison.VolumeIdentity,
            comparison.NativeVolumeSerialNumber,
        };
        var match = volumeStates.Contains(FileEvidenceComparisonState.Match);
        var different = volumeStates.Contains(FileEvidenceComparisonState.Different);
        return new VolumeFacts(
            match,
            different,
            match && different);
    }

    private readonly record struct VolumeFacts(
        bool Match,
        bool Different,
        bool Conflicting);

    /// <summary>
    /// Used for the NormalizedPath comparison passed to FileIdentityEvidenceComparer.
    /// </summary>
    private sealed class NormalizedPathComparer : IEqualityComparer<string?>
    {
        /// <summary>
        /// One shared instance is enough, since the comparer holds no state.
        /// </summary>
        public static NormalizedPathComparer Instance { get; } = new();

        /// <summary>
        /// As with StringComparer, two nulls compare equal and a null never equals a non-null path.
        /// </summary>
        public bool Equals(string? left, string? right)
        {
            return StringComparer.OrdinalIgnoreCase.Equals(
                Canonicalize(left),
                Canonicalize(right));
        }

        /// <summary>
        /// Hashes the same canonical form that Equals compares, so paths that compare equal also
        /// hash equally.
        /// </summary>
        public int GetHashCode(string? value)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Canonicalize(value));
        }

        /// <summary>
        /// Example: "C:/Data/Reports//" becomes "C:\Data\Reports". "C:/" becomes "C:\" and keeps
        /// its separator because it is only three characters long, so a drive root is not cut down
        /// to "C:".
        /// </summary>
        private static string? Canonicalize(string? path)
        {
            var normalized = path?.Replace('/', '\\');
            if (normalized is null || normalized.Length <= 3)
                return normalized;

            // TrimEnd removes every trailing backslash, not just one.
            return normalized.TrimEnd('\\');
        }
    }

    /// <summary>
    /// Left and right are the stored and observed snapshots, in the order Evaluate passes them.
    /// </summary>
    private sealed record EvidenceFacts(
        IReadOnlyList<FileIdentityPolicyEvidenceFact> Supporting,
        IReadOnlyList<FileIdentityPolicyEvidenceFact> Conflicting,
        IReadOnlyList<FileIdentityPolicyEvidenceFact> Recognition,
        IReadOnlyList<FileIdentityPolicyEvidenceFact> Availability)
    {
        /// <summary>
        /// Identity comparisons go to supporting or conflicting, and recognition fields go to their
        /// own list, so they never count as support or conflict. Availability gets six entries on
        /// every call (existence plus five capabilities), then one more per identity field that is
        /// not Present on both sides.
        /// </summary>
        public static EvidenceFacts Create(
            FileIdentitySnapshot left,
            FileIdentitySnapshot right,
            FileIdentityEvidenceComparison comparison)
        {
            var supporting = new List<FileIdentityPolicyEvidenceFact>();
            var conflicting = new List<FileIdentityPolicyEvidenceFact>();
            var recognition = new List<FileIdentityPolicyEvidenceFact>();
            var availability = new List<FileIdentityPolicyEvidenceFact>();

            AddComparison(
                supporting,
                conflicting,
                FileIdentityPolicyEvidenceField.NormalizedPath,
                comparison.NormalizedPath,
                left.Identity.NormalizedPath.State,
                right.Identity.NormalizedPath.State);
            AddComparison(
                supporting,
                conflicting,
                FileIdentityPolicyEvidenceField.VolumeIdentity,
                comparison.VolumeIdentity,
                left.Identity.VolumeIdentity.State,
                right.Identity.VolumeIdentity.State);
            AddComparison(
                supporting,
                conflicting,
                FileIdentityPolicyEvidenceField.NativeVolumeSerialNumber,
                comparison.NativeVolumeSerialNumber,
                left.Identity.NativeVolumeSerialNumber.State,
                right.Identity.NativeVolumeSerialNumber.State);
            AddComparison(
                supporting,
                conflicting,
                FileIdentityPolicyEvidenceField.NativeFileId,
                comparison.NativeFileId,
                left.Identity.NativeFileId.State,
                right.Identity.NativeFileId.State);

            // Recognition facts cover file name, size and last write time.
            AddRecognition(
                recognition,
                FileIdentityPolicyEvidenceField.FileName,
                comparison.Recognition.FileName,
                left.Recognition.FileName.State,
                right.Recognition.FileName.State);
            AddRecognition(
                recognition,
                FileIdentityPolicyEvidenceField.SizeBytes,
                comparison.Recognition.SizeBytes,
                left.Recognition.SizeBytes.State,
                right.Recognition.SizeBytes.State);
            AddRecognition(
                recognition,
                FileIdentityPolicyEvidenceField.LastWriteTimeUtc,
                comparison.Recognition.LastWriteTimeUtc,
                left.Recognition.LastWriteTimeUtc.State,
                right.Recognition.LastWriteTimeUtc.State);

            AddAvailability(
                availability,
                FileIdentityPolicyEvidenceField.Existence,
                left.Acquisition.Existence.State,
                right.Acquisition.Existence.State,
                $"Existence is {DescribeExistence(left)} / {DescribeExistence(right)}.");
            // A capability fact is added for each of the five capabilities, whatever its value.
            AddCapability(
                availability,
                FileIdentityPolicyEvidenceField.PathCapability,
                left.Acquisition.Capabilities.PathEvidence,
                right.Acquisition.Capabilities.PathEvidence);
            AddCapability(
                availability,
                FileIdentityPolicyEvidenceField.NativeIdentityCapability,
                left.Acquisition.Capabilities.NativeFileIdentity,
                right.Acquisition.Capabilities.NativeFileIdentity);
            AddCapability(
                availability,
                FileIdentityPolicyEvidenceField.VolumeIdentityCapability,
                left.Acquisition.Capabilities.VolumeIdentity,
                right.Acquisition.Capabilities.VolumeIdentity);
            AddCapability(
                availability,
                FileIdentityPolicyEvidenceField.MetadataCapability,
                left.Acquisition.Capabilities.Metadata,
                right.Acquisition.Capabilities.Metadata);
            AddCapability(
                availability,
                FileIdentityPolicyEvidenceField.LocationReachability,
                left.Acquisition.Capabilities.LocationReachability,
                right.Acquisition.Capabilities.LocationReachability);
            // Runs after the capability facts, so per-field evidence problems appear at the end of
            // the availability list.
            AddUnavailableEvidence(availability, left, right);

            return new EvidenceFacts(supporting, conflicting, recognition, availability);
        }

        private static void AddComparison(
            List<FileIdentityPolicyEvidenceFact> supporting,
            List<FileIdentityPolicyEvidenceFact> conflicting,
            FileIdentityPolicyEvidenceField field,
            FileEvidenceComparisonState comparison,
            FileEvidenceState leftState,
            FileEvidenceState rightState)
        {
            // A field that could not be compared is left out of both lists; its evidence state is
            // reported through AddUnavailableEvidence instead.
            if (comparison == FileEvidenceComparisonState.Unavailable)
                return;

            // Any compared state other than Match lands in conflicting with the word "differ".
            // Example: NormalizedPath Match adds "NormalizedPath values match." to supporting.
            var match = comparison == FileEvidenceComparisonState.Match;
            var target = match ? supporting : conflicting;
            target.Add(new FileIdentityPolicyEvidenceFact(
                field,
                match
                    ? FileIdentityPolicyEvidenceRole.Supporting
                    : FileIdentityPolicyEvidenceRole.Conflicting,
                comparison,
                leftState,
                rightState,
                $"{field} values {(match ? "match" : "differ")}."));
        }

        private static void AddRecognition(
            List<FileIdentityPolicyEvidenceFact> recognition,
            FileIdentityPolicyEvidenceField field,
            FileEvidenceComparisonState comparison,
            FileEvidenceState leftState,
            FileEvidenceState rightState)
        {
            // Same skip rule as AddComparison.
            if (comparison == FileEvidenceComparisonState.Unavailable)
                return;

            recognition.Add(new FileIdentityPolicyEvidenceFact(
                field,
                FileIdentityPolicyEvidenceRole.Recognition,
                comparison,
                leftState,
                rightState,
                $"Recognition-only {field} values {(comparison == FileEvidenceComparisonState.Match ? "match" : "differ")}."));
        }

        /// <summary>
        /// Carries both evidence states but no comparison, since existence is reported, not
        /// compared.
        /// </summary>
        private static void AddAvailability(
            List<FileIdentityPolicyEvidenceFact> availability,
            FileIdentityPolicyEvidenceField field,
            FileEvidenceState leftState,
            FileEvidenceState rightState,
            string description)
        {
            availability.Add(new FileIdentityPolicyEvidenceFact(
                field,
                FileIdentityPolicyEvidenceRole.Availability,
                null,
                leftState,
                rightState,
                description));
        }

        /// <summary>
        /// Capability values appear only in the description text, such as "Capability is Available
        /// / Unsupported."; the comparison and both evidence-state slots stay null.
        /// </summary>
        private static void AddCapability(
            List<FileIdentityPolicyEvidenceFact> availability,
            FileIdentityPolicyEvidenceField field,
            FileCapabilityState left,
            FileCapabilityState right)
        {
            availability.Add(new FileIdentityPolicyEvidenceFact(
                field,
                FileIdentityPolicyEvidenceRole.Availability,
                null,
                null,
                null,
                $"Capability is {left} / {right}."));
        }

        private static void AddUnavailableEvidence(
            List<FileIdentityPolicyEvidenceFact> availability,
            FileIdentitySnapshot left,
            FileIdentitySnapshot right)
        {
            AddEvidenceState(
                availability,
                FileIdentityPolicyEvidenceField.NormalizedPath,
                left.Identity.NormalizedPath.State,
                right.Identity.NormalizedPath.State);
            AddEvidenceState(
                availability,
                FileIdentityPolicyEvidenceField.VolumeIdentity,
                left.Identity.VolumeIdentity.State,
                right.Identity.VolumeIdentity.State);
            AddEvidenceState(
                availability,
                FileIdentityPolicyEvidenceField.NativeVolumeSerialNumber,
                left.Identity.NativeVolumeSerialNumber.State,
                right.Identity.NativeVolumeSerialNumber.State);
            AddEvidenceState(
                availability,
                FileIdentityPolicyEvidenceField.NativeFileId,
                left.Identity.NativeFileId.State,
                right.Identity.NativeFileId.State);
        }

        /// <summary>
        /// Example: NativeFileId Present on the stored side and Unavailable on the observed side
        /// adds "NativeFileId evidence is Present / Unavailable." The fact is tagged with
        /// comparison Unavailable whatever the comparer returned for that field.
        /// </summary>
        private static void AddEvidenceState(
            List<FileIdentityPolicyEvidenceFact> availability,
            FileIdentityPolicyEvidenceField field,
            FileEvidenceState left,
            FileEvidenceState right)
        {
            // A field is reported only when at least one side is not Present.
            if (left == FileEvidenceState.Present && right == FileEvidenceState.Present)
                return;

            availability.Add(new FileIdentityPolicyEvidenceFact(
                field,
                FileIdentityPolicyEvidenceRole.Availability,
                FileEvidenceComparisonState.Unavailable,
                left,
                right,
                $"{field} evidence is {left} / {right}."));
        }

        /// <summary>
        /// Prints the existence value when one was read, such as Exists or Missing, and otherwise
        /// the evidence state, such as Failed.
        /// </summary>
        private static string DescribeExistence(FileIdentitySnapshot snapshot)
        {
            return snapshot.Acquisition.Existence.TryGetValue(out var existence)
                ? existence.ToString()
                : snapshot.Acquisition.Existence.State.ToString();
        }
    }
}
