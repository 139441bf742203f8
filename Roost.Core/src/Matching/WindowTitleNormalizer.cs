/*
 * Turns a window title into a comparison key: trims it, drops a single leading dirty-buffer
 * marker, collapses each whitespace run into one space and upper-cases the characters invariantly.
 */
using System.Text;

namespace Roost.Core.Matching;

public static class WindowTitleNormalizer
{
    private const char DirtyBufferIndicator = '●';

    public static string Normalize(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        var value = title.Trim();
        // Only one marker is removed; a second one stays in the result.
        if (value.Length > 0 && value[0] == DirtyBufferIndicator)
        {
            value = value[1..].TrimStart();
        }

        var normalized = new StringBuilder(value.Length);
        var pendingSpace = false;
        foreach (var character in value)
        {
            if (char.IsWhiteSpace(character))
            {
                // A space is only emitted before the next visible character, so leading and
                // trailing whitespace never appear; "● a\t  b " becomes "A B".
                pendingSpace = normalized.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                normalized.Append(' ');
            }

            normalized.Append(char.ToUpperInvariant(character));
            pendingSpace = false;
        }

        return normalized.ToString();
    }
}
