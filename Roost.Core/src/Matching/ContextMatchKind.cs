namespace Roost.Core.Matching;

/// <summary>
/// How many contexts matched a window: none, exactly one, or more than one.
/// </summary>
public enum ContextMatchKind
{
    None,
    Single,
    Ambiguous,
}
