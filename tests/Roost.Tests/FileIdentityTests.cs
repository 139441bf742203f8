/*
 * Checks how file identity evidence decides which context a window belongs to, from one
 * stored/observed comparison up to full runtime resolution and the user's recovery choices. Each
 * test builds a stored snapshot (what a context recorded) and an observed one (what is seen now)
 * with Snapshots.File, then passes them to FileIdentityPolicyEvaluator,
 * FileIdentityCandidateEvaluator or RuntimeContextResolver. The resolver's result then feeds
 * ContextRecoveryPolicy, CurrentWorkClassifier and FileLinkAttentionPolicy, which get the same
 * window, snapshot and candidates again so they can check the result still fits them. The Window
 * field is shared by the tests and never changed.
 */
using Roost.Core.FileIdentity;
using Roost.Core.Matching;
using Roost.Core.Models;

namespace Roost.Tests;

public class FileIdentityTests
{
    /// <summary>
    /// The third argument is the normalized title in the upper-cased form WindowTitleNormalizer
    /// produces, as MatchingTests shows.
    /// </summary>
    private static readonly WindowContextCandidate Window = new("notepad.exe", "plan.txt - Notepad", "PLAN.TXT - NOTEPAD");

    /// <summary>
    /// Pairs a context id with its stored file evidence and window matchers; null evidence models a
    /// context that never recorded a file identity, and with no matchers given such a candidate has
    /// nothing to match on.
    /// </summary>
    private static RuntimeContextCandidate Candidate(Guid contextId, FileIdentitySnapshot? evidence, params ContextMatcher[] matchers) =>
        new(contextId, matchers, evidence);

    [Fact]
    public void TheSameFileResolvesItsContextAutomatically()
    {
        // Both snapshots share id '1' and the default volume but differ in separator and
        // drive-letter case; the StrongContinuity assertion shows the path comparison treats them
        // as one path, since a real path change is classified as
        // NativeIdentityContinuityWithPathChange in the next test.
        var stored = Snapshots.File(@"C:\work\plan.txt", '1');
        var observed = Snapshots.File("c:/work/plan.txt", '1');
        var context = Guid.NewGuid();

        // Evaluate judges one stored/observed pair on its own, while Resolve judges the candidate
        // list and, with this one conclusive match, resolves to that candidate's context.
        var policy = FileIdentityPolicyEvaluator.Evaluate(stored, observed);
        var result = RuntimeContextResolver.Resolve(Window, observed, [Candidate(context, stored)]);

        Assert.Equal(FileIdentityPolicyClassification.StrongContinuity, policy.Classification);
        Assert.Equal(FileIdentityEvidenceStrength.Conclusive, policy.EvidenceStrength);
        Assert.True(policy.AutomaticActivationPermitted);
        Assert.Equal(RuntimeContextResolutionKind.IdentityResolved, result.Kind);
        Assert.Equal(context, result.ResolvedContextId);
        Assert.Equal(CurrentWorkKind.AttachedContext, CurrentWorkClassifier.Classify(result));
    }

    [Fact]
    public void ARenamedFileKeepsItsContext()
    {
        var stored = Snapshots.File(@"C:\work\plan.txt", '1');
        // Only the file name changes; volume and id '1' stay the same, the trace of a rename on
        // the same volume.
        var renamed = Snapshots.File(@"C:\work\plan-final.txt", '1');
        var context = Guid.NewGuid();

        var comparison = FileIdentityEvidenceComparer.Compare(stored, renamed);
        // The second candidate has no stored evidence; the result still resolves to the first
        // context, so a candidate without identity does not compete with one whose id matches.
        var result = RuntimeContextResolver.Resolve(Window, renamed, [Candidate(context, stored), Candidate(Guid.NewGuid(), null)]);

        // The two comparer flags exclude each other here: the id held while the path moved, not
        // the other way round.
        Assert.True(comparison.NativeIdMatchesWithPathChanged);
        Assert.False(comparison.PathMatchesWithNativeIdChanged);
        // With the volume present this classification is resolved automatically, while the theory
        // below expects the same classification without a volume to need user confirmation.
        Assert.Equal(FileIdentityPolicyClassification.NativeIdentityContinuityWithPathChange, result.DecisivePolicy!.Classification);
        Assert.Equal(RuntimeContextResolutionKind.IdentityResolved, result.Kind);
        Assert.Equal(context, result.ResolvedContextId);
    }

