using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Roost.Core.Matching;

namespace Roost.Core.FileIdentity;

/// <summary>
/// A confirmed recovery request carrying the state it expects to still hold when committed;
/// candidate lists are sorted so equal inputs give equal order.
/// </summary>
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

        // Candidates are sorted by context id so the order never depends on the caller's
        // enumeration order.
        var orderedCandidates = new List<RuntimeContextCandidate>();
        orderedCandidates.AddRange(expectedCandidates.OrderBy(candidate => candidate.ContextId));
        // Wraps the fresh array without copying; nothing else holds that array, so the result
        // stays immutable.
        ExpectedCandidates = ImmutableCollectionsMarshal.AsImmutableArray(orderedCandidates.ToArray());

        var orderedRecoveryCandidates = new List<Guid>();
        // When no recovery ids are given, they are derived from the expected window, file
        // observation and sorted candidates; either way duplicates are dropped and ids sorted.
        orderedRecoveryCandidates.AddRange(
            (expectedRecoveryCandidateContextIds
             ?? RuntimeContextResolver.Resolve(
                 expectedWindow,
                 expectedFileObservation,
                 ExpectedCandidates).RecoveryCandidateContextIds)
            .Distinct()
            .Order());
        ExpectedRecoveryCandidateContextIds = ImmutableCollectionsMarshal.AsImmutableArray(
            orderedRecoveryCandidates.ToArray());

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
    /// Rebuilt on every read: distinct, sorted context ids of the expected candidates.
    /// </summary>
    public ImmutableArray<Guid> ExpectedCandidateContextIds
    {
        get
        {
            var ids = new List<Guid>();
            ids.AddRange(ExpectedCandidates.Select(candidate => candidate.ContextId).Distinct().Order());
            return ImmutableCollectionsMarshal.AsImmutableArray(ids.ToArray());
        }
    }

    public ImmutableArray<Guid> ExpectedRecoveryCandidateContextIds { get; }

    public Guid? SelectedContextId { get; }

    public bool ConditionalReplacementConfirmed { get; }
}
