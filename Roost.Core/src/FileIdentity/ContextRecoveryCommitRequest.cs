/*
 * Records what a caller expected to see when it asked to commit a context recovery: the window,
 * the file observation, the resolution kind and the candidate contexts, along with the chosen
 * context id and whether a conditional replacement was confirmed. The constructor orders the
 * candidates by context id. It stores the recovery candidate ids as a distinct, sorted list,
 * computing them with RuntimeContextResolver.Resolve when the caller supplies none. Two requests
 * built from the same inputs in different orders therefore hold their ids in the same order.
 */
using System.Collections.Immutable;
using Roost.Core.Matching;

namespace Roost.Core.FileIdentity;

public sealed record ContextRecoveryCommitRequest
{
    public ContextRecoveryCommitRequest(
        Guid requestToken,
        ContextRecoveryCommitKind kind,
        ContextRecoverySelectionScope scope,
        WindowContextCandidate expectedWindow,
        FileIdentitySnapshot expectedFileObservation,
        RuntimeContextResolutionKind expectedResolutionKind,
        IEnumerable<RuntimeContextCandidate> expectedCandidates,
        Guid? selectedContextId,
        bool conditionalReplacementConfirmed,
        IEnumerable<Guid>? expectedRecoveryCandidateContextIds = null)
    {
        RequestToken = requestToken;
        Kind = kind;
        Scope = scope;
        ExpectedWindow = expectedWindow ?? throw new ArgumentNullException(nameof(expectedWindow));
        ExpectedFileObservation = expectedFileObservation;
        ExpectedResolutionKind = expectedResolutionKind;

        // Sorting here makes the stored order independent of how the caller enumerated the
        // candidates, and it is this sorted array, not the raw input, that the resolver below
        // receives.
        ExpectedCandidates = expectedCandidates.OrderBy(candidate => candidate.ContextId).ToImmutableArray();

        // Only null falls through to Resolve; an explicitly passed empty sequence stays empty.
        // Explicit ids are deduplicated and sorted just like resolved ones.
        ExpectedRecoveryCandidateContextIds =
            (expectedRecoveryCandidateContextIds
             ?? RuntimeContextResolver.Resolve(
                 expectedWindow,
                 expectedFileObservation,
                 ExpectedCandidates).RecoveryCandidateContextIds)
            .Distinct()
            .Order()
            .ToImmutableArray();

        SelectedContextId = selectedContextId;
        ConditionalReplacementConfirmed = conditionalReplacementConfirmed;
    }

    public Guid RequestToken { get; }

    public ContextRecoveryCommitKind Kind { get; }

    public ContextRecoverySelectionScope Scope { get; }

    public WindowContextCandidate ExpectedWindow { get; }

    public FileIdentitySnapshot ExpectedFileObservation { get; }

    public RuntimeContextResolutionKind ExpectedResolutionKind { get; }

    public ImmutableArray<RuntimeContextCandidate> ExpectedCandidates { get; }

    /// <summary>
    /// Recomputed on every read rather than cached; candidates with ids B, A, B yield [A, B].
    /// </summary>
    public ImmutableArray<Guid> ExpectedCandidateContextIds =>
        ExpectedCandidates.Select(candidate => candidate.ContextId).Distinct().Order().ToImmutableArray();

    public ImmutableArray<Guid> ExpectedRecoveryCandidateContextIds { get; }

    public Guid? SelectedContextId { get; }

    public bool ConditionalReplacementConfirmed { get; }
}
