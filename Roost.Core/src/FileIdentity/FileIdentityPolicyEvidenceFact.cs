/*
 * Pairs one evidence field and role with an optional comparison outcome, both sides' states and a
 * description.
 */
namespace Roost.Core.FileIdentity;

public sealed record FileIdentityPolicyEvidenceFact(
    FileIdentityPolicyEvidenceField Field,
    FileIdentityPolicyEvidenceRole Role,
    FileEvidenceComparisonState? Comparison,
    FileEvidenceState? LeftState,
    FileEvidenceState? RightState,
    string Description);
