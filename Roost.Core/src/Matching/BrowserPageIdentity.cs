using System;

namespace Roost.Core.Matching;

/// <summary>
/// Conventions for the synthetic *page identity* of a browser-surfaced waiting tab — the
/// browser-side sibling of <see cref="IosRequestIdentity"/>.
///
/// <para>Form: <c>url:&lt;queryless-url&gt;</c>, optionally carrying a trailing
/// query-row marker <c>?~</c>.</para>
/// </summary>
public static class BrowserPageIdentity
{
    /// <summary>Namespace prefix for a browser page identity.</summary>
    public const string Prefix = "url:";

    /// <summary>The query-row marker, appended after the stable URL.</summary>
    public const string QueryMarker = "?~";

    /// <summary>True when <paramref name="value"/> is a synthetic <c>url:&lt;stable-url&gt;</c> page identity.</summary>
    public static bool IsPageIdentity(string value) =>
        value != null && value.StartsWith(Prefix, StringComparison.Ordinal) && value.Length > Prefix.Length;

    /// <summary>
    /// Converts a page identity to its human-facing display form by stripping the <c>url:</c>
    /// namespace and any <c>?~</c> query-row marker along with everything after it.
    /// An idempotent pass-through for any value that is not a page identity (e.g. a tty name),
    /// so callers can apply it unconditionally.
    /// </summary>
    public static string ToDisplay(string value)
    {
        // A bare "url:" with nothing after the prefix is not an identity and comes back unchanged,
        // as do null and any value without the prefix.
        if (!IsPageIdentity(value))
        {
            return value;
        }

        var stable = value[Prefix.Length..];
        // Only the first "?~" marks the cut, so "url:a?~b?~c" displays as "a". A plain "?" is
        // kept, because the identity holds the queryless URL and a lone "?" belongs to it.
        var markerAt = stable.IndexOf(QueryMarker, StringComparison.Ordinal);
        // A marker right after the prefix yields an empty display string.
        return markerAt >= 0 ? stable[..markerAt] : stable;
    }
}
