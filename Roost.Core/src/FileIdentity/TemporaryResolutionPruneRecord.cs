/*
 * Describes one removed session authorization: its key, context ID and removal reason.
 */
namespace Roost.Core.FileIdentity;

public sealed record TemporaryResolutionPruneRecord(
    TemporaryTargetKey Key, Guid ContextId, TemporaryResolutionPruneReason Reason);
