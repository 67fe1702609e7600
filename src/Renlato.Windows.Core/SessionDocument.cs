namespace Renlato.Windows.Core;

/// <summary>The persisted state of one recording session, stored as session.json in its directory.</summary>
public sealed record SessionDocument
{
    /// <summary>The session directory's name, a Guid in "N" format.</summary>
    public string SessionId { get; init; } = "";
    public SessionDocumentStatus Status { get; set; }
    public SessionEndReason? EndReason { get; set; }
    public long RecordedDurationMilliseconds { get; set; }
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public IReadOnlyList<AudioTrackDocument> AudioTracks { get; init; } = [];
    public IReadOnlyList<MicrophoneUseDocument> MicrophoneHistory { get; init; } = [];
    /// <summary>The audio layout muxed into recording.mp4; null until the recording is mixed.</summary>
    public FinalizedAudioDocument? FinalizedAudio { get; set; }
}

/// <summary>One captured audio track: its source, its file in the session directory and how it ended.</summary>
public sealed record AudioTrackDocument(string Source, string File, string Status, long SignalSamples, long CapturedFrames);

/// <summary>One anonymised microphone change, at an offset of active recording time.</summary>
public sealed record MicrophoneUseDocument(long OffsetMilliseconds, string Device, string Status);
