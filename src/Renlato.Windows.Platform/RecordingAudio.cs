/*
 * Builds the audio manifest for a completed session, or returns null when the session is
 * unfinished, has no tracks, or its tracks fit no accepted layout. Finalized audio yields schema
 * 1, with one AAC track per source. Otherwise schema 2 describes a single AAC track that lists its
 * sources.
 */
using System.Text.Json.Nodes;

namespace Renlato.Windows.Platform;

public static class RecordingAudio
{
    public static JsonObject? Manifest(Renlato.Windows.Core.SessionDocument document)
    {
        if (document.Status != Renlato.Windows.Core.SessionDocumentStatus.Completed
            || document.AudioTracks.Count == 0) return null;
        if (document.FinalizedAudio is { } finalizedAudio)
        {
            (IReadOnlyList<string> Sources, Renlato.Windows.Core.FinalizedAudioDocument FinalizedAudio) expected;
            // If RecordingAudioLayout.Select throws InvalidDataException, the tracks have no valid
            // layout and the manifest is null.
            try { expected = Renlato.Windows.Core.RecordingAudioLayout.Select(document.AudioTracks); }
            catch (InvalidDataException) { return null; }
            // The stored sources and game-audio reason must match the values Select derives, and
            // the first source must be the microphone.
            if (!finalizedAudio.Sources.SequenceEqual(expected.FinalizedAudio.Sources)
                || finalizedAudio.GameAudioReason != expected.FinalizedAudio.GameAudioReason
                || finalizedAudio.Sources.Count == 0 || finalizedAudio.Sources[0] != "microphone") return null;
            var finalTracks = new JsonArray();
            for (var index = 0; index < finalizedAudio.Sources.Count; index++)
                finalTracks.Add(new JsonObject { ["index"] = index, ["source"] = finalizedAudio.Sources[index],
                    ["codec"] = "aac" });
            // Exactly two sources is reported as captured_separate, and any other count as
            // unavailable.
            var final = new JsonObject { ["schemaVersion"] = 1,
                ["gameAudio"] = finalizedAudio.Sources.Count == 2 ? "captured_separate" : "unavailable",
                ["tracks"] = finalTracks };
            if (finalizedAudio.GameAudioReason is not null) final["gameAudioReason"] = finalizedAudio.GameAudioReason;
            return final;
        }
        var present = new HashSet<string>();
        foreach (var track in document.AudioTracks)
        {
            var source = track.Source switch
            {
                "selected_process_tree" when track.File == "recording.game.m4a" => "game",
                "microphone" when track.File == "recording.mic.m4a" => "microphone",
                _ => null
            };
            // Each track must map to a known source through its expected file name and have an
            // accepted status. A repeated source, an unknown track or any other status voids the
            // manifest.
            if (source is null || track.Status is not ("encoded" or "silent" or "no_samples") || !present.Add(source))
                return null;
        }
        var sources = new JsonArray();
        // Sources are listed game first, so microphone and game tracks give [game, microphone].
        foreach (var source in new[] { "game", "microphone" }) if (present.Contains(source)) sources.Add(source);
        return new JsonObject { ["schemaVersion"] = 2, ["tracks"] = new JsonArray(new JsonObject
        {
            ["index"] = 0, ["sources"] = sources, ["codec"] = "aac"
        })};
    }
}
