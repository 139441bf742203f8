namespace Roost.Core.FileIdentity;

/// <summary>
/// Whether a piece of file evidence was observed. Only Present carries a value.
/// </summary>
public enum FileEvidenceState
{
    Present,
    Absent,
    Unavailable,
    Unsupported,
    Failed,
}

/// <summary>
/// Unavailable means at least one side had no value to compare.
/// </summary>
public enum FileEvidenceComparisonState
{
    Match,
    Different,
    Unavailable,
}

public enum FileCapabilityState
{
    Unknown,
    Available,
    PresentButAbsent,
    Unavailable,
    Unsupported,
    Failed,
}

public enum FileExistenceState
{
    Exists,
    Missing,
}

/// <summary>
/// The kind of volume that holds a file, as Windows reports it.
/// </summary>
public enum FileLocationKind
{
    Fixed,
    Removable,
    Network,
    Optical,
    RamDisk,
}

/// <summary>
/// Strongest first; FileIdentityCandidateEvaluator ranks every value.
/// </summary>
public enum FileIdentityEvidenceStrength
{
    Conclusive,
    Strong,
    Conditional,
    Weak,
    Unavailable,
    Conflicting,
}

/// <summary>
/// The classifications FileIdentityPolicyEvaluator gives a stored identity against an observation.
/// </summary>
public enum FileIdentityPolicyClassification
{
    StrongContinuity,
    NativeIdentityContinuityWithPathChange,
    NativeIdentityOnlyContinuity,
    PathOnlyContinuity,
    ConditionalAtomicSaveContinuity,
    UnresolvedPathReplacementConflict,
    ConflictingStrongEvidence,
    DifferentFile,
    InsufficientIdentityEvidence,
    EvidenceUnavailable,
    EvidenceUnsupported,
    EvidenceAcquisitionFailed,
}

public enum FileIdentityPolicyGuidance
{
    AutomaticActivationPermitted,
    UserConfirmationRequired,
    CandidateSelectionRequired,
    LocateOrRelinkRequired,
    RetryWhenLocationIsAvailable,
    RefuseAutomaticResolution,
    ReconciliationRequired,
    StopWithoutPrivateWrite,
}

public enum FileIdentityCandidateSetClassification
{
    UniqueJustifiedCandidate,
    MultipleEquallyJustifiedCandidates,
    ConflictingEvidence,
    NoJustifiedCandidate,
}

public enum FileIdentityPolicyEvidenceField
{
    NormalizedPath,
    VolumeIdentity,
    NativeVolumeSerialNumber,
    NativeFileId,
    FileName,
    SizeBytes,
    LastWriteTimeUtc,
    Existence,
    PathCapability,
    NativeIdentityCapability,
    VolumeIdentityCapability,
    MetadataCapability,
    LocationReachability,
}

public enum FileIdentityPolicyEvidenceRole
{
    Supporting,
    Conflicting,
    Recognition,
    Availability,
}

public enum RuntimeContextResolutionKind
{
    NoMatch,
    NoCandidates,
    NoCurrentFile,
    LegacySingleMatch,
    Ambiguous,
    IdentityResolved,
    IdentityConditional,
    IdentityAmbiguous,
    IdentityConflict,
    CachedIdentityPendingRevalidation,
    CurrentFileDifferentOrNew,
    InsufficientIdentityEvidence,
    EvidenceFailed,
    EvidenceUnavailable,
    EvidenceUnsupported,
    StrongObservationConflict,
    ContextMetadataBootstrapAdopted,
    ExplicitSessionResolved,
    RememberedResolved,
    RecoveryUnavailable,
    SavedContextMissing,
    SavedContextAmbiguous,
    SavedContextMalformed,
}

public enum ContextRecoveryValidationKind
{
    Valid,
    Stale,
    ActionNotPermitted,
}

/// <summary>
/// Every kind other than SelectExisting creates a new Context.
/// </summary>
public enum ContextRecoveryCommitKind
{
    SelectExisting,
    CreateNewContext,
}

public enum ContextRecoverySelectionScope
{
    Session,
    Remembered,
}

public enum CurrentWorkKind
{
    NoWork,
    AttachedContext,
    DetectedUnattached,
    RecoveryRequired,
}

public enum TemporaryResolutionPruneReason
{
    LegacyTargetInvalidated,
    IdentityChanged,
    ExplicitClear,
    Shutdown,
    TargetClosed,
    ProcessInstanceEnded,
}

public enum TargetLivenessState
{
    Unknown,
    Alive,
    Closed,
}
