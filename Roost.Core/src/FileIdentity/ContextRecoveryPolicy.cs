/*
 * Decides whether a pending recovery choice, about which saved Context belongs to the foreground
 * window and file, may still be committed, and applies accepted choices to a
 * RuntimeContextResolutionResult. Validate is the gate. It first rejects a request as Stale if the
 * window, file observation, resolution kind, recovery candidate ids or candidate evidence captured
 * when the choice was offered no longer match. Only after that does it check whether the requested
 * action is permitted. ApplyExplicitChoice and CreateSessionResolution both run Validate, and the
 * session resolution built by the latter is replayed through TryApplySessionResolution against
 * fresh state. ApplyRememberedChoice resolves from stored file mappings without user input, and
 * nothing is kept between calls.
 */
using System.Collections.Immutable;
using Roost.Core.Matching;

namespace Roost.Core.FileIdentity;

/// <summary>
/// Outcome of Validate; Reason is a human-readable sentence, and only the Valid kind makes IsValid
/// true.
/// </summary>
public sealed record ContextRecoveryValidationResult(
	ContextRecoveryValidationKind Kind,
	string Reason)
{
	public bool IsValid => Kind == ContextRecoveryValidationKind.Valid;
}

/// <summary>
/// A Context paired with file identity evidence; ApplyRememberedChoice evaluates Evidence against
/// the current observation and uses ContextId only when exactly one mapping matches strongly.
/// </summary>
public sealed record RememberedContextMapping(Guid ContextId, FileIdentitySnapshot Evidence);

/// <summary>
/// An in-memory choice built by CreateSessionResolution, holding the window and file observation at
/// the time of choosing so TryApplySessionResolution can refuse it once either differs.
/// </summary>
public sealed record ContextSessionResolution(
	Guid ContextId,
	WindowContextCandidate ExpectedWindow,
	FileIdentitySnapshot ExpectedFileObservation,
	bool ConditionalReplacementConfirmed = false);

public static class ContextRecoveryPolicy
{
	/// <summary>
	/// Kinds listed are those needing a user choice; any other kind, including
	/// ExplicitSessionResolved, RememberedResolved and NoCandidates, returns false.
	/// </summary>
	public static bool IsInteractive(RuntimeContextResolutionKind kind)
	{
		return kind is
			RuntimeContextResolutionKind.IdentityAmbiguous or
			RuntimeContextResolutionKind.IdentityConditional or
			RuntimeContextResolutionKind.CurrentFileDifferentOrNew or
			RuntimeContextResolutionKind.RecoveryUnavailable or
			RuntimeContextResolutionKind.SavedContextMissing or
			RuntimeContextResolutionKind.SavedContextAmbiguous or
			RuntimeContextResolutionKind.SavedContextMalformed;
	}

	/// <summary>
	/// A Context is usable only while the resolution still needs a choice and the id is among its
	/// recovery candidates, so an id appearing only in DiagnosticCandidateContextIds is rejected.
	/// </summary>
	public static bool CanUseContext(RuntimeContextResolutionResult resolution, Guid contextId)
	{
		return IsInteractive(resolution.Kind) && resolution.RecoveryCandidateContextIds.Contains(contextId);
	}

	/// <summary>
	/// Remembering is limited to ambiguous or different-or-new resolutions with a locatable
	/// observation; IdentityConditional and the SavedContext kinds are excluded even though
	/// IsInteractive accepts them.
	/// </summary>
	public static bool CanRemember(
		RuntimeContextResolutionResult resolution,
		FileIdentitySnapshot? observation)
	{
		return observation is not null &&
			HasTrustworthyLocator(observation) &&
			resolution.Kind is
				RuntimeContextResolutionKind.IdentityAmbiguous or
				RuntimeContextResolutionKind.CurrentFileDifferentOrNew;
	}

	/// <summary>
	/// A new Context needs a locatable observation and either a different-or-new file or a
	/// conditional identity the caller has confirmed; with the default false, IdentityConditional
	/// returns false.
	/// </summary>
	public static bool CanCreateNewContext(
		RuntimeContextResolutionResult resolution,
		FileIdentitySnapshot? observation,
		bool conditionalReplacementConfirmed = false)
	{
		return observation is not null &&
			HasTrustworthyLocator(observation) &&
			(resolution.Kind == RuntimeContextResolutionKind.CurrentFileDifferentOrNew ||
				(resolution.Kind == RuntimeContextResolutionKind.IdentityConditional && conditionalReplacementConfirmed));
	}

