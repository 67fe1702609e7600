/*
 * Writes one microphone's audio into an output stream as frames placed on a CaptureClock's
 * recording timeline. Gaps and silent packets are filled with zeros, so the byte position keeps
 * matching recording time. SwitchAsync and DisposeAsync run one at a time under a semaphore, while
 * packet callbacks and property reads share a separate lock. Each switch bumps a generation
 * number, so late packets or loss events from a replaced source are ignored. A history records
 * gaps, selections, losses and the end by active elapsed milliseconds, with device ids replaced by
 * numbered tokens.
 */
using System.Buffers.Binary;

namespace Renlato.Windows.Core;

public sealed class MicrophoneTrack(Stream output, CaptureClock clock, Func<string?, Task<IMicrophoneSource>> open) : IAsyncDisposable
{
    public const int SampleRate = 48_000, BlockAlign = 4;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _gate = new(1);
    private readonly Dictionary<string, string> _tokens = [];
    private readonly List<MicrophoneUseDocument> _history = [];
    private readonly byte[] _silence = new byte[8192];
    private IMicrophoneSource? _source;
    private long _generation, _frames, _signal, _captured;
    private double _level;
    private TimeSpan _lastPacket;
    private bool _closed, _unavailable, _failed;
    private string? _deviceId;

    public long SignalFrames { get { lock (_sync) return _signal; } }
    public long CapturedFrames { get { lock (_sync) return _captured; } }
    public bool Failed { get { lock (_sync) return _failed; } }
    public bool Unavailable { get { lock (_sync) return _unavailable; } }
    /// <summary>
    /// The level reads zero once no packet has arrived for more than 500 ms, so a stalled source
    /// shows no level.
    /// </summary>
    public double Level { get { lock (_sync) return CaptureClock.Now - _lastPacket > TimeSpan.FromMilliseconds(500) ? 0 : _level; } }
    public IReadOnlyList<MicrophoneUseDocument> History { get { lock (_sync) return _history.ToArray(); } }

    private void Note(string? id, string status)
    {
        string token = "none";
        // Each distinct id gets the next token in order of first use: the first is microphone_1,
        // the second microphone_2. A null id is recorded as "none".
        if (id is not null && !_tokens.TryGetValue(id, out token!)) _tokens[id] = token = "microphone_" + (_tokens.Count + 1).ToString();
        _history.Add(new((long)clock.ActiveElapsed.TotalMilliseconds, token, status));
    }

    public async Task SwitchAsync(string? id)
    {
        await _gate.WaitAsync();
        try
        {
            IMicrophoneSource? previous;
            long generation;
            lock (_sync)
            {
                if (_closed) return;
                // Callbacks from the previous source still carry the old number, so they fail the
                // generation check in OnPacket and OnLost.
                generation = ++_generation;
                previous = _source;
                _source = null;
                _level = 0;
                _deviceId = id;
                _unavailable = false;
                Note(null, "gap");
            }
            try { if (previous is not null) await previous.DisposeAsync(); } catch { }
            if (id is null)
            {
                lock (_sync) Note(null, "disabled");
                return;
            }
            IMicrophoneSource? source = null;
            try
            {
                source = await open(id);
                source.Packet += (data, silent, timestamp) => OnPacket(generation, data, silent, timestamp);
                source.Lost += () => OnLost(generation);
                lock (_sync) { _source = source; Note(id, "selected"); }
                source.Start();
            }
            catch
            {
                // A failure to open or start marks the device unavailable, and OpenRequiredAsync
                // turns that into MicrophoneRequiredException.
                OnLost(generation);
                if (source is not null) { try { await source.DisposeAsync(); } catch { } }
                lock (_sync) _source = null;
            }
        }
        finally { _gate.Release(); }
    }

    public async Task OpenRequiredAsync(string? id)
    {
        if (id is null) throw new MicrophoneRequiredException();
        await SwitchAsync(id);
        if (Unavailable) throw new MicrophoneRequiredException();
    }

    private void OnLost(long generation)
    {
        lock (_sync)
        {
            if (_closed || generation != _generation || _unavailable) return;
            _unavailable = true;
            _level = 0;
            Note(_deviceId, "unavailable");
        }
    }

    private void OnPacket(long generation, ReadOnlySpan<byte> data, bool silent, TimeSpan timestamp)
    {
        lock (_sync)
        {
            if (_closed || _failed || _unavailable || generation != _generation) return;
            if (data.IsEmpty) return;
            _level = silent ? 0 : MicrophoneLevel.Rms16(data);
            _lastPacket = CaptureClock.Now;
            int incoming = data.Length / BlockAlign;
            TimeSpan duration = TimeSpan.FromSeconds(incoming / (double)SampleRate);
            // Packets that overlap a pause, fall outside the recording, or map past the maximum
            // are dropped without writing anything.
            if (!clock.TryMap(timestamp, duration, out TimeSpan mapped)) return;
            // For example, a mapped time of 1.5 s gives a start frame of 72,000 at 48 kHz.
            long startFrame = (long)Math.Round(mapped.TotalSeconds * SampleRate);
            long maxFrame = (long)Math.Round(clock.RecordingLimit.TotalSeconds * SampleRate);
            try
            {
                PadTo(Math.Min(startFrame, maxFrame));
                // The skip value drops frames already written, and the keep value trims at the
                // recording limit. With 72,100 frames written, a start of 72,000 and a 480-frame
                // packet, skip is 100 and keep is at most 380.
                int skip = (int)Math.Min(incoming, Math.Max(0, _frames - startFrame));
                int keep = (int)Math.Min(incoming - skip, Math.Max(0, maxFrame - _frames));
                _captured += keep;
                // A silent packet advances the stream with zeros instead of its bytes and never
                // adds signal frames. Its kept frames still count as captured.
                if (silent) { PadTo(_frames + keep); return; }
                var fresh = data.Slice(skip * BlockAlign, keep * BlockAlign);
                output.Write(fresh);
                _frames += keep;
                // A frame counts as signal when either of its two 16-bit samples exceeds 64 in
                // magnitude.
                for (int index = 0; index < fresh.Length; index += BlockAlign)
                    if (Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(fresh[index..])) > 64 || Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(fresh[(index + 2)..])) > 64) _signal++;
            }
            catch { _failed = true; _level = 0; }
        }
    }

    private void PadTo(long frame)
    {
        while (_frames < frame)
        {
            // Each pass writes at most 2,048 frames, which is the 8,192-byte zero buffer.
            int frames = (int)Math.Min(frame - _frames, _silence.Length / BlockAlign);
            output.Write(_silence.AsSpan(0, frames * BlockAlign));
            _frames += frames;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            IMicrophoneSource? source;
            lock (_sync)
            {
                if (_closed) return;
                _closed = true;
                // Bumping the generation here also stops callbacks from the source being closed.
                _generation++;
                _level = 0;
                source = _source;
                _source = null;
                Note(null, "ended");
            }
            try { if (source is not null) await source.DisposeAsync(); } catch { }
            lock (_sync)
            {
                // Padding happens only if a device id was ever noted. The output is disposed even
                // when padding throws, and that failure sets Failed before it propagates.
                try { if (_tokens.Count != 0) PadTo((long)Math.Round(clock.ActiveElapsed.TotalSeconds * SampleRate)); }
                catch { _failed = true; throw; }
                finally { output.Dispose(); }
            }
        }
        finally { _gate.Release(); }
    }
}

public sealed class MicrophoneRequiredException : InvalidOperationException
{
    public MicrophoneRequiredException() : base("A microphone is required to record.") { }
}
