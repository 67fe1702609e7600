/*
 * Parses Steam's key/value text format with one forward-only tokenizer. LibraryPaths and AppState
 * each open a named root object, walk its keys and call Finish, so any trailing content is
 * rejected; Number then converts a field taken from AppState's dictionary. Every structural, size,
 * token-count or nesting failure is thrown as a SteamDiscoveryException carrying a SteamIssue. The
 * Reader keeps its position and token count as shared state, so its methods must be called in
 * document order.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace Renlato.Windows.Steam;

/// <summary>Parses only the Steam metadata markup needed by the integration.</summary>
public static class SteamVdf
{
    /// <summary>Maximum accepted metadata bytes.</summary>
    public const int MaximumBytes = 1024 * 1024;

    /// <summary>Maximum configured libraries.</summary>
    public const int MaximumLibraries = 32;

    /// <summary>
    /// Only values of these keys are kept by AppState, matched case-insensitively; all other values
    /// are skipped without building strings.
    /// </summary>
    private static readonly HashSet<string> ManifestFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "appid","StateFlags","installdir","BytesToDownload","BytesDownloaded","BytesToStage","BytesStaged",
    };

    /// <summary>Returns raw configured Steam library folder paths without opening them.</summary>
    public static IReadOnlyList<string> LibraryPaths(string text, CancellationToken cancellationToken = default)
    {
        var reader = new Reader(text, cancellationToken);
        reader.Root("libraryfolders");
        var paths = new List<string>();
        var indexes = new HashSet<uint>();
        while (!reader.EndObject())
        {
            string key = reader.Word();
            // An empty key passes this check, then fails uint.TryParse below and is rejected.
            if (!key.All(char.IsAsciiDigit))
            {
                reader.SkipValue();
                continue;
            }
            // Leading zeros are rejected so that "1" and "01" cannot name the same library, and a
            // single "0" is allowed; a repeated index is also rejected.
            if (key.Length > 1 && key[0] == '0' || !uint.TryParse(key, out uint index) || !indexes.Add(index))
                reader.Invalid(SteamIssue.MalformedMetadata);
            // The check runs before adding, so 32 libraries are accepted and a 33rd throws.
            if (paths.Count >= MaximumLibraries)
                reader.Invalid(SteamIssue.MetadataTooLarge);
            // A numeric key may map straight to a path word instead of to an object.
            if (!reader.BeginObject())
            {
                paths.Add(reader.Word());
                continue;
            }
            string? path = null;
            while (!reader.EndObject())
            {
                string field = reader.Word();
                if (field.Equals("path", StringComparison.OrdinalIgnoreCase))
                {
                    // A second path key in the same object is malformed rather than overriding the
                    // first.
                    if (path is not null) reader.Invalid(SteamIssue.MalformedMetadata);
                    path = reader.Word();
                }
                else reader.SkipValue();
            }
            if (path is null) reader.Invalid(SteamIssue.MalformedMetadata);
            paths.Add(path!);
        }
        reader.Finish();
        return paths;
    }

    /// <summary>Returns manifest fields from the single AppState object.</summary>
    public static IReadOnlyDictionary<string,string> AppState(string text, CancellationToken cancellationToken = default)
    {
        var reader = new Reader(text, cancellationToken);
        reader.Root("AppState");
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        while (!reader.EndObject())
        {
            string key = reader.Word();
            // Every key counts toward duplicates, including the skipped ones, and case is ignored,
            // so "AppID" and "appid" conflict.
            if (!keys.Add(key)) reader.Invalid(SteamIssue.MalformedMetadata);
            // A kept field must hold a word, because Word throws on an object.
            if (ManifestFields.Contains(key)) values.Add(key, reader.Word());
            else reader.SkipValue();
        }
        reader.Finish();
        return values;
    }

    /// <summary>Reads a validated unsigned metadata number.</summary>
    public static ulong Number(IReadOnlyDictionary<string,string> fields, string key)
    {
        // A missing, empty or signed value, or one above ulong.MaxValue such as
        // "18446744073709551616", is rejected.
        if (!fields.TryGetValue(key, out string? text) || text.Length == 0 || text.Any(c => !char.IsAsciiDigit(c)) ||
            !ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong value))
            throw new SteamDiscoveryException(SteamIssue.MalformedMetadata);
        return value;
    }

    private enum Kind { Word, Open, Close, Eof }
    private sealed class Reader(string text, CancellationToken cancellation)
    {
        /// <summary>
        /// The size limit is checked against the character count, and a leading byte-order mark is
        /// skipped.
        /// </summary>
        private int _position = text.Length > MaximumBytes
            ? throw new SteamDiscoveryException(SteamIssue.MetadataTooLarge)
            : text.Length > 0 && text[0] == '\uFEFF' ? 1 : 0;
        private int _tokens;
        private const int MaximumLength = 4096;
        public void Invalid(SteamIssue issue = SteamIssue.MalformedMetadata) => throw new SteamDiscoveryException(issue);
        public void Root(string name)
        {
            if (!Word().Equals(name, StringComparison.OrdinalIgnoreCase) || !BeginObject()) Invalid();
        }
        public string Word()
        {
            (Kind kind, string? word) = Next(true);
            if (kind != Kind.Word) Invalid();
            return word!;
        }
        public bool BeginObject()
        {
            White();
            // On anything other than '{' the position stays where it is, so the caller can read a
            // word instead.
            if (_position >= text.Length || text[_position] != '{') return false;
            Next(false);
            return true;
        }
        public bool EndObject()
        {
            White();
            // End of text here means an object was never closed.
            if (_position >= text.Length) Invalid();
            if (text[_position] != '}') return false;
            Next(false);
            return true;
        }
        public void Finish() { if (Next(false).Kind != Kind.Eof) Invalid(); }
        public void SkipValue(int depth = 0)
        {
            // Each nested object raises depth by one, so more than 16 levels inside the skipped
            // value throws.
            if (depth > 16) Invalid(SteamIssue.MetadataTooLarge);
            Kind kind = Next(false).Kind;
            if (kind == Kind.Word) return;
            if (kind != Kind.Open) Invalid();
            while (!EndObject())
            {
                // Keys inside a skipped object are tokenized with retain false, so no strings are
                // built.
                if (Next(false).Kind != Kind.Word) Invalid();
                SkipValue(depth + 1);
            }
        }
        private void White()
        {
            while (_position < text.Length)
            {
                cancellation.ThrowIfCancellationRequested();
                if (char.IsWhiteSpace(text[_position])) { _position++; continue; }
                // Text from "//" up to the newline counts as whitespace, but a lone '/' ends the
                // whitespace and starts a word.
                if (text[_position] != '/' || _position + 1 >= text.Length || text[_position + 1] != '/') break;
                while (_position < text.Length && text[_position] != '\n') _position++;
            }
        }
        private (Kind Kind, string? Word) Next(bool retain)
        {
            White();
            // Every call counts, including calls that only find end of text.
            if (++_tokens > 100_000) Invalid(SteamIssue.MetadataTooLarge);
            if (_position == text.Length) return (Kind.Eof, null);
            char character = text[_position++];
            if (character < ' ') Invalid();
            if (character == '{') return (Kind.Open, null);
            if (character == '}') return (Kind.Close, null);
            bool quoted = character == '"';
            StringBuilder? word = retain ? new() : null;
            int length = 0;
            // An unquoted word keeps its first character, while a quoted word drops its opening
            // quote.
            if (!quoted) { word?.Append(character); length++; }
            while (_position < text.Length)
            {
                cancellation.ThrowIfCancellationRequested();
                character = text[_position];
                if (quoted && character == '"') { _position++; return (Kind.Word, word?.ToString()); }
                // The delimiter is left unconsumed so the next call sees the brace.
                if (!quoted && (char.IsWhiteSpace(character) || character is '{' or '}')) return (Kind.Word, word?.ToString());
                if (character < ' ') Invalid();
                _position++;
                // Only \" and \\ collapse to one character; a backslash before any other character
                // stays in the word.
                if (quoted && character == '\\' && _position < text.Length && text[_position] is '"' or '\\')
                    character = text[_position++];
                word?.Append(character);
                // Length counts decoded characters, so "a\\b" in the text has length 3.
                if (++length > MaximumLength) Invalid(SteamIssue.MetadataTooLarge);
            }
            // A quoted word cut off by end of text is invalid, while an unquoted word may end
            // there.
            if (quoted) Invalid();
            return (Kind.Word, word?.ToString());
        }
    }
}