	/// <summary>
	/// Staleness checks run before permission checks, so a choice made against outdated state
	/// reports Stale even when the action would also be disallowed.
	/// </summary>
	public static ContextRecoveryValidationResult Validate(
		ContextRecoveryCommitRequest request,
		WindowContextCandidate currentWindow,
		FileIdentitySnapshot? currentFileObservation,
		RuntimeContextResolutionResult currentResolution,
		IEnumerable<RuntimeContextCandidate> currentCandidates)
	{
		ArgumentNullException.ThrowIfNull(request);
		ArgumentNullException.ThrowIfNull(currentWindow);
		ArgumentNullException.ThrowIfNull(currentResolution);
		ArgumentNullException.ThrowIfNull(currentCandidates);

		if (!SameWindow(request.ExpectedWindow, currentWindow))
		{
			return new(ContextRecoveryValidationKind.Stale, "The foreground window changed while the recovery choice was open.");
		}

		// A null current observation passes only when the request also expected null; matching
		// snapshots without a trustworthy locator fail here too.
		if (!SameObservation(request.ExpectedFileObservation, currentFileObservation))
		{
			return new(ContextRecoveryValidationKind.Stale, "The current file identity changed while the recovery choice was open.");
		}

		// Current ids are deduplicated and sorted before comparison, so the request must store
		// them distinct and ascending; for example expected [a, b] matches current [b, a, b].
		if (request.ExpectedResolutionKind != currentResolution.Kind ||
			!request.ExpectedRecoveryCandidateContextIds.SequenceEqual(currentResolution.RecoveryCandidateContextIds.Distinct().Order()))
		{
			return new(ContextRecoveryValidationKind.Stale, "The saved Context candidates changed while the recovery choice was open.");
		}

		// Candidates are compared by position after ordering by ContextId, so ExpectedCandidates
		// must already be in that order; the length check short-circuits first, keeping the index
		// into currentCandidateArray in range.
		RuntimeContextCandidate[] currentCandidateArray = currentCandidates.OrderBy(candidate => candidate.ContextId).ToArray();
		if (request.ExpectedCandidates.Length != currentCandidateArray.Length ||
			request.ExpectedCandidates.Where((expected, index) => !SameCandidate(expected, currentCandidateArray[index])).Any())
		{
			return new(ContextRecoveryValidationKind.Stale, "Saved Context matching evidence changed while the recovery choice was open.");
		}

		// Any kind other than SelectExisting falls through to the new-Context check at the end.
		if (request.Kind == ContextRecoveryCommitKind.SelectExisting)
		{
			if (request.SelectedContextId is null ||
				!CanUseContext(currentResolution, request.SelectedContextId.Value))
			{
				return new(ContextRecoveryValidationKind.ActionNotPermitted, "The selected Context is not an eligible current candidate.");
			}

			// A Remembered scope additionally needs CanRemember, which rejects IdentityConditional
			// and a missing or unlocatable observation.
			if (request.Scope == ContextRecoverySelectionScope.Remembered &&
				!CanRemember(currentResolution, currentFileObservation))
			{
				return new(ContextRecoveryValidationKind.ActionNotPermitted, "This observation cannot support a remembered choice.");
			}

			// Selecting an existing Context under a conditional identity also requires
			// confirmation, the same rule CanCreateNewContext applies to new Contexts.
			if (currentResolution.Kind == RuntimeContextResolutionKind.IdentityConditional &&
				!request.ConditionalReplacementConfirmed)
			{
				return new(ContextRecoveryValidationKind.ActionNotPermitted, "Conditional replacement requires explicit confirmation.");
			}

			return new(ContextRecoveryValidationKind.Valid, "The selected Context remains eligible.");
		}

		// Passing the confirmation flag lets a confirmed IdentityConditional request create a new
		// Context.
		return CanCreateNewContext(currentResolution, currentFileObservation, request.ConditionalReplacementConfirmed)
			? new(ContextRecoveryValidationKind.Valid, "The current file still supports a new Context.")
			: new(ContextRecoveryValidationKind.ActionNotPermitted, "A new file-backed Context cannot be created from the current evidence.");
	}

