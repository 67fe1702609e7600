namespace Renlato.Windows.Platform;

/// <summary>One run of consent text, bold or plain.</summary>
public sealed record BoldPiece(string Text, bool Bold);

/// <summary>The server's consent-checkbox text marks bold runs with <c>**</c>.</summary>
public static class BoldMarkup
{
    const string Marker = "**";

    public static IEnumerable<BoldPiece> Parse(string text)
    {
        // Paired markers give an odd number of parts, and every odd index falls between markers:
        // "a **b** c" splits to "a ", "b", " c".
        var parts = text.Split(Marker);
        // An unpaired last marker is plain text.
        if (parts.Length % 2 == 0) parts = [.. parts[..^2], parts[^2] + Marker + parts[^1]];
        for (var i = 0; i < parts.Length; i++)
            if (parts[i].Length > 0) yield return new BoldPiece(parts[i], i % 2 == 1);
    }

    public static string Plain(string text) => string.Concat(Parse(text).Select(p => p.Text));
}
