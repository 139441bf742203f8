/*
 * Declares the enumerations that the note, workspace and context models use for content format,
 * lifecycle, presentation, spellcheck, theme, context kind and window matcher kind.
 */
namespace Roost.Core.Models;

public enum NoteContentFormat
{
    PlainText,
    RichText,
}

public enum NoteFormatMode
{
    Plain,
    Rich,
}

public enum NoteLifecycleState
{
    Active,
    Archived,
    Trashed,
}

public enum NoteRelationType
{
    /// <summary>
    /// Subnote is the only relation type declared here.
    /// </summary>
    Subnote,
}

public enum NoteVersionReason
{
    Manual,
    Automatic,
}

public enum NotePresentationMode
{
    Standard,
    Floating,
}

public enum ScreenAnchor
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

public enum NoteSpellcheckMode
{
    Default,
    Enabled,
    Disabled,
}

public enum WorkspaceTheme
{
    System,
    Light,
    Dark,
}

public enum ContextKind
{
    Manual,
    File,
}

public enum MatcherKind
{
    ProcessExecutableName,
    NormalizedWindowTitle,
}
