/*
 * Holds the outcome of resolving which runtime context a file belongs to, as an immutable record
 * whose constructor turns the candidate ID lists into duplicate-free immutable arrays. The derived
 * flags read only Kind, so a caller can decide between activating, attaching or creating a context
 * from the kind alone.
 */
using System.Collections.Immutable;

namespace Roost.Core.FileIdentity;

public sealed record RuntimeContextResolutionResult
{
    public RuntimeContextResolutionResult(
        RuntimeContextResolutionKind kind,
        Guid? resolvedContextId,
        IEnumerable<Guid> diagnosticCandidateContextIds,
        bool usedLegacyFallback,
        bool fileObservationProvided,
        FileIdentityPolicyResult? decisivePolicy = null,
        FileIdentityCandidateSetResult? candidateSet = null,
        string? diagnosticReason = null,
        IEnumerable<Guid>? recoveryCandidateContextIds = null,
        IEnumerable<RuntimeContextCandidateAssessment>? candidateAssessments = null)
    {
        Kind = kind;
        ResolvedContextId = resolvedContextId;
        DiagnosticCandidateContextIds = MakeImmutable(diagnosticCandidateContextIds);
        UsedLegacyFallback = usedLegacyFallback;
        FileObservationProvided = fileObservationProvided;
        DecisivePolicy = decisivePolicy;
        CandidateSet = candidateSet;
        DiagnosticReason = diagnosticReason;
        // Without an explicit recovery list, recovery falls back to the diagnostic candidates;
        // both lists pass through MakeImmutable, so repeated IDs collapse to one entry.
        RecoveryCandidateContextIds = MakeImmutable(recoveryCandidateContextIds ?? diagnosticCandidateContextIds);
        // A null assessment list becomes an empty array rather than a default ImmutableArray, so
        // callers can enumerate it directly; unlike the ID lists, assessments keep any duplicates.
        CandidateAssessments = (candidateAssessments ?? []).ToImmutableArray();
    }

    public RuntimeContextResolutionKind Kind { get; }

    public Guid? ResolvedContextId { get; }

    public ImmutableArray<Guid> DiagnosticCandidateContextIds { get; }

    public bool UsedLegacyFallback { get; }

    public bool FileObservationProvided { get; }

    public FileIdentityPolicyResult? DecisivePolicy { get; }

    public FileIdentityCandidateSetResult? CandidateSet { get; }

    public string? DiagnosticReason { get; }

    public ImmutableArray<Guid> RecoveryCandidateContextIds { get; }

    public ImmutableArray<RuntimeContextCandidateAssessment> CandidateAssessments { get; }

    /// <summary>
    /// Four kinds allow activation, including StrongObservationConflict; every other kind gives
    /// false.
    /// </summary>
    public bool CanActivate => Kind is RuntimeContextResolutionKind.IdentityResolved or RuntimeContextResolutionKind.LegacySingleMatch or RuntimeContextResolutionKind.ContextMetadataBootstrapAdopted or RuntimeContextResolutionKind.StrongObservationConflict;

    public bool CanAttach => CanActivate;

    /// <summary>
    /// None of these kinds is one that CanActivate accepts, so creating and activating never both
    /// hold.
    /// </summary>
    public bool MayCreateNewContext => Kind is RuntimeContextResolutionKind.NoCurrentFile or RuntimeContextResolutionKind.CurrentFileDifferentOrNew;

    private static ImmutableArray<T> MakeImmutable<T>(IEnumerable<T> values)
    {
        // Distinct keeps first occurrences in their original order, so [a, b, a] becomes [a, b].
        return values.Distinct().ToImmutableArray();
    }
}
