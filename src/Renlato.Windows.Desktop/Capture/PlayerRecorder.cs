/*
 * Records one chosen window to an MP4, with separate game-process and microphone WAV tracks, into
 * a new session directory under a root folder. A caller first picks a target with PickAsync, which
 * tries an auto-matched game window and otherwise falls back to the system picker. StartAsync then
 * builds the session document, delivery record, timeline, clock, audio captures and encoder in
 * that order, and starts a 250 ms timer. Each tick checks limits, failures, target state and
 * window focus, pausing when the window loses focus and resuming when it regains it. FinalizeAsync
 * stops and disposes everything, writes a final status and raises Finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Renlato.Windows.Core;
using Renlato.Windows.Platform;
using NAudio.Wave;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Renlato.Windows.Desktop.Capture;

/// <summary>
/// Keeps all session state in plain fields shared by the timer tick and the public async calls.
/// Phase is not stored; it is derived from _finalizing, _encoder, _starting, _paused and
/// _automaticPaused.
/// </summary>
internal sealed class PlayerRecorder
{
    private readonly Window _owner;
    private readonly string _sessionsRoot;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Adds up paused time across every pause of one session. It is reset only in StartCoreAsync,
    /// and UpdateDelivery reads it once the session is saved.
    /// </summary>
    private readonly Stopwatch _pausedFor = new();
    private GraphicsCaptureItem? _item;
    private uint? _processId;
    private IntPtr _window;
    private int _width;
    private int _height;
    private IDirect3DDevice? _device;
    private WgcMp4Encoder? _encoder;
    private IRandomAccessStream? _output;
    private SessionArtifactStore? _artifacts;
    private SessionDocument? _document;
    private SessionTimeline? _timeline;
    private CaptureClock? _clock;
    private MicrophoneTrack? _microphone;
    private IsolatedAudioCapture? _gameAudio;
    private RecordingScope _scope;
    private AlertChoice _alerts = AlertChoice.Default;
    private bool _paused;
    private bool _automaticPaused;
    private bool _micWarned, _warnedMinute, _extraShown;
    private bool _finalizing;
    private bool _closing;
    private bool _starting;
    private int _pauseCount;
    /// <summary>
    /// Started on each pause and cleared on resume or finalize. Once Expired while paused, the next
    /// tick or PauseResumeAsync ends the session with PauseTimeout.
    /// </summary>
    private readonly PauseLimit _pauseLimit = new(null);
    /// <summary>
    /// _prior is earlier recorded time given to StartAsync; it only reaches snapshots. _nominal
    /// holds RecordingLimit.Maximum, which CanFinish compares elapsed time against.
    /// </summary>
    private TimeSpan _prior, _nominal;
    private int _bonusMinutesLeft;
    private RecorderNotice _notice = RecorderNotice.None;
    private readonly TimeSpan _devOffset;
    /// <summary>
    /// The part of _devOffset actually applied to this session. It is added to clock time in
    /// snapshots, in TimelineNow and in the stored duration.
    /// </summary>
    private TimeSpan _credit;
    private readonly bool _testMode;
    /// <summary>
    /// Coordinates startup and finalization work. A fresh instance is created for each StartAsync.
    /// </summary>
    private SessionOperation _operation = new();
    public event Action<RecorderSnapshot>? Changed;
    public event Action<RecorderResult>? Finished;
    public PlayerRecorder(Window owner, string sessionsRoot, TimeSpan devElapsedOffset = default, bool testMode = false)
    {
        _testMode = testMode;
        _owner = owner;
        _sessionsRoot = sessionsRoot;
        _devOffset = devElapsedOffset;
        // The async lambda runs as an async void handler, so an exception from TickAsync is raised
        // on the dispatcher rather than being observed here.
        _timer.Tick += async (_, _) => await TickAsync();
    }

    public double MicrophoneLevel => _microphone?.Level ?? 0;
    public bool MicrophoneUnavailable => _microphone?.Unavailable ?? false;

    private string? _microphoneDeviceId;

    /// <summary>
    /// Allowed only while recording or paused. The document is rewritten only if the same
    /// microphone object is still current and no finalization has begun, because finalization can
    /// replace or null _microphone during the awaited switch.
    /// </summary>
    public async Task SwitchMicrophoneAsync(string? id)
    {
        var microphone = _microphone;
        if (microphone is null || Phase is not (RecorderPhase.PausedManual or RecorderPhase.PausedAutomatic or RecorderPhase.Recording))
            return;
        _microphoneDeviceId = id;
        await microphone.SwitchAsync(id);
        if (_notice == RecorderNotice.MicrophoneSilent) _notice = RecorderNotice.None;
        if (!_finalizing && ReferenceEquals(_microphone, microphone) && Phase != RecorderPhase.Idle)
            WriteDocument(_paused ? SessionDocumentStatus.Paused : SessionDocumentStatus.Recording, null);
    }
    public bool HasTarget => _item is not null;
    public bool IsBusy => _starting || _encoder is not null || _finalizing;
    public bool PermissionFailed { get; private set; }
    /// <summary>
    /// Finalizing takes precedence over everything else. Without an encoder the phase is Preparing
    /// or Idle depending on _starting. With an encoder it is a pause kind or Recording; for example
    /// _paused true with _automaticPaused false gives PausedManual.
    /// </summary>
    public RecorderPhase Phase => _finalizing ? RecorderPhase.Finalizing
        : _encoder is null ? (_starting ? RecorderPhase.Preparing : RecorderPhase.Idle)
        : _paused ? (_automaticPaused ? RecorderPhase.PausedAutomatic : RecorderPhase.PausedManual) : RecorderPhase.Recording;
    /// <summary>
    /// If _clock is null, the lifted addition yields null and the elapsed time falls back to zero.
    /// </summary>
    public RecorderSnapshot Snapshot => new(Phase, _clock?.ActiveElapsed + _credit ?? TimeSpan.Zero, _notice, CanFinish, _prior, _bonusMinutesLeft);

    /// <summary>
    /// Uses wall elapsed time, which includes paused spans, while snapshots use active elapsed
    /// time. It requires a non-null clock.
    /// </summary>
    private TimeSpan TimelineNow => _clock!.WallElapsed + _credit;
    private void Publish() => Changed?.Invoke(Snapshot);

    public bool CanFinish => _clock is not null && RecordingLimit.CanFinish(Phase is RecorderPhase.Recording or RecorderPhase.PausedManual or RecorderPhase.PausedAutomatic, _clock.ActiveElapsed + _credit, _nominal);
    /// <summary>
    /// Clears any previous target first, so every failure or cancel leaves no target. A matched
    /// game window is tried before the system picker is shown.
    /// </summary>
    public async Task<PickResult> PickAsync(Func<string, bool> confirmWindow, IReadOnlyCollection<string>? gameExecutables = null)
    {
        PermissionFailed = false;
        _item = null; _processId = null; _window = IntPtr.Zero;
        try
        {
            if (!GraphicsCaptureSession.IsSupported()) return PickResult.Unsupported;
            var owner = new WindowInteropHelper(_owner).Handle;
            if (gameExecutables is not null)
            {
                var found = FindGameWindow(gameExecutables);
                var bound = TryCaptureGameWindow(found);
                if (bound is { } boundResult) return boundResult;
            }
            var picker = new GraphicsCapturePicker();
            InitializeWithWindow.Initialize(picker, owner);
            var item = await picker.PickSingleItemAsync();
            if (item is null) return PickResult.Cancelled;
            // Maps the picked item back to a process and window handle. An ambiguous result is
            // reported as Unclear rather than guessed.
            var result = WindowCaptureTarget.ResolveProcess(item, owner, out var processId, out var window);
            if (result != WindowTargetResolution.Resolved) return PickResult.Unclear;
            if (!confirmWindow(item.DisplayName)) return PickResult.Cancelled;
            // Re-checked after the user confirms, because the window may have closed or changed
            // while the dialog was open.
            if (!WindowCaptureTarget.IsCurrent(window, processId)) return PickResult.Failed;
            // The stored capture item is rebuilt from the window handle instead of reusing the
            // picker's item. Only the size is taken from the picked item.
            _item = WindowCaptureTarget.CreateForWindow(window);
            _processId = processId;
            _window = window;
            _width = item.Size.Width;
            _height = item.Size.Height;
            return PickResult.Picked;
        }
        catch (Exception error)
        {
            PermissionFailed = AdministratorRetry.IsPermission(error);
            _item = null;
            return PickResult.Failed;
        }
    }

    /// <summary>
    /// Returns null to mean fall back to the picker. The second delegate brings the window forward,
    /// creates the capture item and stores it in `created` through the closure, then reports its
    /// size.
    /// </summary>
    private PickResult? TryCaptureGameWindow(GameWindowResult found)
    {
        // 判断はPlatformのDirectCapturePolicy、行動は呼出側が与える。
        GraphicsCaptureItem? created = null;
        var captured = DirectCapturePolicy.Resolve(found,
            game => WindowCaptureTarget.IsCurrent(new IntPtr(game.Handle), game.ProcessId),
            game =>
            {
                var window = new IntPtr(game.Handle);
                WindowCaptureTarget.BringToForeground(window);
                created = WindowCaptureTarget.CreateForWindow(window);
                return created is null ? null : (created.Size.Width, created.Size.Height);
            },
            AdministratorRetry.IsPermission);
        if (captured is not (int width, int height)) return null;
        // Both the size and the created item must be present before the target is committed.
        if (created is null || found.Window is not { } gameWindow) return null;
        _item = created;
        _processId = gameWindow.ProcessId;
        _window = new IntPtr(gameWindow.Handle);
        _width = width;
        _height = height;
        return PickResult.Picked;
    }

    public bool IsGameOpen(IReadOnlyCollection<string> executables)
        => FindGameWindow(executables).Match == GameWindowMatch.One;

    /// <summary>
    /// An empty executable list returns None without enumerating windows. The recorder's own
    /// process id is handed to the policy along with the enumerated windows.
    /// </summary>
    private GameWindowResult FindGameWindow(IReadOnlyCollection<string> executables)
    {
        if (executables.Count == 0) return new(GameWindowMatch.None, null);
        var owner = new WindowInteropHelper(_owner).Handle;
        return GameWindowPolicy.Find(executables, WindowCaptureTarget.Enumerate(owner), (uint)Environment.ProcessId);
    }

    /// <summary>
    /// The preconditions and the microphone preflight run before any field changes, so a rejected
    /// start leaves the recorder as it was. _starting makes IsBusy true and Phase report Preparing
    /// until the finally block runs.
    /// </summary>
    public async Task StartAsync(TimeSpan required, AlertChoice alerts, RecordingScope scope, long maxRecordingSeconds = 0, string? microphoneDeviceId = null, TimeSpan priorRecorded = default, TimeSpan bonus = default)
    {
        if (_item is null || _processId is not { } processId || !WindowCaptureTarget.IsCurrent(_window, processId)) throw new InvalidOperationException("No confirmed target.");
        if (IsBusy) throw new InvalidOperationException("A recording is already active.");
        await MicrophonePreflight.EnsureAsync(microphoneDeviceId, WasapiMicrophoneSource.OpenAsync);
        _operation = new SessionOperation();
        _scope = scope;
        // A negative value such as -5 s is stored as zero.
        _prior = priorRecorded < TimeSpan.Zero ? TimeSpan.Zero : priorRecorded;
        _microphoneDeviceId = microphoneDeviceId;
        _alerts = alerts;
        _starting = true;
        try
        {
            await _operation.Start(token => StartCoreAsync(required, maxRecordingSeconds, bonus, token));
        }
        catch
        {
            // Partial startup resources are released through the normal finalize path before the
            // error is rethrown. A close during startup is reported as ProcessInterrupted instead
            // of CaptureFailure.
            await FinalizeAsync(_closing ? SessionEndReason.ProcessInterrupted : SessionEndReason.CaptureFailure, true);
            throw;
        }
        finally
        {
            _starting = false;
            Publish();
        }
    }

    /// <summary>
    /// Creates resources in a fixed order and checks the token after each await, so CloseAsync can
    /// abort startup midway. A failure or cancel leaves whatever was created for FinalizeAsync to
    /// dispose.
    /// </summary>
    private async Task StartCoreAsync(TimeSpan normal, long maxRecordingSeconds, TimeSpan bonus, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var item = _item!;
        // Clears the previous session's fields so that Publish and WriteDocument do not act on
        // stale objects.
        _clock = null; _timeline = null; _document = null; _artifacts = null; _credit = TimeSpan.Zero;
        _micWarned = _warnedMinute = _extraShown = false;
        _bonusMinutesLeft = 0;
        _nominal = TimeSpan.Zero;
        _pauseCount = 0;
        _pausedFor.Reset();
        _pauseLimit.Clear();
        _notice = RecorderNotice.None;
        Publish();
        _artifacts = SessionArtifactStore.Create(_sessionsRoot, out var document);
        _document = document;
        // DeleteConfirmedAtUnixMs is stamped only when a positive delete time is set.
        // ServerOffsetMs is server time minus local time; for example, server 10_000 and local
        // 9_000 give 1_000.
        DeliveryStore.Save(_artifacts.SessionDirectory, new DeliveryRecord
        {
            ParticipationId = _scope.ParticipationId,
            RecordingContextId = _scope.RecordingContextId,
            AttemptRestarted = _scope.AttemptRestarted,
            CaptureWidth = _width,
            CaptureHeight = _height,
            CreatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            DeleteAtUnixMs = _scope.DeleteAtUnixMs,
            DeleteConfirmedAtUnixMs = _scope.DeleteAtUnixMs <= 0 ? 0 : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ServerOffsetMs = _scope.ServerTimeUnixMs <= 0 ? 0 : _scope.ServerTimeUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        _timeline = BonusTimeline(normal, maxRecordingSeconds, bonus);
        var folder = await StorageFolder.GetFolderFromPathAsync(_artifacts.SessionDirectory);
        token.ThrowIfCancellationRequested();
        // FailIfExists makes a start fail rather than overwrite a video in the session directory.
        var file = await folder.CreateFileAsync("recording-video.mp4", CreationCollisionOption.FailIfExists);
        _output = await file.OpenAsync(FileAccessMode.ReadWrite);
        token.ThrowIfCancellationRequested();
        _device = Direct3D11Helpers.CreateDevice();
        var maximum = RecordingLimit.Maximum(normal, maxRecordingSeconds);
        var stop = RecordingLimit.Stop(normal, maxRecordingSeconds, bonus);
        _nominal = maximum;
        // The clock's limit is the stop point minus the credit. With a 30 min stop and a 5 min
        // credit, the clock stops at 25 min, and snapshots show 25 + 5.
        _credit = DevElapsedOffset.Credit(_devOffset, stop);
        _clock = new CaptureClock(stop - _credit);
        // Game audio is bound to the picked process id, matching the "selected_process_tree"
        // source name used at finalize.
        _gameAudio = await IsolatedAudioCapture.CreateAsync(Path.Combine(_artifacts.SessionDirectory, "recording.game.wav"), _clock, _processId!.Value);
        token.ThrowIfCancellationRequested();
        _microphone = new MicrophoneTrack(new WaveFileWriter(Path.Combine(_artifacts.SessionDirectory, "recording.mic.wav"), new WaveFormat(MicrophoneTrack.SampleRate, 16, 2)), _clock, WasapiMicrophoneSource.OpenAsync);
        await _microphone.OpenRequiredAsync(_microphoneDeviceId);
        token.ThrowIfCancellationRequested();
        // Game audio starts only after the required microphone has opened, so a microphone failure
        // aborts startup before any game audio is captured.
        _gameAudio.Start();
        _encoder = new WgcMp4Encoder(_device, item, _clock);
        await _encoder.StartAsync(_output, 8_000_000, 30, token);
        token.ThrowIfCancellationRequested();
        var adjusted = DeliveryStore.Load(_artifacts.SessionDirectory);
        // Rewrites the delivery record with the encoder's actual output size, which can differ
        // from the size seen when picking.
        if (adjusted is not null) DeliveryStore.Save(_artifacts.SessionDirectory, adjusted with { CaptureWidth = _encoder.OutputWidth, CaptureHeight = _encoder.OutputHeight });
        _timeline.Start(TimeSpan.Zero);
        _paused = false;
        _automaticPaused = false;
        var now = DateTimeOffset.UtcNow;
        // The document becomes Recording only once every component is running, and StartedAtUtc is
        // set here.
        _document = _document with { StartedAtUtc = now, UpdatedAtUtc = now, Status = SessionDocumentStatus.Recording, MicrophoneHistory = _microphone.History };
        _artifacts.Update(_document);
        // The timer starts last, so TickAsync never sees a partially built session.
        _timer.Start();
        WindowCaptureTarget.BringToForeground(_window);
        Publish();
    }

    /// <summary>
    /// Toggles the pause state. When the current pause has expired, the session ends instead.
    /// Pressing during an automatic pause only clears the automatic flag: the recording stays
    /// paused as a manual pause and no longer auto-resumes when focus returns.
    /// </summary>
    public async Task PauseResumeAsync()
    {
        if (_timeline is null || _clock is null || _encoder is null || _document is null || _finalizing) return;
        if (_paused && _pauseLimit.Expired)
        {
            await FinalizeAsync(SessionEndReason.PauseTimeout, false);
            return;
        }
        if (_automaticPaused) { _automaticPaused = false; Publish(); return; }
        if (!_paused)
        {
            if (await PauseCoreAsync()) return;
            _paused = true;
            WriteDocument(SessionDocumentStatus.Paused, null);
        }
        else
        {
            WindowCaptureTarget.BringToForeground(_window);
            ResumeCore();
            WriteDocument(SessionDocumentStatus.Recording, null);
        }
        Publish();
    }

    /// <summary>
    /// Returns true when the session was finalized instead of paused: either the clock limit was
    /// already hit, or the timeline reports GraceExpired when asked to pause.
    /// </summary>
    private async Task<bool> PauseCoreAsync()
    {
        if (_clock!.MaximumReached) { await FinalizeAsync(SessionEndReason.GraceExpired, false); return true; }
        var update = _timeline!.Pause(TimelineNow);
        Signals(update);
        if (update.Signals.Contains(SessionSignal.GraceExpired)) { await FinalizeAsync(SessionEndReason.GraceExpired, false); return true; }
        _encoder!.Pause();
        _pauseCount++;
        _pausedFor.Start();
        _pauseLimit.Start();
        return false;
    }

    /// <summary>
    /// Resumes the timeline before the encoder, stops the paused stopwatch and drops the pause
    /// limit.
    /// </summary>
    private void ResumeCore()
    {
        _timeline!.Resume(TimelineNow);
        _encoder!.Resume();
        _pausedFor.Stop();
        _pauseLimit.Clear();
        _paused = false; _automaticPaused = false;
    }

    /// <summary>
    /// Ignored without any notice when finishing is not yet allowed.
    /// </summary>
    public Task FinishAsync()
    {
        if (!CanFinish) return Task.CompletedTask;
        return FinalizeAsync(SessionEndReason.UserStop, false);
    }

    /// <summary>
    /// Setting _closing first makes a failing startup report ProcessInterrupted. When no operation
    /// work is pending and no encoder exists, there is nothing to finalize.
    /// </summary>
    public async Task CloseAsync()
    {
        _closing = true;
        _clock?.Stop();
        _operation.CancelStartup();
        if (!_operation.HasWork && _encoder is null) return;
        await FinalizeAsync(SessionEndReason.ProcessInterrupted, true);
    }

    /// <summary>
    /// The checks run in priority order: clock limit, audio failure, resize, close, microphone
    /// history change, silent microphone, pause timeout, focus, encoder completion, and finally the
    /// timeline tick. Each finalizing branch returns at once.
    /// </summary>
    private async Task TickAsync()
    {
        if (_timeline is null || _clock is null || _encoder is null || _finalizing) return;
        if (_clock.MaximumReached) { await FinalizeAsync(SessionEndReason.GraceExpired, false); return; }
        if (_gameAudio?.Failed == true || _microphone?.Failed == true) { await FinalizeAsync(SessionEndReason.CaptureFailure, true); return; }
        if (_encoder.TargetResized) { await FinalizeAsync(SessionEndReason.CaptureTargetResized, true); return; }
        if (_encoder.TargetClosed) { await FinalizeAsync(SessionEndReason.CaptureTargetClosed, true); return; }
        if (_microphone is not null && _document?.MicrophoneHistory.Count != _microphone.History.Count)
            WriteDocument(_paused ? SessionDocumentStatus.Paused : SessionDocumentStatus.Recording, null);
        // Applies only when a specific device was chosen and no signal has arrived after 20 s of
        // active time. The notice is reapplied on every tick, but the alert fires once.
        if (_microphoneDeviceId is not null && _microphone is not null && _clock.ActiveElapsed >= TimeSpan.FromSeconds(20) && _microphone.SignalFrames == 0)
        {
            _notice = RecorderNotices.WithMicrophoneSilent(_notice);
            if (!_micWarned) Alert("rec_mic_silent");
            _micWarned = true;
        }
        if (_paused && _pauseLimit.Expired) { await FinalizeAsync(SessionEndReason.PauseTimeout, false); return; }
        var foreground = WindowCaptureTarget.IsForeground(_window);
        // Losing focus while recording auto-pauses. Regaining it resumes only a pause that was
        // automatic.
        if (!_paused && !foreground)
        {
            if (await PauseCoreAsync()) return;
            _paused = true; _automaticPaused = true;
            WriteDocument(SessionDocumentStatus.Paused, null);
        }
        else if (_paused && _automaticPaused && foreground)
        {
            ResumeCore();
            WriteDocument(SessionDocumentStatus.Recording, null);
        }
        // The encoder finishing on its own while the timeline is still active ends the session.
        // Reaching the deadline counts as a normal end; any other completion counts as
        // interrupted.
        if (_encoder.Completion.IsCompleted && _timeline.Phase is SessionPhase.Recording or SessionPhase.Paused or SessionPhase.GracePaused or SessionPhase.Grace)
        { await FinalizeAsync(_encoder.DeadlineReached ? SessionEndReason.GraceExpired : _encoder.TargetClosed ? SessionEndReason.CaptureTargetClosed : SessionEndReason.CaptureFailure, !_encoder.DeadlineReached); return; }
        var update = _timeline.Tick(TimelineNow);
        Signals(update);
        if (update.Signals.Contains(SessionSignal.GraceExpired))
        {
            await FinalizeAsync(SessionEndReason.GraceExpired, false);
            return;
        }
        Publish();
    }

    /// <summary>
    /// Does nothing when beep, flash and toast are all off. The toast is delivered through the
    /// Toast delegate, if one is set.
    /// </summary>
    private void Alert(string bodyKey)
    {
        var plan = _alerts.Plan();
        if (!plan.Beep && !plan.Flash && !plan.Toast) return;
        SessionNotification.Show(new WindowInteropHelper(_owner).Handle, plan.Beep, plan.Flash);
        if (plan.Toast) Toast?.Invoke(new RecorderToast("app_title", bodyKey));
    }

    public Action<RecorderToast>? Toast { get; set; }

    /// <summary>
    /// The one-minute warning and the grace start each fire once per session, while bonus reminders
    /// fire every time they are signalled. Bonus minutes are rounded up, so 90 s shows as 2.
    /// </summary>
    private void Signals(TimelineUpdate update)
    {
        if (update.Signals.Contains(SessionSignal.WarningOneMinute) && !_warnedMinute)
        {
            _warnedMinute = true;
            _notice = RecorderNotice.WarningOneMinute;
            Alert("rec_warn_minute");
        }
        if (update.Signals.Contains(SessionSignal.GraceStarted) && !_extraShown)
        {
            _extraShown = true;
            _notice = RecorderNotice.ExtraTime;
            _bonusMinutesLeft = (int)Math.Ceiling((update.BonusRemaining ?? TimeSpan.Zero).TotalMinutes);
            Alert("rec_extra");
        }
        else if (update.Signals.Contains(SessionSignal.BonusReminder))
        {
            _extraShown = true;
            _notice = RecorderNotice.ExtraTime;
            _bonusMinutesLeft = (int)Math.Ceiling((update.BonusRemaining ?? TimeSpan.Zero).TotalMinutes);
            Alert("rec_extra_reminder");
        }
    }
    /// <summary>
    /// The bonus span is the stop point minus the maximum; for example, a 30 min maximum with a 35
    /// min stop gives 5 min of bonus.
    /// </summary>
    private static SessionTimeline BonusTimeline(TimeSpan normal, long maxRecordingSeconds, TimeSpan bonus)
    {
        var maxElapsed = RecordingLimit.Maximum(normal, maxRecordingSeconds);
        var bonusRemaining = RecordingLimit.Stop(normal, maxRecordingSeconds, bonus) - maxElapsed;
        return new SessionTimeline(
            maxElapsed,
            RecordingLimit.WarningLead(maxElapsed),
            bonusRemaining,
            RecordingLimit.BonusReminderInterval);
    }

    /// <summary>
    /// Routed through _operation so that finalization is coordinated with any startup in progress.
    /// </summary>
    private Task FinalizeAsync(SessionEndReason reason, bool interrupted)
        => _operation.Finalize(() => FinalizeCoreAsync(reason, interrupted));

    /// <summary>
    /// Runs the whole end of a session. Each component is stopped and its tracks are built, the end
    /// reason and saved flag are decided, and then resources are disposed in separate try blocks.
    /// Finished is raised, and any held exception is rethrown after cleanup.
    /// </summary>
    private async Task FinalizeCoreAsync(SessionEndReason reason, bool interrupted)
    {
        _finalizing = true;
        _timer.Stop();
        _pauseLimit.Clear(); Publish();
        WriteDocument(SessionDocumentStatus.Finalizing, null);
        CaptureEnd capture = CaptureEnd.Requested;
        // True when the timeline never started, meaning startup failed. In that case audio is only
        // disposed, not encoded, and tracks point at the .wav files.
        var preparationOnly = _timeline?.Phase == SessionPhase.Idle;
        var saved = false;
        var terminalReason = reason;
        var cleanupFailed = false;
        Exception? delayed = null;
        try
        {
            try
            {
                if (_timeline is not null && _clock is not null)
                {
                    // An interrupted end and a normal stop are recorded differently on the
                    // timeline, both at the current wall time.
                    if (interrupted) _timeline.Interrupt(TimelineNow);
                    else _timeline.Stop(TimelineNow);
                }
                _clock?.Stop();
                if (_encoder is not null) capture = await _encoder.StopAsync();
                _output?.Dispose(); _output = null;
                _device?.Dispose(); _device = null;
                var tracks = new List<AudioTrackDocument>();
                await Finalize(_gameAudio, "selected_process_tree", "recording.game");
                if (_microphone is not null)
                {
                    await _microphone.DisposeAsync();
                    // A microphone track is listed only if its history shows a real device was
                    // used. It is encoded to m4a unless this is preparationOnly.
                    if (_microphone.History.Any(use => use.Device != "none"))
                    {
                        if (!preparationOnly && _artifacts is not null)
                            await IsolatedAudioCapture.EncodeAsync(Path.Combine(_artifacts.SessionDirectory, "recording.mic.wav"));
                        tracks.Add(new AudioTrackDocument("microphone", preparationOnly ? "recording.mic.wav" : "recording.mic.m4a", _microphone.Failed ? "failed" : _microphone.CapturedFrames == 0 ? "no_samples" : _microphone.SignalFrames == 0 ? "silent" : "encoded", _microphone.SignalFrames, _microphone.CapturedFrames));
                    }
                }
                if (_document is not null)
                    _document = _document with
                    {
                        AudioTracks = tracks,
                        MicrophoneHistory = _microphone?.History ?? Array.Empty<MicrophoneUseDocument>(),
                    };
                // Mixing runs only for a normal end where the encoder stopped as requested.
                if (!interrupted && capture == CaptureEnd.Requested && _artifacts is not null && _document is not null)
                {
                    // Works on a copy, so a throwing mixer leaves _document unchanged.
                    var candidate = _document with { };
                    candidate.FinalizedAudio = await RecordingMixer.FinalizeAsync(_artifacts.SessionDirectory, tracks);
                    _document = candidate;
                }
                // Not clean if interrupted, if any audio failed, or if the encoder ended on close,
                // resize or failure.
                var clean = !interrupted
                    && _gameAudio?.Failed != true && _microphone?.Failed != true
                    && capture is not (CaptureEnd.TargetClosed or CaptureEnd.TargetResized or CaptureEnd.EncoderFailed);
                // An encoder-side end overrides the requested reason, and an audio failure
                // overrides both.
                terminalReason = capture switch { CaptureEnd.TargetClosed => SessionEndReason.CaptureTargetClosed, CaptureEnd.TargetResized => SessionEndReason.CaptureTargetResized, CaptureEnd.EncoderFailed => SessionEndReason.CaptureFailure, _ => reason };
                if (_gameAudio?.Failed == true || _microphone?.Failed == true)
                    terminalReason = SessionEndReason.CaptureFailure;
                saved = clean && WriteDocument(SessionDocumentStatus.Completed, terminalReason);
                // A clean session whose Completed write failed is reported as SaveFailed.
                if (clean && !saved) terminalReason = SessionEndReason.SaveFailed;
                if (!clean) WriteDocument(SessionDocumentStatus.Interrupted, terminalReason);
                if (saved) UpdateDelivery();
                // Adds one track entry with a status of failed, no_samples, silent or encoded,
                // checked in that order.
                async Task Finalize(IsolatedAudioCapture? audio, string source, string stem)
                {
                    if (audio is null) return;
                    if (preparationOnly) await audio.DisposeAsync();
                    else await audio.FinalizeAsync();
                    tracks.Add(new AudioTrackDocument(source, preparationOnly ? stem + ".wav" : stem + ".m4a", audio.Failed ? "failed" : audio.CapturedFrames == 0 ? "no_samples" : audio.SignalFrames == 0 ? "silent" : "encoded", audio.SignalFrames, audio.CapturedFrames));
                }
            }
            catch (Exception captureOrFinalizeError)
            {
                // Any error while stopping or writing marks the session interrupted with
                // CaptureFailure, and records whether it was a permission problem.
                saved = false;
                PermissionFailed |= AdministratorRetry.IsPermission(captureOrFinalizeError);
                WriteDocument(SessionDocumentStatus.Interrupted, SessionEndReason.CaptureFailure);
                terminalReason = SessionEndReason.CaptureFailure;
            }
        }
        catch (Exception error)
        {
            // Catches only what the inner catch block itself throws. It is held so that cleanup
            // and Finished still run before it is rethrown.
            delayed = error;
        }
        // Each disposal has its own try block, so one failing dispose cannot skip the rest.
        try { if (_encoder is not null) await _encoder.DisposeAsync(); }
        catch { cleanupFailed = true; }
        try { if (_gameAudio is not null) await _gameAudio.DisposeAsync(); }
        catch { cleanupFailed = true; }
        try { if (_microphone is not null) await _microphone.DisposeAsync(); }
        catch { cleanupFailed = true; }
        _gameAudio = null;
        _microphone = null;
        _encoder = null;
        try { _output?.Dispose(); }
        catch { cleanupFailed = true; }
        _output = null;
        try { _device?.Dispose(); }
        catch { cleanupFailed = true; }
        _device = null;
        // A cleanup failure downgrades even a saved session to Interrupted.
        if (cleanupFailed)
        {
            saved = false;
            WriteDocument(SessionDocumentStatus.Interrupted, SessionEndReason.CaptureFailure);
        }
        // The target is cleared, so another PickAsync is needed before the next start.
        _timer.Stop(); _finalizing = false; _item = null; _processId = null; _window = IntPtr.Zero;
        var dir = _artifacts?.SessionDirectory ?? "";
        Publish();
        Finished?.Invoke(new RecorderResult(dir, saved, terminalReason));
        // Rethrows with the original stack trace after listeners have been told the result.
        if (delayed is not null) ExceptionDispatchInfo.Capture(delayed).Throw();
    }

    /// <summary>
    /// Adds pause statistics to the delivery record; it runs only for saved sessions. IO and access
    /// errors while saving are ignored.
    /// </summary>
    private void UpdateDelivery()
    {
        if (_artifacts is null) return;
        var delivery = DeliveryStore.Load(_artifacts.SessionDirectory);
        if (delivery is null) return;
        try
        {
            DeliveryStore.Save(_artifacts.SessionDirectory, delivery with
            {
                PauseCount = _pauseCount,
                PausedDurationMs = _pausedFor.ElapsedMilliseconds,
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns false when there is no session or the write failed. _document is replaced only on
    /// success. UpdatedAtUtc is never earlier than StartedAtUtc.
    /// </summary>
    private bool WriteDocument(SessionDocumentStatus status, SessionEndReason? reason)
    {
        if (_artifacts is null || _document is null || _timeline is null) return false;
        var now = DateTimeOffset.UtcNow;
        var candidate = _document with
        {
            MicrophoneHistory = _microphone?.History ?? _document.MicrophoneHistory,
            UpdatedAtUtc = now < _document.StartedAtUtc ? _document.StartedAtUtc : now
        };
        // Stores active time plus the credit, or the timeline's recorded duration when there is no
        // clock. The checked cast throws if the milliseconds overflow a long.
        candidate.RecordedDurationMilliseconds = checked((long)(_clock?.ActiveElapsed + _credit ?? _timeline.RecordedDuration).TotalMilliseconds);
        candidate.Status = status;
        candidate.EndReason = reason;
        try
        {
            _artifacts.Update(candidate);
            _document = candidate;
            return true;
        }
        catch (Exception error)
        {
            PermissionFailed |= AdministratorRetry.IsPermission(error);
            return false;
        }
    }

}
