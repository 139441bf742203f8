/*
 * Records the note last used in one scope.
 */
namespace Roost.Core.Models;

public sealed class LastUsedStandaloneNote
{
    public const string GeneralScope = "general";

    public Guid? ContextId { get; set; }

    public Guid NoteId { get; set; }

    /// <summary>
    /// The scope is the context Guid in hyphenated "D" form, or "general" when ContextId is null.
    /// </summary>
    public string Scope => ContextId?.ToString("D") ?? GeneralScope;

    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
