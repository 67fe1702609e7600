namespace Renlato.Windows.Platform;

/// <summary>The 6-character session code (letters and numbers).</summary>
public static class AccessCode
{
    public const int Length = 6;

    /// <summary>What the code cells may hold: at most 6 upper-case letters and numbers.</summary>
    public static string Clean(string text) =>
        new(text.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).Take(Length).ToArray());

    /// <summary>The canonical code, or null when the text is not 6 letters and numbers.</summary>
    public static string? Normalize(string text)
    {
        // Unlike Clean, only outer whitespace is removed, so " ab12cd " gives "AB12CD" but
        // "ab-12cd" gives null rather than a shortened code.
        var code = text.Trim().ToUpperInvariant();
        return code.Length == Length && code.All(char.IsAsciiLetterOrDigit) ? code : null;
    }
}

/// <summary>The <c>renlato-playtest:</c> protocol link that opens the app with a code.</summary>
public static class AccessLink
{
    public const string Scheme = "renlato-playtest:";

    /// <summary>The code from <c>renlato-playtest:CODE</c>, <c>renlato-playtest://…/CODE</c> or a <c>code=</c> query, or null.</summary>
    public static string? CodeFromLink(string link)
    {
        if (!link.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        var rest = link[Scheme.Length..];
        var query = rest.IndexOf('?');
        if (query >= 0)
        {
            // A code= parameter wins over the path; [5..] skips the five characters of "code=".
            // Without such a parameter, the path is read after the query is cut off.
            var code = rest[(query + 1)..].Split('&').FirstOrDefault(p => p.StartsWith("code=", StringComparison.OrdinalIgnoreCase));
            if (code is not null) return AccessCode.Normalize(Uri.UnescapeDataString(code[5..]));
            rest = rest[..query];
        }
        return AccessCode.Normalize(rest.TrimEnd('/').Split('/')[^1]);
    }
}
