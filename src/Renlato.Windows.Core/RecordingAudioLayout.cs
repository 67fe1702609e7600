namespace Renlato.Windows.Core;

/// <summary>Chooses the audio tracks muxed into recording.mp4: the microphone first, then the game when it was captured; without a microphone track, the game alone when usable.</summary>
public static class RecordingAudioLayout
{
    public const string Microphone = "microphone", Game = "game";

    /// <summary>Returns the m4a files to mux, in order, with the layout to record; throws <see cref="InvalidDataException"/> when no layout can be made.</summary>
    public static (IReadOnlyList<string> Sources, FinalizedAudioDocument FinalizedAudio) Select(IReadOnlyList<AudioTrackDocument> tracks)
    {
        AudioTrackDocument? microphone = null, game = null;
        foreach (var track in tracks)
        {
            switch (track.Source)
            {
                case "microphone" when microphone is null && track.File == "recording.mic.m4a": microphone = track; break;
                case "selected_process_tree" when game is null && track.File == "recording.game.m4a": game = track; break;
                default: throw new InvalidDataException($"Unexpected audio track '{track.Source}' ({track.File}).");
            }
        }
        if (microphone is null && game is not null)
            return game.Status is "encoded" or "silent" ? ([game.File], new([Game])) : ([], new([], game.Status));
        if (microphone is not { Status: "encoded" or "silent" or "no_samples" })
            throw new InvalidDataException("No usable microphone track.");
        if (game is { Status: "encoded" or "silent" })
            return ([microphone.File, game.File], new([Microphone, Game]));
        return ([microphone.File], new([Microphone], game?.Status ?? "not_captured"));
    }
}
