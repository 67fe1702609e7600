namespace Renlato.Windows.Platform;

/// <summary>What the player is told about the sound of the recordings about to be sent, as Strings keys:
/// nothing when the game was heard, otherwise the missing game sound and the microphone's state.</summary>
public sealed class AudioNotice
{
    AudioNotice(IReadOnlyList<string> keys) => Keys = keys;

    public static AudioNotice None { get; } = new([]);

    public IReadOnlyList<string> Keys { get; }

    public static AudioNotice From(IReadOnlyList<LocalRecording> pending)
    {
        // A recording counts as silent unless it has an encoded track from selected_process_tree.
        // A game track in any other state still counts as silent.
        var silentGame = pending.Where(r => !r.Document.AudioTracks.Any(t => t.Source == "selected_process_tree" && t.Status == "encoded")).ToList();
        if (silentGame.Count == 0) return None;
        var microphones = silentGame.SelectMany(r => r.Document.AudioTracks).Where(t => t.Source == "microphone").ToList();
        // The mic is heard if any silent recording has an encoded microphone track, silent if
        // there are microphone tracks but none is encoded, and off when there are none.
        var mic = microphones.Any(t => t.Status == "encoded") ? MicStatus.Heard : microphones.Count > 0 ? MicStatus.Silent : MicStatus.Off;
        return new(["send_audio_game", mic switch
        {
            MicStatus.Heard => "send_audio_mic_heard",
            MicStatus.Silent => "send_audio_mic_silent",
            _ => "send_audio_mic_off",
        }]);
    }
}
