/*
 * ApiConfiguration accepts only fixed environment and authority pairs and derives the origin from
 * them. DeviceProof checks each request part and joins them into the exact ASCII bytes of a D2
 * proof. Build compares the target with CanonicalTarget's output, so callers must pass an already
 * canonical target.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Calmenex.PublicApi;

/// <summary>Environment-partitioned API origin; remote origins are HTTPS only.</summary>
public sealed record ApiConfiguration
{
    public string Environment { get; }
    public string Authority { get; }
    public Uri Origin { get; }

    public ApiConfiguration(string environment, string authority)
    {
        // Known remote authorities get https and sandbox localhost ports get http. Any other pair
        // throws before any property is set.
        Origin = environment == "prod" && authority == "api.game-service.example" || environment == "sandbox" && authority == "beta-api.game-service.example" ? new Uri("https://" + authority) : (environment == "sandbox" && (authority == "localhost:48080" || authority == "localhost:48082") ? new Uri("http://" + authority) : throw new ArgumentException("Unapproved deployment configuration"));
        Environment = environment;
        Authority = authority;
    }
}

/// <summary>Exact D2 proof ASCII; rejects noncanonical targets and control characters in the query.</summary>
public static class DeviceProof
{
    /// <summary>
    /// The second argument makes GetString throw on invalid UTF-8 rather than substitute
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    public static string Hash(ReadOnlySpan<byte> value) => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
    public static string Base64Url(ReadOnlySpan<byte> value) => Convert.ToBase64String(value, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// A 43-character unpadded base64url string encodes 32 bytes, so one "=" is appended before
    /// decoding. Re-encoding and comparing rejects strings whose last character carries nonzero
    /// unused bits.
    /// </summary>
    public static byte[] Nonce(string value) { if (!Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{43}\\z")) throw new FormatException("Nonce/token format"); var b = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "="); if (b.Length != 32 || Base64Url(b) != value) throw new FormatException("Noncanonical nonce/token"); return b; }
    public static string CanonicalTarget(string raw)
    {
        // This rejects spaces, control characters, non-ASCII characters and fragments.
        if (raw.Any(c => c <= 32 || c >= 127) || raw.Contains('#')) throw new FormatException("Target ASCII");
        var parts = raw.Split('?'); if (parts.Length > 2 || !Regex.IsMatch(parts[0], "\\A/[A-Za-z0-9_-]+(?:/[A-Za-z0-9_-]+)*\\z")) throw new FormatException("Path");
        // A target without a query is returned unchanged. A literal '+' is refused instead of
        // being read as a space.
        if (parts.Length == 1) return raw; if (parts[1].Length == 0 || parts[1].Contains('+')) throw new FormatException("Query"); var dict = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in parts[1].Split('&')) { var kv = pair.Split('='); if (kv.Length != 2) throw new FormatException("Query pair"); var k = Decode(kv[0]); var v = Decode(kv[1]); if (!Regex.IsMatch(k, "\\A[A-Za-z][A-Za-z0-9]*\\z") || !dict.TryAdd(k, v)) throw new FormatException("Duplicate/invalid query key"); }
        // For example, "/a?b=2&a=%31" becomes "/a?a=1&b=2". Keys are sorted ordinally and values
        // are re-escaped.
        return parts[0] + "?" + string.Join('&', dict.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))); // includes empty value
    }
    private static string Decode(string text)
    {
        var bytes = new List<byte>();
        // Each '%' needs two hex digits after it, and the decoded bytes are collected.
        for (var i = 0; i < text.Length; i++) if (text[i] == '%') { if (i + 2 >= text.Length || !byte.TryParse(text.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) throw new FormatException("Percent encoding"); bytes.Add(value); i += 2; } else bytes.Add(checked((byte)text[i]));
        // Decoded text is checked for control characters, so an encoded one such as "%0A" is also
        // caught.
        var s = Utf8.GetString(bytes.ToArray()); if (s.Any(char.IsControl)) throw new FormatException("Control in query"); return s;
    }
    public static byte[] Build(ApiConfiguration config, string method, string target, ReadOnlySpan<byte> body, string tokenHash, string deviceId, long timestamp, string nonce)
    {
        if ((method != "GET" && method != "POST" && method != "PUT" && method != "DELETE") || CanonicalTarget(target) != target || body.Length > 65536) throw new FormatException("Noncanonical request");
        // A tokenHash of "-" is accepted in place of a 64-character lowercase hex hash.
        if (tokenHash != "-" && !Regex.IsMatch(tokenHash, "\\A[0-9a-f]{64}\\z") || !Regex.IsMatch(deviceId, "\\A[0-9a-f]{64}\\z") || timestamp <= 0) throw new FormatException("Proof fields");
        // The call is only a check and its decoded bytes are discarded.
        Nonce(nonce);
        // Ten fields are joined with newlines and the text ends with a newline. The body is
        // included as its lowercase hex SHA-256 hash.
        var text = string.Join('\n', new string[] { "EVP-D2", config.Environment, config.Authority, method, target, Hash(body), tokenHash, deviceId, timestamp.ToString(CultureInfo.InvariantCulture), nonce }) + "\n";
        return System.Text.Encoding.ASCII.GetBytes(text);
    }
}
