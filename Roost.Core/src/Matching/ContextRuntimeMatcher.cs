/*
 * Decides which stored contexts apply to a window. IsMatch tests one context's matchers against a
 * window candidate, and Resolve runs it over every context group and classifies the number of
 * distinct matching ids as none, single or ambiguous.
 */
using Roost.Core.Models;

namespace Roost.Core.Matching;

public static class ContextRuntimeMatcher
{
    public static bool IsMatch(
        IEnumerable<ContextMatcher> matchers,
        WindowContextCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(matchers);
        ArgumentNullException.ThrowIfNull(candidate);

        // Only the first required matcher of each kind counts; optional matchers and later
        // required matchers of the same kind are ignored, and a context lacking either kind never
        // matches.
        var executable = matchers.FirstOrDefault(item =>
            item.IsRequired && item.Kind == MatcherKind.ProcessExecutableName);
        var title = matchers.FirstOrDefault(item =>
            item.IsRequired && item.Kind == MatcherKind.NormalizedWindowTitle);

        // The executable name ignores case, but the title comparison is ordinal, so titles
        // differing only in case do not match.
        return executable is not null
            && title is not null
            && string.Equals(
                executable.Value,
                candidate.ProcessExecutableName,
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(title.Value, candidate.NormalizedWindowTitle, StringComparison.Ordinal);
    }

    public static ContextMatchResolution Resolve(
        IEnumerable<ContextMatcherGroup> contexts,
        WindowContextCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(contexts);
        ArgumentNullException.ThrowIfNull(candidate);

        // Distinct makes two matching groups that share one ContextId count once, so they resolve
        // to Single rather than Ambiguous.
        var matchingIds = contexts
            .Where(context => IsMatch(context.Matchers, candidate))
            .Select(context => context.ContextId)
            .Distinct()
            .ToArray();

        var kind = matchingIds.Length switch
        {
            0 => ContextMatchKind.None,
            1 => ContextMatchKind.Single,
            _ => ContextMatchKind.Ambiguous
        };

        return new ContextMatchResolution(kind, matchingIds);
    }
}

public sealed record ContextMatcherGroup(
    Guid ContextId,
    IReadOnlyList<ContextMatcher> Matchers);

public sealed record ContextMatchResolution(
    ContextMatchKind Kind,
    IReadOnlyList<Guid> MatchingContextIds)
{
    /// <summary>
    /// Null for both None and Ambiguous.
    /// </summary>
    public Guid? SingleContextId => Kind == ContextMatchKind.Single
        ? MatchingContextIds[0]
        : null;
}
