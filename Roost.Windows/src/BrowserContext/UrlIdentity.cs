/*
 * Turns a browser address into a canonical string, then into a storage key. Normalize sends drive
 * paths and listed non-web schemes to scheme-prefixed forms, and sends web addresses through
 * NormalizeAuthority, NormalizeQuery and DecodeSafe. ToStorageIdentity expects Normalize's output:
 * it gives null for non-web forms and replaces any query with a short hash. The only shared state
 * is read-only lookup tables.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Roost.Core.Matching;

namespace Roost.Windows.BrowserContext;

public static class UrlIdentity
{
    /// <summary>
    /// Normalize keeps these schemes as a prefix, and ToStorageIdentity gives no identity for them.
    /// </summary>
    private static readonly HashSet<string> NonWebSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "file","chrome","edge","about","data","view-source","chrome-extension",
        "chrome-untrusted","devtools","blob","javascript","ftp","ws","wss",
        "brave","opera","vivaldi","mailto"
    };

    /// <summary>
    /// NormalizeQuery drops these keys, compared case-insensitively, along with any key that starts
    /// with utm_.
    /// </summary>
    private static readonly HashSet<string> TrackingParameters = new(StringComparer.OrdinalIgnoreCase)
    {
        "fbclid","gclid","gbraid","wbraid","dclid","msclkid","yclid","igshid",
        "mc_cid","mc_eid","_ga","_gl","_hsenc","_hsmi","mkt_tok","vero_id",
        "oly_enc_id","oly_anon_id","s_cid"
    };

    private static readonly IdnMapping Idn = new() { AllowUnassigned = true };

    public static string? Normalize(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return null;
        var value = address.Trim();
        if (value.Any(char.IsControl))
            return null;

        if (value.Length >= 3 && char.IsAsciiLetter(value[0]) && value[1] == ':' && (value[2] == '/' || value[2] == '\\'))
            return $"file:///{char.ToLowerInvariant(value[0])}:{DecodeSafe(value[2..].Replace('\\', '/')).ToLowerInvariant()}";

        var colon = value.IndexOf(':');
        // Only schemes in NonWebSchemes take this branch. Others, such as localhost:3000, are
        // parsed below as a host and port.
        if (colon > 0 && value[..colon].All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.') && NonWebSchemes.Contains(value[..colon]))
        {
            var scheme = value[..colon].ToLowerInvariant();
            if (scheme == "file") return NormalizeFileUrl(value[(colon + 1)..]);
            if (scheme == "data") return scheme + ":" + value[(colon + 1)..];
            return scheme + ":" + StripFragment(value[(colon + 1)..]);
        }

        var body = value;
        foreach (var prefix in new[] { "https://", "http://" })
            if (body.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { body = body[prefix.Length..]; break; }

        var boundary = body.IndexOfAny(['/', '?', '#']);
        string authority = boundary < 0 ? body : body[..boundary];
        string rest = boundary < 0 ? string.Empty : body[boundary..];
        var host = NormalizeAuthority(authority);
        if (host is null) return null;

        string fragment = string.Empty;
        var fragmentIndex = rest.IndexOf('#');
        if (fragmentIndex >= 0)
        {
            var raw = rest[(fragmentIndex + 1)..];
            // Only route-like fragments (#/ or #!/) are kept, so a plain anchor such as #top is
            // dropped.
            if (raw.StartsWith('/') || raw.StartsWith("!/", StringComparison.Ordinal))
                fragment = "#" + DecodeSafe(raw);
            rest = rest[..fragmentIndex];
        }

        string query = string.Empty;
        var queryIndex = rest.IndexOf('?');
        string path = queryIndex < 0 ? rest : rest[..queryIndex];
        if (queryIndex >= 0) query = NormalizeQuery(rest[(queryIndex + 1)..]);
        path = DecodeSafe(path);
        if (path == "/") path = string.Empty;
        return host + path + (query.Length > 0 ? "?" + query : string.Empty) + fragment;
    }

    public static string? ToStorageIdentity(string? canonical)
    {
        if (string.IsNullOrEmpty(canonical)) return null;
        var colon = canonical.IndexOf(':');
        // Canonical non-web forms begin with a listed scheme and get no identity. In a web form
        // the first colon marks a port, as in example.com:8080, whose host is not a listed scheme.
        if (colon > 0 && NonWebSchemes.Contains(canonical[..colon]) && !canonical.StartsWith("localhost", StringComparison.Ordinal))
            return null;
        var queryIndex = canonical.IndexOf('?');
        if (queryIndex < 0) return BrowserPageIdentity.Prefix + canonical;
        var query = canonical[queryIndex..];
        // The whole tail from ?, fragment included, is hashed with SHA-256 and cut to 16 lowercase
        // hex characters. So example.com/a?id=1 becomes Prefix, then example.com/a, then
        // QueryMarker, then those characters.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(query)))[..16].ToLowerInvariant();
        return BrowserPageIdentity.Prefix + canonical[..queryIndex] + BrowserPageIdentity.QueryMarker + digest;
    }

    private static string? NormalizeAuthority(string authority)
    {
        if (authority.Length == 0 || authority.Contains(' ') || authority.Contains('@')) return null;
        var host = authority;
        var port = string.Empty;
        // Bracketed authorities skip port splitting. Otherwise the last colon marks the port,
        // which must be all digits.
        if (!authority.StartsWith('['))
        {
            var portIndex = authority.LastIndexOf(':');
            if (portIndex >= 0)
            {
                var raw = authority[(portIndex + 1)..];
                if (raw.Length == 0 || !raw.All(char.IsAsciiDigit)) return null;
                host = authority[..portIndex];
                // Ports 80 and 443 are dropped whatever the scheme was, because the scheme is
                // already gone.
                port = raw is "80" or "443" ? string.Empty : ":" + raw;
            }
        }
        if (host.Length == 0) return null;
        var lowered = host.ToLowerInvariant();
        if (lowered.StartsWith("www.", StringComparison.Ordinal) && lowered.Length > 4) lowered = lowered[4..];
        // Converting to ASCII and back maps punycode and Unicode spellings to one NFC form, and
        // names that IdnMapping rejects yield null.
        try { lowered = Idn.GetUnicode(Idn.GetAscii(lowered)).Normalize(NormalizationForm.FormC); }
        catch (ArgumentException) { return null; }
        // Single-label hosts other than localhost, such as foo, are rejected.
        if (lowered != "localhost" && !lowered.Contains('.') && !lowered.StartsWith('[') && !lowered.EndsWith(".localhost", StringComparison.Ordinal))
            return null;
        if (lowered.Any(char.IsWhiteSpace)) return null;
        return lowered + port;
    }

    private static string NormalizeQuery(string query)
    {
        var accepted = new List<string>();
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The key is the part before the first =, decoded so that escaped keys still match the
            // lists.
            var key = DecodeSafe(pair.Split('=', 2)[0]);
            if (key.StartsWith("utm_", StringComparison.OrdinalIgnoreCase) || TrackingParameters.Contains(key))
                continue;
            accepted.Add(DecodeSafe(pair));
        }
        return string.Join('&', accepted);
    }

    private static string StripFragment(string value)
    {
        var index = value.IndexOf('#');
        return index < 0 ? value : value[..index];
    }

    private static string NormalizeFileUrl(string rest)
    {
        var normalized = StripFragment(rest).TrimStart('/');
        normalized = DecodeSafe(normalized.Replace('\\', '/'));
        return "file:///" + normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Decodes runs of %XX escapes as UTF-8 but keeps structural characters escaped, so decoding
    /// never changes how the address splits into path, query and parameters.
    /// </summary>
    private static string DecodeSafe(string value)
    {
        if (!value.Contains('%')) return value;
        var output = new StringBuilder(value.Length);
        var bytes = new List<byte>();
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] is not '%' || index + 2 >= value.Length || !Uri.IsHexDigit(value[index + 1]) || !Uri.IsHexDigit(value[index + 2]))
            { output.Append(value[index]); continue; }

            bytes.Clear();
            int start = index;
            while (start + 2 < value.Length && value[start] == '%' && Uri.IsHexDigit(value[start + 1]) && Uri.IsHexDigit(value[start + 2]))
            {
                bytes.Add(Convert.ToByte(value.Substring(start + 1, 2), 16));
                start += 3;
            }
            var decoded = DecodeUtf8(bytes, out var used);
            if (used > 0)
            {
                foreach (var character in decoded)
                    output.Append(IsStructural(character) ? Uri.HexEscape(character).ToUpperInvariant() : character.ToString());
                // This skips three characters per decoded byte, less one for the loop increment.
                // For %41%FF only A decodes (used 1), and the else branch then copies %FF
                // verbatim.
                index += used * 3 - 1;
            }
            else
            {
                output.Append(value, index, 3);
                index += 2;
            }
        }
        return output.ToString();
    }

    private static bool IsStructural(char c) => c is '#' or '%' or '&' or '+' or '/' or '=' or '?' || char.IsControl(c);

    private static string DecodeUtf8(List<byte> bytes, out int used)
    {
        // The encoder throws on invalid bytes, so the loop finds the longest prefix that decodes,
        // and used is 0 when no prefix does.
        var encoding = new UTF8Encoding(false, true);
        for (used = bytes.Count; used > 0; used--)
        {
            try { return encoding.GetString(bytes.GetRange(0, used).ToArray()); }
            catch (ArgumentException) { }
        }
        return string.Empty;
    }
}