    [Fact]
    public void AnAtomicSaveNeedsAConfirmedChoice()
    {
        // Same path and volume but a new id '2': the trace an atomic save leaves when a new file
        // is written and renamed over the old one.
        var stored = Snapshots.File(@"C:\work\plan.txt", '1');
        var saved = Snapshots.File(@"C:\work\plan.txt", '2');
        var context = Guid.NewGuid();
        RuntimeContextCandidate[] candidates = [Candidate(context, stored)];
        // With the path matching but the id changed, the resolver reports IdentityConditional and
        // resolves nothing, so the user has to pick a context.
        var current = RuntimeContextResolver.Resolve(Window, saved, candidates);
        // Builds a request to keep this context for the session; only the confirmation flag and
        // the window vary between calls, so each check below isolates one of them. The request
        // also carries the snapshot, the resolution kind and the candidates it was made against.
        ContextRecoveryCommitRequest Request(bool confirmed, WindowContextCandidate window) => new(
            Guid.NewGuid(), ContextRecoveryCommitKind.SelectExisting, ContextRecoverySelectionScope.Session,
            window, saved, current.Kind, candidates, context, confirmed);

        // Confirmed and made for the current window, the choice turns the conditional result into
        // ExplicitSessionResolved for the chosen context.
        var chosen = ContextRecoveryPolicy.ApplyExplicitChoice(current, Request(true, Window), Window, saved, candidates);
        // The same request unconfirmed is rejected as ActionNotPermitted, so a conditional
        // identity is accepted only with confirmation.
        var unconfirmed = ContextRecoveryPolicy.Validate(Request(false, Window), Window, saved, current, candidates);
        var otherWindow = new WindowContextCandidate("notepad.exe", "other.txt - Notepad", "OTHER.TXT - NOTEPAD");
        // Confirmed, but made for a different window than the one now current, the request is
        // reported Stale instead of being applied.
        var stale = ContextRecoveryPolicy.Validate(Request(true, otherWindow), Window, saved, current, candidates);

        Assert.Equal(RuntimeContextResolutionKind.IdentityConditional, current.Kind);
        Assert.Null(current.ResolvedContextId);
        Assert.Equal(CurrentWorkKind.RecoveryRequired, CurrentWorkClassifier.Classify(current));
        Assert.Equal(RuntimeContextResolutionKind.ExplicitSessionResolved, chosen.Kind);
        Assert.Equal(context, chosen.ResolvedContextId);
        Assert.Equal(ContextRecoveryValidationKind.ActionNotPermitted, unconfirmed.Kind);
        Assert.Equal(ContextRecoveryValidationKind.Stale, stale.Kind);
        // Creating a new context while a conditional match exists is refused by default and
        // allowed once the replacement is confirmed.
        Assert.False(ContextRecoveryPolicy.CanCreateNewContext(current, saved));
        Assert.True(ContextRecoveryPolicy.CanCreateNewContext(current, saved, conditionalReplacementConfirmed: true));
    }

    [Fact]
    public void ASessionChoiceIsReappliedOnlyToTheSameWindowAndFile()
    {
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        var observed = Snapshots.File(@"C:\work\plan.txt", '1');
        // Both candidates recorded the identical snapshot, so the evidence justifies them equally
        // and the resolver cannot choose between them.
        RuntimeContextCandidate[] candidates = [Candidate(first, observed), Candidate(second, observed)];
        var current = RuntimeContextResolver.Resolve(Window, observed, candidates);
        // Chooses the second context with confirmation false; the ! on the next call means the
        // test expects a session resolution to be created from this unconfirmed request for the
        // ambiguous case.
        var request = new ContextRecoveryCommitRequest(Guid.NewGuid(), ContextRecoveryCommitKind.SelectExisting,
            ContextRecoverySelectionScope.Session, Window, observed, current.Kind, candidates, second, false);

        var session = ContextRecoveryPolicy.CreateSessionResolution(request, Window, observed, current, candidates)!;
        // Reapplies the saved choice against the same window and file, giving
        // ExplicitSessionResolved for the second context.
        var applied = ContextRecoveryPolicy.TryApplySessionResolution(current, session, Window, observed, candidates, out var resolved);
        var otherFile = Snapshots.File(@"C:\work\other.txt", '3');
        // Against a different observed file the choice does not apply, and the out value is the
        // original result instance, as Assert.Same checks.
        var notApplied = ContextRecoveryPolicy.TryApplySessionResolution(current, session, Window, otherFile, candidates, out var unchanged);

        Assert.Equal(RuntimeContextResolutionKind.IdentityAmbiguous, current.Kind);
        // A file context in the ambiguous state needs attention even with the last flag false.
        Assert.True(FileLinkAttentionPolicy.NeedsAttention(ContextKind.File, true, current.Kind, false));
        // Both lists are sorted before comparing because the test fixes the set of recovery
        // candidates, not their order.
        Assert.Equal(new[] { first, second }.Order(), current.RecoveryCandidateContextIds.Order());
        Assert.True(applied);
        Assert.Equal(RuntimeContextResolutionKind.ExplicitSessionResolved, resolved.Kind);
        Assert.Equal(second, resolved.ResolvedContextId);
        Assert.False(notApplied);
        Assert.Same(current, unchanged);
    }

