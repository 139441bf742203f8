/*
 * Links a context to an item at an outside provider by provider, kind, id and optional path, and
 * keeps optional identity evidence as a version number plus JSON text along with the outcome of
 * the last verification and relink.
 */
namespace Roost.Core.Models;

public sealed class ExternalContextLink
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ContextId { get; set; }

    public string Provider { get; set; } = string.Empty;

    public string ExternalKind { get; set; } = string.Empty;

    public string ExternalId { get; set; } = string.Empty;

    public string? ExternalPath { get; set; }

    public int? IdentityEvidenceVersion { get; set; }

    public string? IdentityEvidenceJson { get; set; }

    public DateTimeOffset? LastVerifiedUtc { get; set; }

    public string? LastResolutionKind { get; set; }

    public string? LastResolutionReason { get; set; }

    public DateTimeOffset? LastRelinkUtc { get; set; }

    /// <summary>
    /// This is not nullable, so it stays false until set, even while LastRelinkUtc is null.
    /// </summary>
    public bool LastRelinkWasForced { get; set; }

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
