/*
 * Decides which saved Context an observed window belongs to by combining a legacy title/process
 * match with file identity evidence. Resolve always computes the legacy match first. It then
 * checks, in order, whether a file observation was supplied, whether it shows a current failure or
 * gap, and whether it has a usable locator. Any of these checks can send the result to
 * LegacyResult. Only after all three does it evaluate each candidate's stored evidence, both one
 * by one and as a set. The set classification picks the outcome; when it is none of unique, equal
 * or conflicting, PairwiseIssue ranks the per-candidate classifications to choose the reported
 * kind.
 */
using Roost.Core.Matching;

namespace Roost.Core.FileIdentity;

public static class RuntimeContextResolver
{
    /// <summary>
    /// Only candidates must be non-null; either observation may be null. A null legacyObservation
    /// makes the legacy match None, and a null fileObservation gives a legacy-only result.
    /// </summary>
    public static RuntimeContextResolutionResult Resolve(
        WindowContextCandidate? legacyObservation,
        FileIdentitySnapshot? fileObservation,
        IEnumerable<RuntimeContextCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // The candidates are materialized once because they are read several times: for the null
        // check, the legacy groups, the identity filter and the LegacyResult lookups.
        RuntimeContextCandidate[] candidateArray = candidates.ToArray();
        if (candidateArray.Any(candidate => candidate is null))
        {
            throw new ArgumentException("Runtime candidates cannot contain null.", nameof(candidates));
        }

        // The existing matcher is evaluated before the file identity policy.
        ContextMatchResolution legacy = legacyObservation is null
            ? new ContextMatchResolution(ContextMatchKind.None, Array.Empty<Guid>())
            : ContextRuntimeMatcher.Resolve(
                candidateArray.Select(candidate => new ContextMatcherGroup(candidate.ContextId, candidate.LegacyMatchers)),
                legacyObservation);

        if (fileObservation is null)
        {
            // The false flag records that no file observation was supplied, unlike the other
            // fallback calls, which pass true.
            return LegacyResult(legacy, candidateArray, legacyObservation, false,
                "No trusted file observation was supplied.");
        }

        RuntimeContextResolutionKind? currentIssue = CurrentObservationIssue(fileObservation);
        if (currentIssue is not null)
        {
            // The legacy fallback takes precedence over the observation issue. For example, a
            // Missing file plus a single legacy match returns the legacy result, which may still
            // be InsufficientIdentityEvidence. The issue kind is reported only when the legacy
            // fallback found nothing.
            var fallback = LegacyResult(legacy, candidateArray, legacyObservation, true,
                $"File observation was {currentIssue.Value}; legacy fallback was evaluated.");
            return fallback.Kind == RuntimeContextResolutionKind.NoMatch
                ? new RuntimeContextResolutionResult(currentIssue.Value, null, Array.Empty<Guid>(), false, true,
                    null, null, "File evidence could not currently support identity resolution.")
                : fallback;
        }

        // This is reached only when the observation has no current issue, so a locator that is
        // simply absent (not failed or unsupported) still falls back to legacy matching.
        if (!HasUsableLocator(fileObservation))
        {
            return LegacyResult(legacy, candidateArray, legacyObservation, true,
                "The observation contained no usable path or native locator; legacy fallback was used.");
        }

        // Candidates without stored FileEvidence take no part in identity evaluation. They can
        // only surface through the legacy match IDs carried in the results.
        RuntimeContextCandidate[] identityCandidates = candidateArray
            .Where(candidate => candidate.FileEvidence is not null)
            .ToArray();
        if (identityCandidates.Length == 0)
        {
            // Even though no candidate can be compared, the legacy matches are still passed along
            // so callers can see which Contexts the title/process rules suggested.
            return new RuntimeContextResolutionResult(
                RuntimeContextResolutionKind.CurrentFileDifferentOrNew,
                null,
                Array.Empty<Guid>(),
                false,
                true,
                null,
                null,
                "A trusted current file was observed, but no saved Context has file evidence.",
                legacy.MatchingContextIds);
        }

        // Each candidate gets its own policy evaluation, and the set evaluator judges the same
        // evidence collectively. The set result chooses the branch, while these per-candidate
        // assessments supply the Context IDs each branch reports.
        IReadOnlyList<RuntimeContextCandidateAssessment> assessments = identityCandidates
            .Select(candidate => new RuntimeContextCandidateAssessment(
                candidate.ContextId,
                FileIdentityPolicyEvaluator.Evaluate(candidate.FileEvidence!, fileObservation)))
            .ToArray();
        FileIdentityCandidateSetResult candidateSet = FileIdentityCandidateEvaluator.Evaluate(
            fileObservation,
            identityCandidates.Select(candidate => candidate.FileEvidence!));

        if (candidateSet.Classification == FileIdentityCandidateSetClassification.UniqueJustifiedCandidate)
        {
            // The unique evidence is mapped back to its Context by reference or equality. Single
            // throws unless exactly one identity candidate matches, so equal evidence stored on
            // two Contexts would make this step throw.
            RuntimeContextCandidate selectedCandidate = identityCandidates.Single(candidate =>
                ReferenceEquals(candidate.FileEvidence, candidateSet.UniqueCandidate) ||
                candidate.FileEvidence == candidateSet.UniqueCandidate);
            // The policy is dereferenced without a null check, relying on the set evaluator to
            // fill it whenever it reports a unique justified candidate.
            FileIdentityPolicyResult selectedPolicy = candidateSet.UniqueCandidatePolicy!;
            // A unique justified candidate is activated only with Conclusive or Strong
            // strength and the set evaluator's permission; any weaker or
            // conditional evidence drops to IdentityConditional and activates nothing.
            bool automaticActivation = candidateSet.AutomaticActivationPermitted &&
                selectedPolicy.EvidenceStrength is FileIdentityEvidenceStrength.Conclusive or
                FileIdentityEvidenceStrength.Strong;
            if (automaticActivation)
            {
                // Only this branch sets a selected Context ID; every other outcome leaves it null
                // and lists candidates instead.
                return new RuntimeContextResolutionResult(
                    RuntimeContextResolutionKind.IdentityResolved,
                    selectedCandidate.ContextId,
                    new[] { selectedCandidate.ContextId },
                    false,
                    true,
                    selectedPolicy,
                    candidateSet,
                    "One candidate has uniquely justified strong identity continuity.",
                    new[] { selectedCandidate.ContextId },
                    assessments);
            }

            // The candidate is still named in both ID lists so a caller can ask for confirmation,
            // but no Context is selected.
            return new RuntimeContextResolutionResult(
                RuntimeContextResolutionKind.IdentityConditional,
                null,
                new[] { selectedCandidate.ContextId },
                false,
                true,
                selectedPolicy,
                candidateSet,
                "The uniquely supported candidate requires confirmation and was not activated.",
                new[] { selectedCandidate.ContextId },
                assessments);
        }

        if (candidateSet.Classification == FileIdentityCandidateSetClassification.MultipleEquallyJustifiedCandidates)
        {
            // The tied IDs are the assessments whose strength equals the set's strongest strength
            // and that count as justified. For example, two Strong justified candidates and one
            // Weak one give two IDs here, while all three appear in the broader candidate list.
            Guid[] equal = assessments.Where(assessment =>
                assessment.Policy.EvidenceStrength == candidateSet.EvidenceStrength &&
                FileIdentityCandidateEvaluator.IsJustified(assessment.Policy))
                .Select(assessment => assessment.ContextId)
                .ToArray();
            return new RuntimeContextResolutionResult(
                RuntimeContextResolutionKind.IdentityAmbiguous,
                null,
                identityCandidates.Select(candidate => candidate.ContextId),
                false,
                true,
                null,
                candidateSet,
                "Multiple candidates have equal strongest identity evidence.",
                equal,
                assessments);
        }

        if (candidateSet.Classification == FileIdentityCandidateSetClassification.ConflictingEvidence)
        {
            // Only candidates whose own evidence strength is Conflicting are singled out; the
            // others remain in the full identity candidate list.
            Guid[] conflicting = assessments.Where(assessment =>
                assessment.Policy.EvidenceStrength == FileIdentityEvidenceStrength.Conflicting)
                .Select(assessment => assessment.ContextId)
                .ToArray();
            return new RuntimeContextResolutionResult(
                RuntimeContextResolutionKind.IdentityConflict,
                null,
                identityCandidates.Select(candidate => candidate.ContextId),
                false,
                true,
                null,
                candidateSet,
                "Stored candidate evidence conflicts with the current observation.",
                conflicting,
                assessments);
        }

        FileIdentityPolicyResult[] policies = assessments.Select(assessment => assessment.Policy).ToArray();
        // The result counts as a different or new file only when every candidate's policy says
        // DifferentFile. A single candidate with any other classification leads to the pairwise
        // issue below.
        if (policies.Length > 0 &&
            policies.All(policy => policy.Classification == FileIdentityPolicyClassification.DifferentFile))
        {
            return new RuntimeContextResolutionResult(
                RuntimeContextResolutionKind.CurrentFileDifferentOrNew,
                null,
                identityCandidates.Select(candidate => candidate.ContextId),
                false,
                true,
                null,
                candidateSet,
                "Strong evidence distinguishes the current file from every candidate.",
                legacy.MatchingContextIds,
                assessments);
        }

        // In this fallthrough, candidates already classified as DifferentFile are left out of the
        // reported subset because they cannot be the current file.
        return new RuntimeContextResolutionResult(
            PairwiseIssue(policies),
            null,
            identityCandidates.Select(candidate => candidate.ContextId),
            false,
            true,
            null,
            candidateSet,
            "Identity candidates exist, but none can be resolved safely.",
            assessments.Where(assessment => assessment.Policy.Classification != FileIdentityPolicyClassification.DifferentFile)
                .Select(assessment => assessment.ContextId),
            assessments);
    }

