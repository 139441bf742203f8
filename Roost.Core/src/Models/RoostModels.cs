using System;

namespace Roost.Core.Models;

/// <summary>
/// A Context is a lightweight user-defined area that organizes notes.
/// It may represent a project, client, role, area of responsibility,
/// or any other organizational category defined by the user.
/// </summary>
public sealed class RoostContext
{
    /// <summary>Gets or sets the stable unique identifier.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Gets or sets the user-facing display name.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Gets or sets the utc creation timestamp.</summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Gets or sets the utc updated timestamp.</summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Gets or sets the kind.</summary>
    public ContextKind Kind { get; set; }
}

/// <summary>
/// A single note. Text holds the plain-text form. When FormattedContent is set, ContentFormat says
/// how to read it, and for structured content it is the JSON written by
/// RichTextDocumentCodec.Serialize. ContextId is null for a note that belongs to no context.
/// SortOrder is null when no explicit position has been set. AutoShowWithContext defaults to true,
/// so new notes appear whenever their context is shown unless this is turned off. ArchivedUtc and
/// TrashedUtc are nullable and sit alongside LifecycleState. The external file fingerprint is
/// stored next to its path, so a changed file can be detected by comparing the two. Creation and
/// update timestamps default to the current UTC time when the object is constructed. Deserialized
/// or loaded values overwrite them, so the defaults only stand for freshly created notes.
/// </summary>
public sealed class RoostNote
{
    /// <summary>Gets or sets the stable unique identifier.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Gets or sets the parent context relationship.</summary>
    public Guid? ContextId { get; set; }

    /// <summary>Gets or sets the plain text content.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>Gets or sets the title.</summary>
    public string? Title { get; set; }

    /// <summary>Gets or sets the sort order.</summary>
    public int? SortOrder { get; set; }
    /// <summary>Gets or sets a value indicating whether always on top.</summary>
    public bool AlwaysOnTop { get; set; }
    /// <summary>Gets or sets a value indicating whether auto show with context.</summary>
    public bool AutoShowWithContext { get; set; } = true;

    /// <summary>Gets or sets the utc creation timestamp.</summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Gets or sets the utc updated timestamp.</summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Gets or sets the content format.</summary>
    public NoteContentFormat ContentFormat { get; set; }

    /// <summary>Gets or sets the formatted content.</summary>
    public string? FormattedContent { get; set; }

    /// <summary>Gets or sets the note format.</summary>
    public NoteFormatMode NoteFormat { get; set; }

    /// <summary>Gets or sets the external file path.</summary>
    public string? ExternalFilePath { get; set; }

    /// <summary>Gets or sets the external file fingerprint.</summary>
    public string? ExternalFileFingerprint { get; set; }

    /// <summary>Gets or sets the lifecycle state.</summary>
    public NoteLifecycleState LifecycleState { get; set; }

    /// <summary>Gets or sets the utc archived timestamp.</summary>
    public DateTimeOffset? ArchivedUtc { get; set; }

    /// <summary>Gets or sets the utc trashed timestamp.</summary>
    public DateTimeOffset? TrashedUtc { get; set; }
}

/// <summary>
/// Records a durable containment relationship between two notes.
/// </summary>
public sealed class NoteRelation
{
    /// <summary>Gets or sets the parent note relationship.</summary>
    public Guid ParentNoteId { get; set; }

    /// <summary>Gets or sets the child note identifier.</summary>
    public Guid ChildNoteId { get; set; }

    /// <summary>Gets or sets the relation type.</summary>
    public NoteRelationType RelationType { get; set; }

    /// <summary>Gets or sets the sort order.</summary>
    public int SortOrder { get; set; }

    /// <summary>Gets or sets the utc creation timestamp.</summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Records that an asset is embedded in a note at a stable block position.
/// </summary>
public sealed class NoteAssetReference
{
    /// <summary>Gets or sets the note identifier.</summary>
    public Guid NoteId { get; set; }

    /// <summary>Gets or sets the asset identifier.</summary>
    public Guid AssetId { get; set; }

    /// <summary>Gets or sets the block identifier.</summary>
    public string BlockId { get; set; } = string.Empty;

    /// <summary>Gets or sets the sort order.</summary>
    public int SortOrder { get; set; }
}

/// <summary>
/// An immutable historical snapshot of a note at a specific moment in time.
/// </summary>
public sealed class NoteVersion
{
    /// <summary>Gets or sets the stable unique identifier.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Gets or sets the note identifier.</summary>
    public Guid NoteId { get; set; }

    /// <summary>Gets or sets the plain text snapshot.</summary>
    public string TextProjection { get; set; } = string.Empty;

    /// <summary>Gets or sets the utc creation timestamp.</summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Gets or sets the reason.</summary>
    public NoteVersionReason Reason { get; set; }

    /// <summary>Gets or sets the display label.</summary>
    public string? Label { get; set; }

    /// <summary>Gets or sets the content format.</summary>
    public NoteContentFormat ContentFormat { get; set; }

    /// <summary>Gets or sets the formatted content.</summary>
    public string? FormattedContent { get; set; }
}


/// <summary>
/// Latest durable draft snapshot of a note.
/// </summary>
public sealed class NoteRecovery
{
    /// <summary>Gets or sets the note identifier.</summary>
    public Guid NoteId { get; set; }

    /// <summary>Gets or sets the plain text snapshot.</summary>
    public string TextProjection { get; set; } = string.Empty;

    /// <summary>Gets or sets the utc updated timestamp.</summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Gets or sets the content format.</summary>
    public NoteContentFormat ContentFormat { get; set; }

    /// <summary>Gets or sets the formatted content.</summary>
    public string? FormattedContent { get; set; }
}
