using NAudio.CoreAudioApi;
using NAudio.Wave;
using Renlato.Windows.Core;

namespace Renlato.Windows.Desktop.Capture;

/// <summary>A microphone as 48 kHz 16-bit stereo packets, stamped on <see cref="CaptureClock.Now"/>.</summary>
internal sealed class WasapiMicrophoneSource : IMicrophoneSource
{
    private readonly WasapiRecorder _recorder;

    private WasapiMicrophoneSource(WasapiRecorder recorder)
    {
        _recorder = recorder;
        recorder.DataAvailable += OnData;
        recorder.RecordingStopped += (_, e) => { if (e.Exception is not null) Lost?.Invoke(); };
    }

    public event MicrophonePacket? Packet;
    public event Action? Lost;

    /// <summary>Opens the capture device (the default one for null).</summary>
    public static Task<IMicrophoneSource> OpenAsync(string? deviceId) => Task.Run<IMicrophoneSource>(() =>
    {
        using var enumerator = new MMDeviceEnumerator();
        var device = deviceId is null ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console) : enumerator.GetDevice(deviceId);
        return new WasapiMicrophoneSource(new WasapiRecorderBuilder().WithDevice(device)
            .WithFormat(new WaveFormat(MicrophoneTrack.SampleRate, 16, 2)).WithEventSync().Build());
    });

    public void Start() => _recorder.StartRecording();

    private void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        // WASAPI's QPC position (100-ns units, the base of CaptureClock.Now); without one, the packet started one packet length before now.
        var duration = TimeSpan.FromSeconds(buffer.Length / MicrophoneTrack.BlockAlign / (double)MicrophoneTrack.SampleRate);
        var timestamp = qpcPosition > 0 ? TimeSpan.FromTicks(qpcPosition) : CaptureClock.Now - duration;
        Packet?.Invoke(buffer, (flags & AudioClientBufferFlags.Silent) != 0, timestamp);
    }

    public async ValueTask DisposeAsync()
    {
        _recorder.DataAvailable -= OnData;
        await _recorder.DisposeAsync();
    }
}