	/// <summary>
	/// Returns currentResolution unchanged for an invalid request and also for a valid request to
	/// create a new Context; only a valid SelectExisting with an id yields ExplicitSessionResolved.
	/// </summary>
	public static RuntimeContextResolutionResult ApplyExplicitChoice(
		RuntimeContextResolutionResult currentResolution,
		ContextRecoveryCommitRequest choice,
		WindowContextCandidate currentWindow,
		FileIdentitySnapshot? currentFileObservation,
		IEnumerable<RuntimeContextCandidate> currentCandidates)
	{
		ContextRecoveryValidationResult validation = Validate(
			choice, currentWindow, currentFileObservation, currentResolution, currentCandidates);
		if (!validation.IsValid || choice.Kind != ContextRecoveryCommitKind.SelectExisting || choice.SelectedContextId is null)
		{
			return currentResolution;
		}

		// Everything except kind, resolved id and message is copied from currentResolution,
		// keeping the diagnostic and recovery candidate lists intact.
		return new RuntimeContextResolutionResult(
			RuntimeContextResolutionKind.ExplicitSessionResolved,
			choice.SelectedContextId,
			currentResolution.DiagnosticCandidateContextIds,
			currentResolution.UsedLegacyFallback,
			currentResolution.FileObservationProvided,
			currentResolution.DecisivePolicy,
			currentResolution.CandidateSet,
			"An explicit session choice selected one eligible Context.",
			currentResolution.RecoveryCandidateContextIds,
			currentResolution.CandidateAssessments);
	}

	/// <summary>
	/// Returns null unless Validate passes for a SelectExisting request with an id; the stored
	/// window and observation are the current ones, which Validate has just found equal to the
	/// expected ones.
	/// </summary>
	public static ContextSessionResolution? CreateSessionResolution(
		ContextRecoveryCommitRequest request,
		WindowContextCandidate currentWindow,
		FileIdentitySnapshot? currentFileObservation,
		RuntimeContextResolutionResult currentResolution,
		IEnumerable<RuntimeContextCandidate> currentCandidates)
	{
		ContextRecoveryValidationResult validation = Validate(
			request, currentWindow, currentFileObservation, currentResolution, currentCandidates);
		return validation.IsValid && request.Kind == ContextRecoveryCommitKind.SelectExisting && request.SelectedContextId is not null
			? new(
				request.SelectedContextId.Value,
				currentWindow,
				currentFileObservation!,
				request.ConditionalReplacementConfirmed)
			: null;
	}

	/// <summary>
	/// resolved is set to currentResolution first, so every false return, and a true return for an
	/// already-activating resolution, leave it unchanged.
	/// </summary>
	public static bool TryApplySessionResolution(
		RuntimeContextResolutionResult currentResolution,
		ContextSessionResolution sessionResolution,
		WindowContextCandidate currentWindow,
		FileIdentitySnapshot? currentFileObservation,
		IEnumerable<RuntimeContextCandidate> currentCandidates,
		out RuntimeContextResolutionResult resolved)
	{
		ArgumentNullException.ThrowIfNull(currentResolution);
		ArgumentNullException.ThrowIfNull(sessionResolution);
		ArgumentNullException.ThrowIfNull(currentWindow);
		ArgumentNullException.ThrowIfNull(currentCandidates);
		resolved = currentResolution;
		// Only the candidate's id is checked here, not its evidence or matchers as in Validate;
		// window and observation must still equal what was captured.
		if (!SameWindow(sessionResolution.ExpectedWindow, currentWindow) ||
			!SameObservation(sessionResolution.ExpectedFileObservation, currentFileObservation) ||
			!currentCandidates.Any(candidate => candidate.ContextId == sessionResolution.ContextId))
		{
			return false;
		}

		if (currentResolution.Kind == RuntimeContextResolutionKind.IdentityConditional &&
			!sessionResolution.ConditionalReplacementConfirmed)
		{
			return false;
		}

		// When a Context is already activated, the session choice is honoured only if it names
		// that same Context; a different id returns false rather than overriding the automatic
		// result.
		if (currentResolution.CanActivate)
		{
			return currentResolution.ResolvedContextId == sessionResolution.ContextId;
		}

		// Otherwise the resolution must still be interactive and list the chosen id as a recovery
		// candidate.
		if (!CanUseContext(currentResolution, sessionResolution.ContextId))
		{
			return false;
		}

		resolved = new RuntimeContextResolutionResult(
			RuntimeContextResolutionKind.ExplicitSessionResolved,
			sessionResolution.ContextId,
			currentResolution.DiagnosticCandidateContextIds,
			currentResolution.UsedLegacyFallback,
			currentResolution.FileObservationProvided,
			currentResolution.DecisivePolicy,
			currentResolution.CandidateSet,
			"An in-memory session choice selected one eligible Context.",
			currentResolution.RecoveryCandidateContextIds,
			currentResolution.CandidateAssessments);
		return true;
	}

