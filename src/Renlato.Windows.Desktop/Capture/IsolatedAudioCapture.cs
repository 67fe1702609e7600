using System.Buffers.Binary;
using System.IO;
using NAudio.CoreAudioApi;
using NAudio.MediaFoundation;
using NAudio.Wave;
using Renlato.Windows.Core;

namespace Renlato.Windows.Desktop.Capture;

/// <summary>
/// One audio source (the selected process tree by process loopback, or the default microphone) written to a WAV
/// in step with <see cref="CaptureClock"/>: silence while the source is quiet, nothing while paused.
/// </summary>
internal sealed class IsolatedAudioCapture : IAsyncDisposable
{
    /// <summary>
    /// BlockAlign is 16-bit stereo: 2 channels × 2 bytes. Frame positions are sample counts at 48
    /// kHz.
    /// </summary>
    private const int Rate = 48_000, BlockAlign = 4, AacBitrate = 192_000;
    /// <summary>
    /// Padding stays 200 ms behind the clock so a packet that arrives late still lands at its own
    /// position instead of being skipped as already written.
    /// </summary>
    private static readonly TimeSpan PadLag = TimeSpan.FromMilliseconds(200);
    private readonly object _sync = new();
    private readonly string _wavPath;
    private readonly CaptureClock _clock;
    private readonly WasapiRecorder _recorder;
    private readonly WaveFileWriter _writer;
    /// <summary>
    /// 8192 bytes is 2048 silent frames per write.
    /// </summary>
    private readonly byte[] _silence = new byte[8192];
    private readonly Timer _pad;
    private Task<bool>? _close;
    private long _frames, _signal, _captured;
    private bool _failed, _closed;

    private IsolatedAudioCapture(string wavPath, CaptureClock clock, WasapiRecorder recorder)
    {
        _wavPath = wavPath;
        _clock = clock;
        _recorder = recorder;
        _writer = new WaveFileWriter(wavPath, new WaveFormat(Rate, 16, 2));
        _pad = new Timer(_ => Pad(), null, Timeout.Infinite, Timeout.Infinite);
        recorder.DataAvailable += OnData;
        // A stop with an error marks the capture failed. After that, OnData and Pad write nothing
        // more.
        recorder.RecordingStopped += (_, e) => { if (e.Exception is not null) lock (_sync) _failed = true; };
    }

    /// <summary>Frames with a sample above the noise floor (0 means silent).</summary>
    public long SignalFrames { get { lock (_sync) return _signal; } }
    public long CapturedFrames { get { lock (_sync) return _captured; } }
    public bool Failed { get { lock (_sync) return _failed; } }

    /// <summary>The audio of the process tree of <paramref name="processId"/>.</summary>
    public static async Task<IsolatedAudioCapture> CreateAsync(string wavPath, CaptureClock clock, uint processId)
    {
        // Activated from a worker (MTA) thread; the format must be given, the loopback device has no mix format.
        var recorder = await Task.Run(() => new WasapiRecorderBuilder()
            .WithProcessLoopback(processId, ProcessLoopbackMode.IncludeTargetProcessTree)
            .WithFormat(new WaveFormat(Rate, 16, 2)).BuildAsync());
        return Wrap(wavPath, clock, recorder);
    }