    [Fact]
    public void ADifferentFileOnTheSameVolumeIsNewWorkThatCanBeRemembered()
    {
        var context = Guid.NewGuid();
        var stored = Snapshots.File(@"C:\work\plan.txt", '1');
        // Different path and id on the same volume, so nothing links the observed file to the
        // stored one.
        var other = Snapshots.File(@"C:\work\budget.xlsx", '2');

        var current = RuntimeContextResolver.Resolve(Window, other, [Candidate(context, stored)]);
        // One mapping names the observed file and the other the stored one, so exactly one applies
        // and its context is chosen.
        var remembered = ContextRecoveryPolicy.ApplyRememberedChoice(current, other,
            [new RememberedContextMapping(context, other), new RememberedContextMapping(Guid.NewGuid(), stored)]);
        // Two mappings name the observed file with different contexts; ApplyRememberedChoice then
        // returns the same current instance instead of choosing.
        var twoMappings = ContextRecoveryPolicy.ApplyRememberedChoice(current, other,
            [new RememberedContextMapping(context, other), new RememberedContextMapping(Guid.NewGuid(), other)]);

        Assert.Equal(RuntimeContextResolutionKind.CurrentFileDifferentOrNew, current.Kind);
        Assert.Equal(CurrentWorkKind.DetectedUnattached, CurrentWorkClassifier.Classify(current));
        Assert.True(current.MayCreateNewContext);
        Assert.True(ContextRecoveryPolicy.CanRemember(current, other));
        Assert.True(ContextRecoveryPolicy.CanCreateNewContext(current, other));
        Assert.Equal(RuntimeContextResolutionKind.RememberedResolved, remembered.Kind);
        Assert.Equal(context, remembered.ResolvedContextId);
        Assert.Same(current, twoMappings);
        // For CurrentFileDifferentOrNew the last flag decides attention; a Manual context is not
        // flagged even for IdentityConflict, while a File context with a conflict is flagged with
        // the flag false.
        Assert.True(FileLinkAttentionPolicy.NeedsAttention(ContextKind.File, true, current.Kind, true));
        Assert.False(FileLinkAttentionPolicy.NeedsAttention(ContextKind.File, true, current.Kind, false));
        Assert.False(FileLinkAttentionPolicy.NeedsAttention(ContextKind.Manual, true, RuntimeContextResolutionKind.IdentityConflict, true));
        Assert.True(FileLinkAttentionPolicy.NeedsAttention(ContextKind.File, true, RuntimeContextResolutionKind.IdentityConflict, false));
    }

    /// <summary>
    /// Each row names a scenario that the switch in the theory turns into an observed snapshot,
    /// then the classification, evidence strength and guidance expected against the full stored
    /// snapshot with a path, id '1' and VolumeA.
    /// </summary>
    public static TheoryData<string, FileIdentityPolicyClassification, FileIdentityEvidenceStrength, FileIdentityPolicyGuidance> PolicyCases => new()
    {
        { "missing", FileIdentityPolicyClassification.EvidenceUnavailable, FileIdentityEvidenceStrength.Unavailable, FileIdentityPolicyGuidance.RetryWhenLocationIsAvailable },
        { "failed", FileIdentityPolicyClassification.EvidenceAcquisitionFailed, FileIdentityEvidenceStrength.Unavailable, FileIdentityPolicyGuidance.RefuseAutomaticResolution },
        { "other volume", FileIdentityPolicyClassification.ConflictingStrongEvidence, FileIdentityEvidenceStrength.Conflicting, FileIdentityPolicyGuidance.RefuseAutomaticResolution },
        { "replaced on other volume", FileIdentityPolicyClassification.ConflictingStrongEvidence, FileIdentityEvidenceStrength.Conflicting, FileIdentityPolicyGuidance.RefuseAutomaticResolution },
        { "replaced unreachable id", FileIdentityPolicyClassification.UnresolvedPathReplacementConflict, FileIdentityEvidenceStrength.Conflicting, FileIdentityPolicyGuidance.RefuseAutomaticResolution },
        { "moved without volume", FileIdentityPolicyClassification.NativeIdentityContinuityWithPathChange, FileIdentityEvidenceStrength.Conditional, FileIdentityPolicyGuidance.UserConfirmationRequired },
        { "other file without volume", FileIdentityPolicyClassification.ConflictingStrongEvidence, FileIdentityEvidenceStrength.Conflicting, FileIdentityPolicyGuidance.LocateOrRelinkRequired },
        { "path only", FileIdentityPolicyClassification.PathOnlyContinuity, FileIdentityEvidenceStrength.Conditional, FileIdentityPolicyGuidance.UserConfirmationRequired },
        { "id only", FileIdentityPolicyClassification.NativeIdentityOnlyContinuity, FileIdentityEvidenceStrength.Conclusive, FileIdentityPolicyGuidance.AutomaticActivationPermitted },
        { "unsupported", FileIdentityPolicyClassification.EvidenceUnsupported, FileIdentityEvidenceStrength.Unavailable, FileIdentityPolicyGuidance.LocateOrRelinkRequired },
        { "recognition only", FileIdentityPolicyClassification.InsufficientIdentityEvidence, FileIdentityEvidenceStrength.Weak, FileIdentityPolicyGuidance.RefuseAutomaticResolution },
    };