	public static RuntimeContextResolutionResult ApplyRememberedChoice(
		RuntimeContextResolutionResult currentResolution,
		FileIdentitySnapshot? currentFileObservation,
		IEnumerable<RememberedContextMapping> mappings)
	{
		ArgumentNullException.ThrowIfNull(currentResolution);
		ArgumentNullException.ThrowIfNull(mappings);
		// Remembered mappings apply only with an observation, when nothing is already activated,
		// and for the two kinds CanRemember allows.
		if (currentFileObservation is null ||
			currentResolution.CanActivate ||
			currentResolution.Kind is not
				(RuntimeContextResolutionKind.IdentityAmbiguous or RuntimeContextResolutionKind.CurrentFileDifferentOrNew))
		{
			return currentResolution;
		}

		RememberedContextMapping[] matches = mappings
			.Where(mapping =>
			{
				FileIdentityPolicyResult policy = FileIdentityPolicyEvaluator.Evaluate(
					mapping.Evidence, currentFileObservation);
				// A mapping counts only when the evaluator permits automatic activation and rates
				// the evidence Strong or Conclusive.
				return policy.AutomaticActivationPermitted &&
					policy.EvidenceStrength is FileIdentityEvidenceStrength.Strong or FileIdentityEvidenceStrength.Conclusive;
			})
			.ToArray();
		// Zero or several qualifying mappings leave the resolution unchanged; matches are not
		// grouped by ContextId, so two mappings naming the same Context still count as two.
		if (matches.Length != 1)
		{
			return currentResolution;
		}

		Guid contextId = matches.Single().ContextId;
		// Unlike the explicit paths, the fourth and fifth arguments are fixed to false and true
		// instead of being copied from currentResolution.
		return new RuntimeContextResolutionResult(
			RuntimeContextResolutionKind.RememberedResolved,
			contextId,
			currentResolution.DiagnosticCandidateContextIds,
			false,
			true,
			currentResolution.DecisivePolicy,
			currentResolution.CandidateSet,
			"A user-remembered file mapping strongly matched one Context.",
			currentResolution.RecoveryCandidateContextIds,
			currentResolution.CandidateAssessments);
	}

	/// <summary>
	/// Two nulls are equal and one null is not; non-null snapshots must share identity and both
	/// carry a trustworthy locator, so two snapshots with only a volume serial number present
	/// compare unequal even though every field matches.
	/// </summary>
	public static bool SameObservation(
		FileIdentitySnapshot? expected,
		FileIdentitySnapshot? current)
	{
		if (expected is null || current is null)
		{
			return expected is null && current is null;
		}

		if (!SameIdentity(expected, current))
		{
			return false;
		}

		return HasTrustworthyLocator(expected) && HasTrustworthyLocator(current);
	}

