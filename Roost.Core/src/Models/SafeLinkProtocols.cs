/*
 * Accepts blank link targets and absolute URIs whose scheme is http, https or mailto.
 */
using System;

namespace Roost.Core.Models;

public static class SafeLinkProtocols
{
    public static bool IsSafe(string? target)
        => string.IsNullOrWhiteSpace(target)
            || Uri.TryCreate(target, UriKind.Absolute, out var uri)
                && uri.Scheme is "http" or "https" or "mailto";
}
