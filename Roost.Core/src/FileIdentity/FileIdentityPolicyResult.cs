/*
 * Holds an immutable policy verdict for one evidence comparison, with its facts split into
 * supporting, conflicting, recognition and availability groups. The two flag properties are
 * derived from the guidance alone.
 */
using System.Collections.Immutable;

namespace Roost.Core.FileIdentity;

public sealed record FileIdentityPolicyResult
{
    /// <summary>
    /// Each evidence sequence is enumerated exactly once and copied, so later changes to the
    /// caller's collections never reach this result. A null sequence throws rather than becoming
    /// empty.
    /// </summary>
    public FileIdentityPolicyResult(
        FileIdentityPolicyClassification classification,
        FileIdentityEvidenceStrength evidenceStrength,
        FileIdentityPolicyGuidance guidance,
        FileIdentityEvidenceComparison comparison,
        IEnumerable<FileIdentityPolicyEvidenceFact> supportingEvidence,
        IEnumerable<FileIdentityPolicyEvidenceFact> conflictingEvidence,
        IEnumerable<FileIdentityPolicyEvidenceFact> recognitionEvidence,
        IEnumerable<FileIdentityPolicyEvidenceFact> availabilityEvidence)
    {
        // This runs before any sequence is copied, so a null comparison fails without enumerating
        // any of the caller's evidence.
        ArgumentNullException.ThrowIfNull(comparison);
        Classification = classification;
        EvidenceStrength = evidenceStrength;
        Guidance = guidance;
        Comparison = comparison;
        // Copying keeps the facts in the order the caller supplied them.
        SupportingEvidence = supportingEvidence.ToImmutableArray();
        ConflictingEvidence = conflictingEvidence.ToImmutableArray();
        RecognitionEvidence = recognitionEvidence.ToImmutableArray();
        AvailabilityEvidence = availabilityEvidence.ToImmutableArray();
    }

    public FileIdentityPolicyClassification Classification { get; }
    public FileIdentityEvidenceStrength EvidenceStrength { get; }
    public FileIdentityPolicyGuidance Guidance { get; }
    public FileIdentityEvidenceComparison Comparison { get; }
    /// <summary>
    /// Each array is built in the constructor, so none is a default (uninitialized) ImmutableArray;
    /// an empty input sequence yields an empty array.
    /// </summary>
    public ImmutableArray<FileIdentityPolicyEvidenceFact> SupportingEvidence { get; }
    public ImmutableArray<FileIdentityPolicyEvidenceFact> ConflictingEvidence { get; }
    public ImmutableArray<FileIdentityPolicyEvidenceFact> RecognitionEvidence { get; }
    public ImmutableArray<FileIdentityPolicyEvidenceFact> AvailabilityEvidence { get; }
    /// <summary>
    /// Unlike the candidate-set result, this checks only the guidance, with no matching
    /// classification required.
    /// </summary>
    public bool AutomaticActivationPermitted => Guidance == FileIdentityPolicyGuidance.AutomaticActivationPermitted;
    /// <summary>
    /// True for either of two guidance values, the same rule the candidate-set result applies.
    /// </summary>
    public bool ExplicitUserConfirmationRequired =>
        Guidance is FileIdentityPolicyGuidance.UserConfirmationRequired
            or FileIdentityPolicyGuidance.CandidateSelectionRequired;
}