    [Theory]
    [MemberData(nameof(PolicyCases))]
    public void ThePolicyClassifiesEachKindOfEvidence(
        string scenario,
        FileIdentityPolicyClassification classification,
        FileIdentityEvidenceStrength strength,
        FileIdentityPolicyGuidance guidance)
    {
        const string path = @"C:\work\plan.txt";
        var stored = Snapshots.File(path, '1');
        // Missing keeps id '1' but marks the file gone; failed and unsupported leave fields absent
        // in that state; replaced scenarios change the id to '2'; a null third argument removes
        // the volume. For example 'id only' drops the path but keeps id '1' on VolumeA and is
        // conclusive, while 'path only' keeps the path, drops id and volume and reaches only a
        // conditional result.
        var observed = scenario switch
        {
            "missing" => Snapshots.File(path, '1', existence: FileExistenceState.Missing),
            "failed" => Snapshots.File(path, null, missingState: FileEvidenceState.Failed),
            "other volume" => Snapshots.File(path, '1', Snapshots.VolumeB),
            "replaced on other volume" => Snapshots.File(path, '2', Snapshots.VolumeB),
            "replaced unreachable id" => Snapshots.File(path, '2', reachability: FileCapabilityState.PresentButAbsent),
            "moved without volume" => Snapshots.File(@"D:\moved.txt", '1', null),
            "other file without volume" => Snapshots.File(@"D:\other.txt", '2', null),
            "path only" => Snapshots.File(path, null, null),
            "id only" => Snapshots.File(null, '1'),
            "unsupported" => Snapshots.File(null, null, null, missingState: FileEvidenceState.Unsupported),
            _ => Snapshots.File(null, null, null),
        };
        // The default arm serves 'recognition only'; the stored side is stripped too, so neither
        // snapshot has a path, id or volume and only the fixed recognition metadata remains, which
        // rates Weak.
        if (scenario == "recognition only") stored = Snapshots.File(null, null, null);

        var result = FileIdentityPolicyEvaluator.Evaluate(stored, observed);

        // Comparing one tuple reports all three values on a failure, not just the first that
        // differs.
        Assert.Equal((classification, strength, guidance), (result.Classification, result.EvidenceStrength, result.Guidance));
    }

