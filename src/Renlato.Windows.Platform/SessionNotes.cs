namespace Renlato.Windows.Platform;

/// <summary>Complete questionnaire response envelope; every answer is mandatory and the comment is optional.</summary>
public static class SessionNotes
{
    /// <summary>Exact keys and inclusive ranges.</summary>
    public static IReadOnlyDictionary<string, (int Minimum, int Maximum)> Questions { get; } = new Dictionary<string, (int, int)>
    {
        ["game_score"] = (0, 10), ["recommend"] = (0, 10), ["fun"] = (1, 5), ["understand"] = (1, 5),
        ["visual"] = (1, 5), ["pace"] = (1, 5), ["keep_playing"] = (1, 5),
    };

    /// <summary>Rejects incomplete or out-of-range submissions before any network request.</summary>
    public static void Validate(IReadOnlyDictionary<string, int> answers, string? comment)
    {
        // With every required key present, equal counts rule out extra keys. A null comment
        // passes; length counts Unicode scalar values, so a surrogate pair counts once.
        if (answers.Count != Questions.Count || Questions.Any(q => !answers.TryGetValue(q.Key, out var value) || value < q.Value.Minimum || value > q.Value.Maximum) || comment?.EnumerateRunes().Count() > 1000)
            throw new PlatformException("invalid_request", 0);
    }
}
