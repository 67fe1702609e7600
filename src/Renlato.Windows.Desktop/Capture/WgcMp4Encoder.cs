using Renlato.Windows.Core;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage.Streams;

namespace Renlato.Windows.Desktop.Capture;

/// <summary>
/// Records one window with Windows.Graphics.Capture and encodes it to H.264 MP4 with Media Foundation.
/// Frames are stamped through <see cref="CaptureClock"/>, so paused time is left out and the clock's limit ends the file.
/// </summary>
internal sealed class WgcMp4Encoder(IDirect3DDevice device, GraphicsCaptureItem item, CaptureClock clock) : IAsyncDisposable
{
    private readonly object _sync = new();
    private readonly SizeInt32 _size = item.Size;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private MediaStreamSource? _source;
    private MediaStreamSourceSampleRequest? _request;
    private MediaStreamSourceSampleRequestDeferral? _deferral;
    private (Direct3D11CaptureFrame Frame, TimeSpan At)? _held;
    private TimeSpan _last = TimeSpan.MinValue;
    private bool _ended, _failed;
    private Task? _transcode;

    public int OutputWidth { get; private set; }
    public int OutputHeight { get; private set; }
    public bool TargetClosed { get; private set; }
    public bool TargetResized { get; private set; }
    /// <summary>The clock reached its limit and the file was ended there.</summary>
    public bool DeadlineReached { get; private set; }
    /// <summary>Completes when the MP4 is finalized, by <see cref="StopAsync"/> or by the encoder on its own.</summary>
    public Task Completion => _transcode ?? Task.CompletedTask;

    public async Task StartAsync(IRandomAccessStream output, int bitsPerSecond, int fps, CancellationToken token)
    {
        (OutputWidth, OutputHeight) = VideoOutputSize.Fit(_size.Width, _size.Height);
        var input = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)_size.Width, (uint)_size.Height);
        _source = new MediaStreamSource(new VideoStreamDescriptor(input)) { BufferTime = TimeSpan.Zero };
        _source.SampleRequested += OnSampleRequested;
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        profile.Audio = null; // otherwise the transcoder waits for audio forever
        profile.Video.Width = (uint)OutputWidth;
        profile.Video.Height = (uint)OutputHeight;
        profile.Video.Bitrate = (uint)bitsPerSecond;
        profile.Video.FrameRate.Numerator = (uint)fps;
        profile.Video.FrameRate.Denominator = 1;
        profile.Video.PixelAspectRatio.Numerator = profile.Video.PixelAspectRatio.Denominator = 1;
        var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
        var prepared = await transcoder.PrepareMediaStreamSourceTranscodeAsync(_source, output, profile).AsTask(token);
        if (!prepared.CanTranscode) throw new InvalidOperationException("Cannot encode: " + prepared.FailureReason);
        token.ThrowIfCancellationRequested();

        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 4, _size);
        _pool.FrameArrived += OnFrameArrived;
        item.Closed += OnClosed;
        _session = _pool.CreateCaptureSession(item);
        clock.Start(CaptureClock.Now);
        _transcode = prepared.TranscodeAsync().AsTask();
        _session.StartCapture();
    }

    /// <summary>Pauses the clock; frames captured while paused are dropped and the pending request waits.</summary>
    public void Pause() => clock.Pause();

    public void Resume() => clock.Resume();

    private void OnClosed(GraphicsCaptureItem sender, object args)
    {
        lock (_sync)
        {
            TargetClosed = true;
            EndLocked();
        }
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool pool, object args)
    {
        var frame = pool.TryGetNextFrame();
        if (frame is null) return;
        lock (_sync)
        {
            if (_ended) { frame.Dispose(); return; }
            if (frame.ContentSize.Width != _size.Width || frame.ContentSize.Height != _size.Height) TargetResized = true;
            if (!clock.TryMap(frame.SystemRelativeTime, TimeSpan.Zero, out var at) || at <= _last)
            {
                frame.Dispose();
                if (clock.MaximumReached)
                {
                    DeadlineReached = true;
                    EndLocked();
                }
                return;
            }
            _last = at;
            if (_request is null)
            {
                _held?.Frame.Dispose();
                _held = (frame, at);
            }
            else Answer(frame, at);
        }
    }

    private void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
    {
        lock (_sync)
        {
            if (_ended) { args.Request.Sample = null; return; }
            _request = args.Request;
            _deferral = args.Request.GetDeferral();
            if (_held is { } held)
            {
                _held = null;
                Answer(held.Frame, held.At);
            }
        }
    }

    private void Answer(Direct3D11CaptureFrame frame, TimeSpan at)
    {
        try
        {
            var sample = MediaStreamSample.CreateFromDirect3D11Surface(frame.Surface, at);
            sample.Processed += (_, _) => frame.Dispose();
            _request!.Sample = sample;
            CompleteRequest();
        }
        catch
        {
            frame.Dispose();
            _failed = true;
            EndLocked();
        }
    }

    private void CompleteRequest()
    {
        _deferral?.Complete();
        _request = null;
        _deferral = null;
    }

    /// <summary>Ends the stream: the pending (or next) request gets no sample, and the transcoder finalizes the MP4.</summary>
    private void EndLocked()
    {
        if (_ended) return;
        _ended = true;
        _held?.Frame.Dispose();
        _held = null;
        if (_request is not null)
        {
            _request.Sample = null;
            CompleteRequest();
        }
    }

    /// <summary>Stops capture, finalizes the file and says how capture ended.</summary>
    public async Task<CaptureEnd> StopAsync()
    {
        lock (_sync) EndLocked();
        _session?.Dispose();
        _session = null;
        if (_transcode is null) return CaptureEnd.Requested;
        try { await _transcode; }
        catch { return CaptureEnd.EncoderFailed; }
        return _failed ? CaptureEnd.EncoderFailed : TargetClosed ? CaptureEnd.TargetClosed : TargetResized ? CaptureEnd.TargetResized : CaptureEnd.Requested;
    }

    public async ValueTask DisposeAsync()
    {
        lock (_sync) EndLocked();
        item.Closed -= OnClosed;
        _session?.Dispose();
        _session = null;
        if (_transcode is not null)
        {
            try { await _transcode; }
            catch { }
        }
        if (_pool is not null)
        {
            _pool.FrameArrived -= OnFrameArrived;
            _pool.Dispose();
            _pool = null;
        }
        if (_source is not null) _source.SampleRequested -= OnSampleRequested;
    }
}