    [Fact]
    public void TheCandidateSetPicksTheStrongestAndReportsTiesAndConflicts()
    {
        var observed = Snapshots.File(@"C:\work\plan.txt", '1');
        var exact = Snapshots.File(@"C:\work\plan.txt", '1');
        var pathOnly = Snapshots.File(@"C:\work\plan.txt", null, null);
        var otherVolume = Snapshots.File(@"C:\work\plan.txt", '1', Snapshots.VolumeB);

        // pathOnly and exact both fit, but exact is preferred and returned by reference while the
        // count still includes both.
        var unique = FileIdentityCandidateEvaluator.Evaluate(observed, [pathOnly, exact]);
        // Passing the same snapshot twice gives a tie of two, so identical candidates are counted,
        // not merged.
        var tie = FileIdentityCandidateEvaluator.Evaluate(observed, [exact, exact]);
        // As a candidate set, a same-id snapshot on another volume asks for reconciliation,
        // whereas the single-pair policy in the theory refuses automatic resolution for it.
        var conflict = FileIdentityCandidateEvaluator.Evaluate(observed, [otherVolume]);
        var none = FileIdentityCandidateEvaluator.Evaluate(observed, [Snapshots.File(@"C:\work\b.txt", '2')]);
        var conflictContext = Guid.NewGuid();
        // Resolve accepts a null window, and the conflicting candidate's context is still listed
        // among the recovery candidates.
        var resolved = RuntimeContextResolver.Resolve(null, observed, [Candidate(conflictContext, otherVolume)]);

        Assert.Equal(FileIdentityCandidateSetClassification.UniqueJustifiedCandidate, unique.Classification);
        Assert.Same(exact, unique.UniqueCandidate);
        Assert.Equal(2, unique.CandidateCount);
        Assert.True(unique.AutomaticActivationPermitted);
        Assert.Equal(FileIdentityCandidateSetClassification.MultipleEquallyJustifiedCandidates, tie.Classification);
        Assert.Equal(2, tie.EquallyJustifiedCandidateCount);
        Assert.Equal(FileIdentityCandidateSetClassification.ConflictingEvidence, conflict.Classification);
        Assert.Equal(FileIdentityPolicyGuidance.ReconciliationRequired, conflict.Guidance);
        Assert.Equal(FileIdentityCandidateSetClassification.NoJustifiedCandidate, none.Classification);
        Assert.Equal(RuntimeContextResolutionKind.IdentityConflict, resolved.Kind);
        Assert.Equal(conflictContext, Assert.Single(resolved.RecoveryCandidateContextIds));
    }

    [Fact]
    public void WithoutUsableFileEvidenceTheWindowMatchersDecide()
    {
        var context = Guid.NewGuid();
        // The matcher names the executable in upper case while the window has it in lower case;
        // the legacy match below still succeeds, so executable comparison ignores case.
        var editor = new WindowContextCandidate("code.exe", "plan.md", "PLAN.MD");
        ContextMatcher[] matchers =
        [
            new() { ContextId = context, Kind = MatcherKind.ProcessExecutableName, Value = "CODE.EXE" },
            new() { ContextId = context, Kind = MatcherKind.NormalizedWindowTitle, Value = "PLAN.MD" },
        ];
        var missing = Snapshots.File(@"C:\work\plan.md", '1', existence: FileExistenceState.Missing);

        // No observed evidence and a candidate without stored identity: the matchers decide, and
        // the result is flagged as a legacy fallback.
        var legacy = RuntimeContextResolver.Resolve(editor, null, [Candidate(context, null, matchers)]);
        // The observed file is missing and the only candidate has neither evidence nor matchers,
        // giving EvidenceUnavailable.
        var unavailable = RuntimeContextResolver.Resolve(editor, missing, [Candidate(Guid.NewGuid(), null)]);
        // The candidate stores the same missing-file snapshot and its matchers fit the window, yet
        // the result is InsufficientIdentityEvidence, so matchers do not override identity
        // evidence that is present but unusable.
        var refused = RuntimeContextResolver.Resolve(editor, missing, [Candidate(context, missing, matchers)]);
        // Same shape as the legacy case, null observed evidence and a candidate whose executable
        // and title matchers fit, but with this window the resolver refuses instead of matching,
        // so the legacy fallback depends on the window and not only on the matchers fitting.
        var capable = RuntimeContextResolver.Resolve(Window with { ProcessExecutableName = "notepad.exe", NormalizedWindowTitle = "PLAN.MD" }, null,
            [Candidate(context, null, matchers[1], new ContextMatcher { ContextId = context, Kind = MatcherKind.ProcessExecutableName, Value = "notepad.exe" })]);

        Assert.Equal(RuntimeContextResolutionKind.LegacySingleMatch, legacy.Kind);
        Assert.Equal(context, legacy.ResolvedContextId);
        Assert.True(legacy.UsedLegacyFallback);
        Assert.Equal(RuntimeContextResolutionKind.EvidenceUnavailable, unavailable.Kind);
        Assert.True(FileLinkAttentionPolicy.NeedsAttention(ContextKind.File, true, unavailable.Kind, false));
        Assert.Equal(RuntimeContextResolutionKind.InsufficientIdentityEvidence, refused.Kind);
        Assert.Equal(RuntimeContextResolutionKind.InsufficientIdentityEvidence, capable.Kind);
        Assert.Equal(CurrentWorkKind.RecoveryRequired, CurrentWorkClassifier.Classify(refused));
    }
}