    /// <summary>
    /// This builds a result from the legacy match alone. The fileObservationProvided flag and the
    /// reason are copied into whichever result is produced.
    /// </summary>
    private static RuntimeContextResolutionResult LegacyResult(
        ContextMatchResolution legacy,
        RuntimeContextCandidate[] candidateArray,
        WindowContextCandidate? legacyObservation,
        bool fileObservationProvided,
        string reason)
    {
        if (legacy.Kind == ContextMatchKind.Single)
        {
            Guid matchedId = legacy.SingleContextId!.Value;
            bool matchedCandidateHasFileEvidence = candidateArray.Any(candidate =>
                candidate.ContextId == matchedId && candidate.FileEvidence is not null);
            bool currentProcessCanProveIdentity = IdentityCapableProcesses.Contains(
                legacyObservation?.ProcessExecutableName);

            // A lone title/process match is refused when the matched Context has stored file
            // evidence or when the window's process name is in IdentityCapableProcesses. In either
            // case identity evidence was expected but could not be used.
            if (matchedCandidateHasFileEvidence || currentProcessCanProveIdentity)
            {
                string qualifier = matchedCandidateHasFileEvidence
                    ? "The matched Context has persisted identity evidence that could not be verified against " +
                      "the current window, so a title/process match alone was refused as insufficient."
                    : "The current window's process can generally prove identity but did not this time, so a " +
                      "legacy title/process match alone was refused as insufficient.";
                return new RuntimeContextResolutionResult(
                    RuntimeContextResolutionKind.InsufficientIdentityEvidence,
                    null,
                    legacy.MatchingContextIds,
                    true,
                    fileObservationProvided,
                    null,
                    null,
                    reason + " " + qualifier,
                    legacy.MatchingContextIds);
            }

            // A single legacy match is accepted and selected only when neither condition above
            // holds.
            return new RuntimeContextResolutionResult(
                RuntimeContextResolutionKind.LegacySingleMatch,
                legacy.SingleContextId,
                legacy.MatchingContextIds,
                true,
                fileObservationProvided,
                null,
                null,
                reason,
                legacy.MatchingContextIds);
        }

        // Ambiguous keeps the tied legacy IDs; any other kind, including None, becomes NoMatch
        // with an empty ID list.
        return legacy.Kind switch
        {
            ContextMatchKind.Ambiguous => new RuntimeContextResolutionResult(
                RuntimeContextResolutionKind.Ambiguous,
                null,
                legacy.MatchingContextIds,
                true,
                fileObservationProvided,
                null,
                null,
                reason,
                legacy.MatchingContextIds),
            _ => new RuntimeContextResolutionResult(
                RuntimeContextResolutionKind.NoMatch,
                null,
                Array.Empty<Guid>(),
                true,
                fileObservationProvided,
                null,
                null,
                reason)
        };
    }

