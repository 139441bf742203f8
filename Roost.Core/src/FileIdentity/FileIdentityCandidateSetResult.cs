/*
 * Records the outcome of judging a set of file identity candidates: classification, evidence
 * strength, guidance, candidate counts, and an optional single candidate with its own policy
 * result.
 */
namespace Roost.Core.FileIdentity;

public sealed record FileIdentityCandidateSetResult(
    FileIdentityCandidateSetClassification Classification,
    FileIdentityEvidenceStrength EvidenceStrength,
    FileIdentityPolicyGuidance Guidance,
    FileIdentitySnapshot? UniqueCandidate,
    FileIdentityPolicyResult? UniqueCandidatePolicy,
    int CandidateCount,
    int EquallyJustifiedCandidateCount)
{
    /// <summary>
    /// Guidance alone is not enough here; the set must also be classed as having one uniquely
    /// justified candidate.
    /// </summary>
    public bool AutomaticActivationPermitted =>
        Classification == FileIdentityCandidateSetClassification.UniqueJustifiedCandidate &&
        Guidance == FileIdentityPolicyGuidance.AutomaticActivationPermitted;

    public bool ExplicitUserConfirmationRequired =>
        Guidance is FileIdentityPolicyGuidance.UserConfirmationRequired
            or FileIdentityPolicyGuidance.CandidateSelectionRequired;
}