    /// <summary>The default microphone.</summary>
    public static async Task<IsolatedAudioCapture> CreateAsync(string wavPath, CaptureClock clock)
    {
        var recorder = await Task.Run(() =>
        {
            using var enumerator = new MMDeviceEnumerator();
            return new WasapiRecorderBuilder().WithDevice(enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
                .WithFormat(new WaveFormat(Rate, 16, 2)).WithEventSync().Build();
        });
        return Wrap(wavPath, clock, recorder);
    }

    private static IsolatedAudioCapture Wrap(string wavPath, CaptureClock clock, WasapiRecorder recorder)
    {
        try { return new IsolatedAudioCapture(wavPath, clock, recorder); }
        catch { recorder.Dispose(); throw; }
    }

    public void Start()
    {
        _recorder.StartRecording();
        // The WAV is padded with silence every 250 ms, which keeps it advancing even when no
        // packets arrive.
        _pad.Change(250, 250);
    }

    private void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        lock (_sync)
        {
            if (_closed || _failed || buffer.Length < BlockAlign) return;
            int incoming = buffer.Length / BlockAlign;
            var duration = TimeSpan.FromSeconds(incoming / (double)Rate);
            // Without a device timestamp, the packet is taken to end now.
            var timestamp = qpcPosition > 0 ? TimeSpan.FromTicks(qpcPosition) : CaptureClock.Now - duration;
            // Packets the clock does not map are dropped.
            if (!_clock.TryMap(timestamp, duration, out var mapped)) return;
            // For example, mapped 1.5 s gives frame 72,000.
            long start = (long)Math.Round(mapped.TotalSeconds * Rate);
            long max = (long)Math.Round(_clock.RecordingLimit.TotalSeconds * Rate);
            try
            {
                // Any gap before this packet is filled with silence, capped at the recording
                // limit.
                PadTo(Math.Min(start, max));
                // Frames already written by padding or an earlier packet are skipped. For example,
                // with _frames 72,100, start 72,000 and 480 incoming, 100 frames are skipped and
                // 380 kept.
                int skip = (int)Math.Min(incoming, Math.Max(0, _frames - start));
                // The kept frames never take the file past the recording limit.
                int keep = (int)Math.Min(incoming - skip, Math.Max(0, max - _frames));
                _captured += keep;
                // A packet flagged silent still counts as captured, but zeros are written instead
                // of its bytes.
                if ((flags & AudioClientBufferFlags.Silent) != 0) { PadTo(_frames + keep); return; }
                var fresh = buffer.Slice(skip * BlockAlign, keep * BlockAlign);
                _writer.Write(fresh);
                _frames += keep;
                // A frame counts as signal when either channel's sample exceeds ±64.
                for (int index = 0; index < fresh.Length; index += BlockAlign)
                    if (Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(fresh[index..])) > 64 || Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(fresh[(index + 2)..])) > 64) _signal++;
            }
            catch { _failed = true; }
        }
    }

    /// <summary>Keeps the WAV in real time while the source renders nothing (packets may lag a little).</summary>
    private void Pad()
    {
        lock (_sync)
        {
            if (_closed || _failed) return;
            // For example, 10 s active elapsed pads the file up to 9.8 s, which is frame 470,400.
            try { PadTo((long)Math.Round((_clock.ActiveElapsed - PadLag).TotalSeconds * Rate)); }
            catch { _failed = true; }
        }
    }

    private void PadTo(long frame)
    {
        while (_frames < frame)
        {
            // Silence is written in chunks of at most 2048 frames.
            int frames = (int)Math.Min(frame - _frames, _silence.Length / BlockAlign);
            _writer.Write(_silence, 0, frames * BlockAlign);
            _frames += frames;
        }
    }

    /// <summary>Closes the WAV at the clock's end and encodes it to AAC beside it (.m4a).</summary>
    public async Task FinalizeAsync()
    {
        if (!await CloseAsync()) return;
        try { await EncodeAsync(_wavPath); }
        catch { lock (_sync) _failed = true; }
    }

    /// <summary>Encodes a 48 kHz 16-bit WAV to AAC in an MP4 container with the .m4a extension.</summary>
    public static Task EncodeAsync(string wavPath) => Task.Run(() =>
    {
        // Media Foundation must be started before its encoder is used.
        MediaFoundationApi.Startup();
        using var reader = new WaveFileReader(wavPath);
        using var output = File.Create(Path.ChangeExtension(wavPath, ".m4a"));
        MediaFoundationEncoder.EncodeToAac(reader, output, AacBitrate);
    });

    /// <summary>Stops capture and closes the WAV once; true when it holds audio and nothing failed.</summary>
    private Task<bool> CloseAsync() => _close ??= CloseCoreAsync();

    private async Task<bool> CloseCoreAsync()
    {
        // The timer is disposed first so that Pad cannot write after the writer is closed.
        await _pad.DisposeAsync();
        try { await _recorder.DisposeAsync(); }
        catch { lock (_sync) _failed = true; }
        lock (_sync)
        {
            // _closed is set under the lock before the writer is disposed, so late OnData
            // callbacks return without writing.
            _closed = true;
            // The final pad makes the WAV as long as the clock's active time.
            try { if (!_failed) PadTo((long)Math.Round(_clock.ActiveElapsed.TotalSeconds * Rate)); }
            catch { _failed = true; }
            finally { _writer.Dispose(); }
            // An empty or failed WAV returns false, so it is not encoded.
            return !_failed && _frames > 0;
        }
    }

    public async ValueTask DisposeAsync() => await CloseAsync();
}