    /// <summary>
    /// A path alone is enough. A native file ID needs a volume identity or a volume serial number
    /// to go with it, so a file ID with no volume data is not usable.
    /// </summary>
    private static bool HasUsableLocator(FileIdentitySnapshot observation) =>
        observation.Identity.NormalizedPath.IsPresent ||
        (observation.Identity.NativeFileId.IsPresent && (
            observation.Identity.VolumeIdentity.IsPresent ||
            observation.Identity.NativeVolumeSerialNumber.IsPresent));

    /// <summary>
    /// The checks have a fixed priority: a failure is reported before unavailability, which is
    /// reported before unsupported. A null result means the observation can go on to identity
    /// evaluation.
    /// </summary>
    private static RuntimeContextResolutionKind? CurrentObservationIssue(FileIdentitySnapshot observation)
    {
        if (HasCriticalFailure(observation))
        {
            return RuntimeContextResolutionKind.EvidenceFailed;
        }

        // The file counts as missing only when the existence value was obtained and equals
        // Missing. Existence that could not be read does not count here, although a failed read is
        // caught above.
        bool missing = observation.Acquisition.Existence.TryGetValue(out FileExistenceState existence) &&
            existence == FileExistenceState.Missing;
        if (missing || observation.Acquisition.Capabilities.LocationReachability is
            FileCapabilityState.Unavailable or FileCapabilityState.Unknown)
        {
            return RuntimeContextResolutionKind.EvidenceUnavailable;
        }

        // Unsupported pieces matter only when no usable locator remains. A present path together
        // with an unsupported native file ID therefore passes this check.
        if (!HasUsableLocator(observation) && HasUnsupportedLocator(observation))
        {
            return RuntimeContextResolutionKind.EvidenceUnsupported;
        }

        return null;
    }

