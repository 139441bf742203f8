/*
 * Ranks stored file snapshots as matches for a current observation and reports whether exactly one
 * is the best-supported candidate. Each candidate goes through FileIdentityPolicyEvaluator, and
 * the results are filtered by IsJustified. The survivors are then grouped by evidence strength
 * through StrengthRank, where a lower rank is stronger. The result says how many candidates there
 * were and whether none, one or several share the best strength. Only a unique winner carries its
 * snapshot, policy result and guidance.
 */
namespace Roost.Core.FileIdentity;

public static class FileIdentityCandidateEvaluator
{
    public static FileIdentityCandidateSetResult Evaluate(
        FileIdentitySnapshot currentObservation,
        IEnumerable<FileIdentitySnapshot> storedCandidates)
    {
        ArgumentNullException.ThrowIfNull(currentObservation);
        ArgumentNullException.ThrowIfNull(storedCandidates);

        // Materializes the sequence once so it is enumerated a single time. CandidateCount reports
        // this full length, including candidates that are later dropped as unjustified.
        var candidates = storedCandidates.ToArray();

        // Nulls are rejected up front so the policy evaluator never receives one.
        if (candidates.Any(static candidate => candidate is null))
        {
            throw new ArgumentException(
                "Candidate observations cannot contain null.",
                nameof(storedCandidates));
        }

        // Each candidate is passed as the earlier observation and the current snapshot as the
        // later one, and the candidate stays paired with its result.
        var assessments = candidates
            .Select(candidate => new CandidateAssessment(
                candidate,
                FileIdentityPolicyEvaluator.Evaluate(
                    candidate,
                    currentObservation)))
            .ToArray();

        var justified = assessments
            .Where(assessment => IsJustified(assessment.Policy))
            .ToArray();

        // A conflict in any candidate, even an unjustified one, turns the empty case into
        // ConflictingEvidence with reconciliation guidance. Otherwise it falls back to Unavailable
        // and a stop.
        if (justified.Length == 0)
        {
            var hasConflictedCandidate = assessments.Any(static assessment =>
                assessment.Policy.EvidenceStrength ==
                FileIdentityEvidenceStrength.Conflicting);

            return new FileIdentityCandidateSetResult(
                hasConflictedCandidate
                    ? FileIdentityCandidateSetClassification.ConflictingEvidence
                    : FileIdentityCandidateSetClassification.NoJustifiedCandidate,
                hasConflictedCandidate
                    ? FileIdentityEvidenceStrength.Conflicting
                    : FileIdentityEvidenceStrength.Unavailable,
                hasConflictedCandidate
                    ? FileIdentityPolicyGuidance.ReconciliationRequired
                    : FileIdentityPolicyGuidance.StopWithoutPrivateWrite,
                UniqueCandidate: null,
                UniqueCandidatePolicy: null,
                CandidateCount: candidates.Length,
                EquallyJustifiedCandidateCount: 0);
        }

        // Example: justified strengths Strong, Strong, Conditional give ranks 1, 1, 2, so bestRank
        // is 1 and bestStrength is Strong.
        var bestRank = justified.Min(assessment =>
            StrengthRank(assessment.Policy.EvidenceStrength));
        // Maps the winning rank back to its enum member by passing every defined strength through
        // StrengthRank.
        var bestStrength = Enum.GetValues<FileIdentityEvidenceStrength>()
            .Single(strength => StrengthRank(strength) == bestRank);
        var bestCandidates = justified
            .Where(assessment =>
                assessment.Policy.EvidenceStrength == bestStrength)
            .ToArray();

        // With the example above, two Strong candidates tie, so no candidate is chosen and the
        // count of 2 is reported for the caller to resolve.
        if (bestCandidates.Length > 1)
        {
            return new FileIdentityCandidateSetResult(
                FileIdentityCandidateSetClassification
                    .MultipleEquallyJustifiedCandidates,
                bestStrength,
                FileIdentityPolicyGuidance.CandidateSelectionRequired,
                UniqueCandidate: null,
                UniqueCandidatePolicy: null,
                CandidateCount: candidates.Length,
                EquallyJustifiedCandidateCount: bestCandidates.Length);
        }

        // bestRank is the minimum over a non-empty justified set, so at least one candidate has
        // it, and the branch above leaves exactly one.
        var selected = bestCandidates.Single();

        return new FileIdentityCandidateSetResult(
            FileIdentityCandidateSetClassification.UniqueJustifiedCandidate,
            selected.Policy.EvidenceStrength,
            selected.Policy.Guidance,
            selected.Candidate,
            selected.Policy,
            candidates.Length,
            EquallyJustifiedCandidateCount: 1);
    }

    /// <summary>
    /// Only these classifications count as support for a candidate; anything else is dropped before
    /// ranking, even with a strong evidence strength. Conditional atomic-save continuity counts, but
    /// never activates by itself. RuntimeContextResolver reads the same rule.
    /// </summary>
    internal static bool IsJustified(FileIdentityPolicyResult result) =>
        result.Classification is FileIdentityPolicyClassification.StrongContinuity
            or FileIdentityPolicyClassification.NativeIdentityContinuityWithPathChange
            or FileIdentityPolicyClassification.NativeIdentityOnlyContinuity
            or FileIdentityPolicyClassification.PathOnlyContinuity
            or FileIdentityPolicyClassification.ConditionalAtomicSaveContinuity;

    /// <summary>
    /// Lower is stronger. Conflicting ranks last, so it wins only if every justified candidate
    /// carries it.
    /// </summary>
    private static int StrengthRank(
        FileIdentityEvidenceStrength strength) => strength switch
    {
        FileIdentityEvidenceStrength.Conclusive => 0,
        FileIdentityEvidenceStrength.Strong => 1,
        FileIdentityEvidenceStrength.Conditional => 2,
        FileIdentityEvidenceStrength.Weak => 3,
        FileIdentityEvidenceStrength.Unavailable => 4,
        FileIdentityEvidenceStrength.Conflicting => 5,
        _ => throw new ArgumentOutOfRangeException(nameof(strength), strength, null)
    };

    /// <summary>
    /// Keeps each snapshot next to its policy result so the winner can be returned with both.
    /// </summary>
    private sealed record CandidateAssessment(
        FileIdentitySnapshot Candidate,
        FileIdentityPolicyResult Policy);
}
