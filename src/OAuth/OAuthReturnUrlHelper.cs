/*
 * Turns a post-login return value into a relative, same-site path, or gives the fallback when the
 * value is blank, longer than 512 characters, or could point somewhere else.
 */
namespace ObsaDex.OAuth;

public static class OAuthReturnUrlHelper
{
    private const int MaxLength = 512;
    private const string DefaultReturn = "Index.html";

    public static string Normalize(string? raw, string fallback = DefaultReturn)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;

        var t = raw.Trim();
        if (t.Length > MaxLength)
            return fallback;

        if (Uri.TryCreate(t, UriKind.Absolute, out var abs))
        {
            if (abs.Scheme != Uri.UriSchemeHttp && abs.Scheme != Uri.UriSchemeHttps)
                return fallback;
            var pq = abs.PathAndQuery;
            if (string.IsNullOrEmpty(pq) || pq == "/")
                return fallback;
            t = pq.TrimStart('/');
        }

        // Rejects protocol-relative "//" (also once backslashes become slashes), parent-directory
        // "..", embedded schemes, UNC-style "\\\\" and drive letters such as "C:".
        if (t.Replace('\\', '/').StartsWith("//", StringComparison.Ordinal))
            return fallback;
        if (t.Contains("..", StringComparison.Ordinal))
            return fallback;
        if (t.Contains("://", StringComparison.Ordinal))
            return fallback;
        if (t.Contains("\\\\", StringComparison.Ordinal))
            return fallback;
        // A colon in the second position rejects drive-style values such as "C:" before they reach
        // the result.
        if (t.Length >= 2 && t[1] == ':')
            return fallback;

        return t.Replace('\\', '/');
    }
}