	/// <summary>
	/// Field states are compared first, so a value present on one side and absent on the other
	/// fails; present values are then compared, path and volume identity case-insensitively, native
	/// id and serial exactly.
	/// </summary>
	private static bool SameIdentity(FileIdentitySnapshot expected, FileIdentitySnapshot current)
	{
		if (expected.Identity.NormalizedPath.State != current.Identity.NormalizedPath.State ||
			expected.Identity.NativeFileId.State != current.Identity.NativeFileId.State ||
			expected.Identity.VolumeIdentity.State != current.Identity.VolumeIdentity.State ||
			expected.Identity.NativeVolumeSerialNumber.State != current.Identity.NativeVolumeSerialNumber.State)
		{
			return false;
		}

		if (expected.Identity.NormalizedPath.TryGetValue(out string? expectedPath))
		{
			if (!current.Identity.NormalizedPath.TryGetValue(out string? currentPath) ||
				!string.Equals(expectedPath, currentPath, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
		}

		if (expected.Identity.NativeFileId.TryGetValue(out NativeFileId expectedNativeId))
		{
			if (!current.Identity.NativeFileId.TryGetValue(out NativeFileId currentNativeId) ||
				expectedNativeId != currentNativeId)
			{
				return false;
			}
		}

		if (expected.Identity.VolumeIdentity.TryGetValue(out string? expectedVolumeIdentity))
		{
			if (!current.Identity.VolumeIdentity.TryGetValue(out string? currentVolumeIdentity) ||
				!string.Equals(
					expectedVolumeIdentity,
					currentVolumeIdentity,
					StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
		}

		if (expected.Identity.NativeVolumeSerialNumber.TryGetValue(out ulong expectedSerial) &&
			(!current.Identity.NativeVolumeSerialNumber.TryGetValue(out ulong currentSerial) ||
				expectedSerial != currentSerial))
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Candidate evidence uses identity alone, without the locator requirement SameObservation
	/// adds, so evidence lacking a path or file id still compares equal to itself.
	/// </summary>
	private static bool SameCandidateEvidence(FileIdentitySnapshot? expected, FileIdentitySnapshot? current)
	{
		if (expected is null || current is null)
		{
			return expected is null && current is null;
		}

		return SameIdentity(expected, current);
	}

	/// <summary>
	/// A file is locatable by its normalized path, or by its native file id together with a volume
	/// identity or a volume serial number; a file id alone is not enough.
	/// </summary>
	private static bool HasTrustworthyLocator(FileIdentitySnapshot observation)
	{
		return observation.Identity.NormalizedPath.IsPresent ||
			(observation.Identity.NativeFileId.IsPresent &&
				(observation.Identity.VolumeIdentity.IsPresent ||
					observation.Identity.NativeVolumeSerialNumber.IsPresent));
	}

	/// <summary>
	/// Executable names compare case-insensitively but window titles ordinally, so a title
	/// differing only in letter case counts as a changed window.
	/// </summary>
	private static bool SameWindow(
		WindowContextCandidate expected,
		WindowContextCandidate current)
	{
		return string.Equals(
				expected.ProcessExecutableName,
				current.ProcessExecutableName,
				StringComparison.OrdinalIgnoreCase) &&
			string.Equals(
				expected.NormalizedWindowTitle,
				current.NormalizedWindowTitle,
				StringComparison.Ordinal);
	}

	/// <summary>
	/// Matchers are sorted by Id on both sides so their stored order does not matter, then compared
	/// field by field.
	/// </summary>
	private static bool SameCandidate(
		RuntimeContextCandidate expected,
		RuntimeContextCandidate current)
	{
		if (expected.ContextId != current.ContextId ||
			!SameCandidateEvidence(expected.FileEvidence, current.FileEvidence))
		{
			return false;
		}

		return expected.LegacyMatchers.OrderBy(matcher => matcher.Id)
			.SequenceEqual(current.LegacyMatchers.OrderBy(matcher => matcher.Id), ContextMatcherComparer.Instance);
	}

	/// <summary>
	/// Compares every stored field including CreatedUtc and UpdatedUtc, so a matcher whose values
	/// are unchanged but whose UpdatedUtc moved still makes Validate report Stale.
	/// </summary>
	private sealed class ContextMatcherComparer : IEqualityComparer<Roost.Core.Models.ContextMatcher>
	{
		public static ContextMatcherComparer Instance { get; } = new();

		public bool Equals(Roost.Core.Models.ContextMatcher? left, Roost.Core.Models.ContextMatcher? right)
		{
			return ReferenceEquals(left, right) ||
				left is not null && right is not null &&
				left.Id == right.Id &&
				left.ContextId == right.ContextId &&
				left.Kind == right.Kind &&
				string.Equals(left.Value, right.Value, StringComparison.Ordinal) &&
				left.IsRequired == right.IsRequired &&
				left.CreatedUtc == right.CreatedUtc &&
				left.UpdatedUtc == right.UpdatedUtc;
		}

		/// <summary>
		/// Hashes the same fields Equals compares; the default string hash of Value agrees with its
		/// ordinal comparison.
		/// </summary>
		public int GetHashCode(Roost.Core.Models.ContextMatcher matcher)
		{
			return HashCode.Combine(
				matcher.Id,
				matcher.ContextId,
				matcher.Kind,
				matcher.Value,
				matcher.IsRequired,
				matcher.CreatedUtc,
				matcher.UpdatedUtc);
		}
	}
}