    /// <summary>
    /// A failure in any one identity field or acquisition capability marks the whole observation as
    /// failed, even if a path was read successfully.
    /// </summary>
    private static bool HasCriticalFailure(FileIdentitySnapshot observation) =>
        observation.Identity.NormalizedPath.State == FileEvidenceState.Failed ||
        observation.Identity.VolumeIdentity.State == FileEvidenceState.Failed ||
        observation.Identity.NativeVolumeSerialNumber.State == FileEvidenceState.Failed ||
        observation.Identity.NativeFileId.State == FileEvidenceState.Failed ||
        observation.Acquisition.Existence.State == FileEvidenceState.Failed ||
        observation.Acquisition.Capabilities.PathEvidence == FileCapabilityState.Failed ||
        observation.Acquisition.Capabilities.NativeFileIdentity == FileCapabilityState.Failed ||
        observation.Acquisition.Capabilities.VolumeIdentity == FileCapabilityState.Failed ||
        observation.Acquisition.Capabilities.LocationReachability == FileCapabilityState.Failed;

    /// <summary>
    /// Location reachability is not checked here, because its Unavailable and Unknown states are
    /// already reported as unavailable.
    /// </summary>
    private static bool HasUnsupportedLocator(FileIdentitySnapshot observation) =>
        observation.Identity.NormalizedPath.State == FileEvidenceState.Unsupported ||
        observation.Identity.VolumeIdentity.State == FileEvidenceState.Unsupported ||
        observation.Identity.NativeVolumeSerialNumber.State == FileEvidenceState.Unsupported ||
        observation.Identity.NativeFileId.State == FileEvidenceState.Unsupported ||
        observation.Acquisition.Capabilities.PathEvidence == FileCapabilityState.Unsupported ||
        observation.Acquisition.Capabilities.NativeFileIdentity == FileCapabilityState.Unsupported ||
        observation.Acquisition.Capabilities.VolumeIdentity == FileCapabilityState.Unsupported;

    /// <summary>
    /// The classifications are ranked: acquisition failure, then unsupported, then unavailable,
    /// then conflict, then conditional continuity. For example, one EvidenceUnsupported and one
    /// ConflictingStrongEvidence give EvidenceUnsupported. When none of these appear, the result is
    /// InsufficientIdentityEvidence.
    /// </summary>
    private static RuntimeContextResolutionKind PairwiseIssue(IEnumerable<FileIdentityPolicyResult> policies)
    {
        FileIdentityPolicyClassification[] classifications = policies.Select(policy => policy.Classification).ToArray();
        if (classifications.Contains(FileIdentityPolicyClassification.EvidenceAcquisitionFailed))
        {
            return RuntimeContextResolutionKind.EvidenceFailed;
        }
        if (classifications.Contains(FileIdentityPolicyClassification.EvidenceUnsupported))
        {
            return RuntimeContextResolutionKind.EvidenceUnsupported;
        }
        if (classifications.Contains(FileIdentityPolicyClassification.EvidenceUnavailable))
        {
            return RuntimeContextResolutionKind.EvidenceUnavailable;
        }
        if (classifications.Contains(FileIdentityPolicyClassification.ConflictingStrongEvidence) ||
            classifications.Contains(FileIdentityPolicyClassification.UnresolvedPathReplacementConflict))
        {
            return RuntimeContextResolutionKind.IdentityConflict;
        }
        return classifications.Contains(FileIdentityPolicyClassification.ConditionalAtomicSaveContinuity)
            ? RuntimeContextResolutionKind.IdentityConditional
            : RuntimeContextResolutionKind.InsufficientIdentityEvidence;
    }
}
