using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Roost.Core.Models;

namespace Roost.Core.FileIdentity;

/// <summary>
/// Conservative filesystem recognition metadata captured from a current or candidate file.
/// It is metadata and must not be interpreted as user-state, process-state, focus, or intent.
/// </summary>
public sealed record FileRecognitionMetadata(
	FileEvidence<string> FileName,
	FileEvidence<long> SizeBytes,
	FileEvidence<DateTimeOffset> LastWriteTimeUtc);

/// <summary>
/// Conservative filesystem acquisition metadata captured from the current path. Classification
/// and capability detection report what the filesystem information shows; they do not grant
/// permissions or file-content/user-state semantics.
/// </summary>
public sealed record FileAcquisitionMetadata(
	FileEvidence<string> OriginalInputPath,
	FileEvidence<FileExistenceState> Existence,
	FileEvidence<string> FileSystemName,
	FileEvidence<FileLocationKind> LocationKind,
	FileSystemCapabilities Capabilities,
	DateTimeOffset AcquiredUtc);

/// <summary>
/// Point-in-time filesystem snapshot. Locator evidence, recognition metadata, and acquisition
/// metadata remain formally separated.
/// </summary>
public sealed record FileIdentitySnapshot(
	FileLocatorEvidence Identity,
	FileRecognitionMetadata Recognition,
	FileAcquisitionMetadata Acquisition);

/// <summary>
/// Runtime-only advisory policy for locating attention about an identity-capable file context.
/// This result is neither persisted configuration nor an active successful context.
/// </summary>
public static class FileLinkAttentionPolicy
{
	/// <summary>
	/// These are the resolutions that leave a file context's identity unsettled; any kind not
	/// listed here never raises attention.
	/// </summary>
	public static bool IsAttentionResolutionKind(RuntimeContextResolutionKind kind) => kind is
		RuntimeContextResolutionKind.IdentityConflict or
		RuntimeContextResolutionKind.CurrentFileDifferentOrNew or
		RuntimeContextResolutionKind.IdentityAmbiguous or
		RuntimeContextResolutionKind.EvidenceUnavailable or
		RuntimeContextResolutionKind.CachedIdentityPendingRevalidation;

	/// <summary>
	/// True only for file-backed contexts, after conservative file evidence was stored, when the
	/// current evaluation has a file-specific attention resolution whose identity check itself
	/// implicates the same context as a recovery candidate.
	/// </summary>
	public static bool NeedsAttention(
		ContextKind contextKind,
		bool hasStoredFileEvidence,
		RuntimeContextResolutionKind? lastResolutionKind,
		bool isImplicatedRecoveryCandidate)
	{
		// Non-file contexts, contexts with no stored file evidence and contexts with no evaluation
		// yet never need attention.
		if (contextKind != ContextKind.File || !hasStoredFileEvidence || lastResolutionKind is not { } resolution)
			return false;

		// CurrentFileDifferentOrNew alone only needs attention when the identity check names this
		// same context as a recovery candidate; otherwise a different or new file says nothing
		// about this context. Every other listed kind needs attention by itself.
		return resolution == RuntimeContextResolutionKind.CurrentFileDifferentOrNew
			? isImplicatedRecoveryCandidate
			: IsAttentionResolutionKind(resolution);
	}
}

/// <summary>
/// Conservative allow-list for process identities that are known to reveal a concrete opened
/// file. The stored values are ordinary executable names that the subset of Win32 process APIs
/// used by FileProcessPathResolver can soundly support; this deliberately excludes the existing
/// deny-list software and every deny-list match.
/// </summary>
public static class IdentityCapableProcesses
{
	/// <summary>
	/// Matching ignores case, so "Notepad.exe" and "NOTEPAD.EXE" both count. Names are compared
	/// whole, with the extension and no path.
	/// </summary>
	private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
	{
		"notepad.exe",
		"explorer.exe",
	};

	/// <summary>
	/// Null, empty and whitespace-only names are rejected before the set lookup.
	/// </summary>
	public static bool Contains(string? processExecutableName)
		=> !string.IsNullOrWhiteSpace(processExecutableName)
		   && Names.Contains(processExecutableName);
}

/// <summary>
/// Sidecar assessment derived at runtime from an existing active context. This is intentionally
/// not a serialized config property and does not modify configuration.
/// </summary>
public sealed record RuntimeContextCandidateAssessment(
	Guid ContextId,
	FileIdentityPolicyResult Policy);

/// <summary>
/// Candidates are built at runtime only; the file evidence may be null when nothing has been
/// captured for the context.
/// </summary>
public sealed record RuntimeContextCandidate
{
	public RuntimeContextCandidate(
		Guid contextId,
		IEnumerable<ContextMatcher> legacyMatchers,
		FileIdentitySnapshot? fileEvidence)
	{
		ContextId = contextId;
		// The matchers are copied into an immutable array, so later changes to the caller's
		// sequence do not reach the candidate. A null sequence throws here.
		LegacyMatchers = [.. legacyMatchers];
		FileEvidence = fileEvidence;
	}

	public Guid ContextId { get; }

	public ImmutableArray<ContextMatcher> LegacyMatchers { get; }

	public FileIdentitySnapshot? FileEvidence { get; }
}
