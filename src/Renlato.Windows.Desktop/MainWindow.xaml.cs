/*
 * Runs one capture session of a single chosen window from this window. The user picks a window
 * with the system capture picker, confirms it, and enters a normal duration. Start then builds a
 * session folder, optional game and microphone audio captures, and a video encoder, all sharing
 * one CaptureClock. A 250 ms dispatcher timer polls for failures, for the target losing the
 * foreground (automatic pause and resume) and for timeline signals. Every ending runs
 * FinalizeCoreAsync through the current SessionOperation. The flags _starting, _finalizing and
 * _closingRequested gate the handlers and feed UpdatePresence, which drives the tray and the
 * toasts.
 */
using WinRT.Interop;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows;
using Renlato.Windows.Core;
using Renlato.Windows.Desktop.Capture;
using Renlato.Windows.Platform;
using GraphicsCaptureItem = global::Windows.Graphics.Capture.GraphicsCaptureItem;
using global::Windows.Storage;
using global::Windows.Storage.Streams;

namespace Renlato.Windows.Desktop;
/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
        /// <summary>
        /// Receives every activity that UpdatePresence computes; a non-null result is shown as a
        /// toast.
        /// </summary>
        readonly RecorderNotificationPolicy _notificationPolicy = new RecorderNotificationPolicy();
    /// <summary>
    /// Drives ClockTimer_Tick. It is started only once a session is recording, and it is stopped at
    /// both the start and the end of finalization.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _clockTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250),
    };
    RecorderTray? _tray;
    DesktopToasts? _toasts;
    /// <summary>
    /// Replaced on each Start attempt. FinalizeAsync and Window_Closing use whichever instance is
    /// current, and the initial instance lets a close before any start still query HasWork.
    /// </summary>
    SessionOperation _operation = new SessionOperation();
    /// <summary>
    /// The selected item, process id and window handle are valid only together and are always
    /// cleared together; a handle of 0 means nothing is selected.
    /// </summary>
    GraphicsCaptureItem? _selectedItem;
    uint? _selectedProcessId;
    nint _selectedWindowHandle;
    global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice? _direct3DDevice;
    WgcMp4Encoder? _encoder;
    IRandomAccessStream? _outputStream;
    SessionArtifactStore? _artifacts;
    SessionDocument? _document;
    SessionTimeline? _timeline;
    /// <summary>
    /// Shared by the encoder and both audio captures. WallElapsed feeds the timeline, while
    /// ActiveElapsed feeds the microphone check and the recorded duration.
    /// </summary>
    CaptureClock? _sessionClock;
    IsolatedAudioCapture? _microphone;
    IsolatedAudioCapture? _gameAudio;
    /// <summary>
    /// True for both manual and automatic pauses; _automaticPaused tells them apart.
    /// </summary>
    bool _paused;
    bool _automaticPaused;
    /// <summary>
    /// Makes the missing-microphone notification fire at most once per session; StartSessionAsync
    /// resets it.
    /// </summary>
    bool _microphoneWarningSent;
    bool _finalizing;
    /// <summary>
    /// Set by CompleteCloseAsync so that its second Close call passes straight through
    /// Window_Closing.
    /// </summary>
    bool _allowClose;
    bool _closingRequested;
    bool _starting;
    /// <summary>
    /// Shared by repeated close attempts, so the closing finalization runs only once.
    /// </summary>
    Task? _closeTask;

    void InitializeNotifications()
    {
        var language = Strings.DeviceLanguage();
        // A failure during a tray-driven pause or resume becomes a failure toast instead of
        // escaping the async lambda; Close is passed as the tray's exit action.
        _tray = new RecorderTray(this, language, async () =>
        {
            try
            {
                await PauseResumeAsync();
            }
            catch (Exception)
            {
                NotifyRecordingFailure();
            }
        }, Close);
        _toasts = new DesktopToasts(language, false, false, Dispatcher, _tray.Open);
        // The tray and toasts live exactly as long as the window.
        Closed += (_, _) =>
        {
            _tray.Dispose();
            _toasts.Dispose();
        };
    }

    /// <summary>
    /// Maps the flags to one activity by priority: closing, finalizing, no encoder (Preparing while
    /// _starting), timeline still Idle, automatic pause, manual pause, then recording. An automatic
    /// pause sets both _paused and _automaticPaused, so _automaticPaused is checked first and the
    /// result is PausedAutomatic. The timeline-Idle case covers the gap between creating the
    /// encoder and calling _timeline.Start in StartSessionAsync.
    /// </summary>
    void UpdatePresence()
    {
        var activity = RecorderActivity.Idle;
        if (_closingRequested)
        {
            activity = RecorderActivity.Closing;
        }
        else if (_finalizing)
        {
            activity = RecorderActivity.Finalizing;
        }
        else if (_encoder is null)
        {
            activity = _starting ? RecorderActivity.Preparing : RecorderActivity.Idle;
        }
        else if (_timeline?.Phase == SessionPhase.Idle)
        {
            activity = RecorderActivity.Preparing;
        }
        else if (_automaticPaused)
        {
            activity = RecorderActivity.PausedAutomatic;
        }
        else if (_paused)
        {
            activity = RecorderActivity.PausedManual;
        }
        else
        {
            activity = RecorderActivity.Recording;
        }
        _tray?.Update(activity, false);
        var toast = _notificationPolicy.Observe(activity);
        if (toast is not null) _toasts?.Show(toast);
    }

    void NotifyRecordingFailure()
    {
        // A close always finalizes as interrupted, and that status is never Completed. This check
        // keeps that close from also raising a failure toast.
        if (!_closingRequested)
            _toasts?.Show(new RecorderToast("notify_record_failed_title", "notify_record_failed_body"));
    }

    public MainWindow()
    {
        InitializeComponent();
        InitializeNotifications();
        // Handoff is allowed only when fully idle: no start in progress, no encoder, not
        // finalizing and not closing.
        SteamGames.CanHandoff = () => !_starting && _encoder is null && !_finalizing && !_closingRequested;
        SteamGames.ClientHandoffCompleted += ClearUnusedCaptureSelection;
        SteamGames.SelectedGameChanged += ClearUnusedCaptureSelection;
        _clockTimer.Tick += ClockTimer_Tick;
        Closing += Window_Closing;
    }

    void ClearUnusedCaptureSelection()
    {
        // The same idle test as CanHandoff, so a selection that a running or starting session
        // depends on is never dropped.
        if (!SteamGames.CanHandoff()) return;
        _selectedItem = null;
        _selectedProcessId = null;
        _selectedWindowHandle = 0;
        StartButton.IsEnabled = false;
        SelectionStatus.Text = "Selecione novamente a janela do jogo no consentimento do Windows.";
    }

    /// <summary>
    /// Clears the previous selection first, so every early return and every failure leaves nothing
    /// selected and Start stays disabled. Start is enabled only at the end of the fully confirmed
    /// path.
    /// </summary>
    async void SelectWindow_Click(object sender, RoutedEventArgs e)
    {
        if (_closingRequested) return;
        SelectWindowButton.IsEnabled = false;
        StartButton.IsEnabled = false;
        _selectedItem = null;
        _selectedProcessId = null;
        _selectedWindowHandle = 0;
        try
        {
            if (!global::Windows.Graphics.Capture.GraphicsCaptureSession.IsSupported())
            {
                SelectionStatus.Text = "Captura de janela não disponível neste Windows.";
                SelectionSize.Text = "Nenhuma gravação foi iniciada.";
                return;
            }
            var picker = new global::Windows.Graphics.Capture.GraphicsCapturePicker();
            // In a desktop app, a WinRT picker must be tied to an owning window handle before it
            // can show.
            InitializeWithWindow.Initialize(picker, new System.Windows.Interop.WindowInteropHelper(this).Handle);
            var item = await picker.PickSingleItemAsync();
            // A close may begin while the picker is open; in that case the method returns without
            // recording a selection.
            if (_closingRequested) return;
            if (item is null)
            {
                SelectionStatus.Text = "Seleção cancelada";
                SelectionSize.Text = "Nenhuma gravação foi iniciada.";
                return;
            }
            _selectedItem = item;
            var owner = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Anything other than Resolved, for example AmbiguousProcess, rejects the pick and
            // clears the partial selection.
            var resolution = WindowCaptureTarget.ResolveProcess(item, owner,
                out var resolvedProcessId, out var resolvedWindowHandle);
            if (resolution != WindowTargetResolution.Resolved)
            {
                _selectedItem = null;
                _selectedProcessId = null;
                SelectionStatus.Text = resolution == WindowTargetResolution.AmbiguousProcess
                    ? "Não foi possível identificar um processo único para a janela."
                    : "Não foi possível confirmar a janela selecionada.";
                SelectionSize.Text = "Escolha a janela do jogo; telas inteiras e janelas não identificadas são recusadas.";
                StartButton.IsEnabled = false;
                return;
            }
            var choice = System.Windows.MessageBox.Show(this,
                $"Gravar somente a janela ‘{item.DisplayName}’ e o áudio autorizado?\n" +
                "Outras janelas não serão selecionadas automaticamente.",
                "Confirmar janela do jogo",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question);
            if (choice != System.Windows.MessageBoxResult.OK)
            {
                _selectedItem = null;
                StartButton.IsEnabled = false;
                return;
            }
            // Checked again after the modal dialog, because the target may have gone away while it
            // was open; the exception lands in the catch below and is shown there.
            if (!WindowCaptureTarget.IsCurrent(resolvedWindowHandle, resolvedProcessId))
                throw new InvalidOperationException("Selected target no longer exists.");
            // The stored capture item is rebuilt from the resolved handle. The picker's item is
            // used only for its display name and initial size.
            _selectedItem = WindowCaptureTarget.CreateForWindow(resolvedWindowHandle);
            _selectedProcessId = resolvedProcessId;
            _selectedWindowHandle = resolvedWindowHandle;
            SelectionStatus.Text = "Janela selecionada";
            SelectionSize.Text = $"Área inicial: {item.Size.Width} × {item.Size.Height}.";
            StartButton.IsEnabled = true;
        }
        catch (Exception error)
        {
            // The HResult is shown as eight hex digits; for example, -2147467259 displays as
            // 0x80004005.
            SelectionStatus.Text = $"Não foi possível selecionar a janela (0x{error.HResult:X8}).";
            SelectionSize.Text = "Nenhuma gravação foi iniciada. Tente selecionar novamente.";
        }
        finally
        {
            // Re-enabled unless a close is pending or a recording is running.
            SelectWindowButton.IsEnabled = !_closingRequested && _encoder is null;
        }
    }

    /// <summary>
    /// Ignores clicks while any session work is active. It validates the selection, which must
    /// still be current, and the duration, then runs StartSessionAsync under a new
    /// SessionOperation. A failure or cancellation finalizes the partly built session as
    /// interrupted.
    /// </summary>
    async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (_closingRequested || _starting || _encoder is not null || _finalizing)
            return;
        // The minutes must parse and exceed 1, so "1" is rejected and "2" is accepted. The upper
        // bound keeps minutes plus DefaultRecordedGrace inside the TimeSpan range used when the
        // CaptureClock is built.
        if (_selectedItem is null || _selectedProcessId is not { } selectedProcessId
            || !WindowCaptureTarget.IsCurrent(_selectedWindowHandle, selectedProcessId)
            || !int.TryParse(NormalDurationMinutes.Text, out var minutes)
            || minutes <= 1
            || minutes > TimeSpan.MaxValue.TotalMinutes - SessionTimeline.DefaultRecordedGrace.TotalMinutes)
        {
            SelectionStatus.Text = "Informe a duração normal em minutos (mais de 1) e selecione a janela.";
            return;
        }
        // Set before the first await, so a second click returns early, presence reports Preparing,
        // and CanHandoff becomes false before availability is refreshed.
        _starting = true;
        UpdatePresence();
        SteamGames.UpdateCaptureAvailability();
        _operation = new SessionOperation();
        try
        {
            await _operation.Start(token => StartSessionAsync(minutes, token));
        }
        catch (OperationCanceledException) when (_closingRequested)
        {
            await FinalizeAsync(SessionEndReason.ProcessInterrupted, true);
            return;
        }
        catch (Exception error)
        {
            // Finalizes whatever was built before the failure; interrupted is true, so no mixing
            // is attempted.
            await FinalizeAsync(_closingRequested
                    ? SessionEndReason.ProcessInterrupted
                    : SessionEndReason.CaptureFailure,
                true);
            if (!_closingRequested)
                SelectionStatus.Text = $"A gravação não pôde ser iniciada (0x{error.HResult:X8}); arquivo local preservado.";
            return;
        }
        finally
        {
            // Runs after any finalization above, so presence leaves Preparing only once cleanup is
            // done.
            _starting = false;
            SteamGames.UpdateCaptureAvailability();
            UpdatePresence();
        }
    }

    /// <summary>
    /// Each step stores its result in a field before the next step begins, and cancellation is
    /// checked between the awaited steps. FinalizeCoreAsync can therefore release whatever exists
    /// when a step fails. The order is: store and document, timeline, video file and stream,
    /// Direct3D device, clock, optional audio, audio start, encoder, and finally the timeline
    /// start.
    /// </summary>
    async Task StartSessionAsync(int minutes, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var item = _selectedItem ?? throw new InvalidOperationException("No selected window.");
        StartButton.IsEnabled = false;
        SelectWindowButton.IsEnabled = false;
        // With these cleared, WriteDocument returns false until the new store, document and
        // timeline exist, so an early failure cannot rewrite the previous session's document.
        _sessionClock = null;
        _timeline = null;
        _document = null;
        _artifacts = null;
        _microphoneWarningSent = false;
        AudioStatus.Text = "";
        SelectionStatus.Text = "Preparando a gravação de vídeo…";

        var appDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Renlato", "Playtest", "Sessions");
        _artifacts = SessionArtifactStore.Create(appDirectory, out var document);
        _document = document;
        _timeline = new SessionTimeline(TimeSpan.FromMinutes(minutes));
        var folder = await StorageFolder.GetFolderFromPathAsync(_artifacts.SessionDirectory);
        cancellationToken.ThrowIfCancellationRequested();
        // FailIfExists makes the call throw if the video file is already present in the new
        // session directory.
        var file = await folder.CreateFileAsync("recording-video.mp4", CreationCollisionOption.FailIfExists);
        cancellationToken.ThrowIfCancellationRequested();
        var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        _outputStream = stream;
        cancellationToken.ThrowIfCancellationRequested();
        _direct3DDevice = Direct3D11Helpers.CreateDevice();
        // The clock limit is the normal duration plus DefaultRecordedGrace; for example, 30
        // minutes becomes 30 minutes plus that grace.
        _sessionClock = new CaptureClock(
            TimeSpan.FromMinutes(minutes) + SessionTimeline.DefaultRecordedGrace);
        if (GameAudioConsent.IsChecked == true)
        {
            var audioPath = Path.Combine(_artifacts.SessionDirectory, "recording.game.wav");
            // Game audio is tied to the resolved process id; the microphone capture below takes no
            // process.
            _gameAudio = await IsolatedAudioCapture.CreateAsync(
                audioPath,
                _sessionClock,
                _selectedProcessId ?? throw new InvalidOperationException("No selected process."));
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (MicrophoneConsent.IsChecked == true)
        {
            var audioPath = Path.Combine(_artifacts.SessionDirectory, "recording.mic.wav");
            _microphone = await IsolatedAudioCapture.CreateAsync(audioPath, _sessionClock);
        }
        cancellationToken.ThrowIfCancellationRequested();
        _gameAudio?.Start();
        _microphone?.Start();
        _encoder = new WgcMp4Encoder(_direct3DDevice, item, _sessionClock);
        await _encoder.StartAsync(stream, 8_000_000, 30, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Started only after the encoder is running. Until then the phase is Idle, which
        // FinalizeCoreAsync treats as not started: its audio is disposed and the tracks point at
        // the .wav files.
        _timeline.Start(TimeSpan.Zero);
        _paused = false;
        _automaticPaused = false;
        PauseButton.Content = "Pausar";
        GameAudioConsent.IsEnabled = false;
        MicrophoneConsent.IsEnabled = false;
        var startedAt = DateTimeOffset.UtcNow;
        // StartedAtUtc and UpdatedAtUtc begin equal; WriteDocument never sets UpdatedAtUtc earlier
        // than StartedAtUtc.
        _document = _document with { StartedAtUtc = startedAt, UpdatedAtUtc = startedAt, Status = SessionDocumentStatus.Recording };
        _artifacts.Update(_document);
        _clockTimer.Start();
        PauseButton.IsEnabled = true;
        StopButton.IsEnabled = true;
        SelectionStatus.Text = "Gravando vídeo da janela selecionada";
        SelectionSize.Text = $"ID local: {_document.SessionId}. Áudios autorizados em faixas separadas.";
        // The tick auto-pauses whenever the target is not in the foreground, so focus moves to the
        // target here and again on manual resume.
        WindowCaptureTarget.BringToForeground(_selectedWindowHandle);
        UpdatePresence();
    }

    async void PauseResume_Click(object sender, RoutedEventArgs e)
    {
        await PauseResumeAsync();
    }

    /// <summary>
    /// Handles three cases. During an automatic pause, a click turns it into a manual pause:
    /// _paused stays true and the tick no longer auto-resumes. When recording, the timeline is
    /// paused first, and if that reports an expired grace the session finalizes instead. When
    /// paused manually, it resumes.
    /// </summary>
    async Task PauseResumeAsync()
    {
        if (_closingRequested) return;
        if (_finalizing || _timeline is null || _sessionClock is null || _encoder is null || _document is null) return;
        if (_automaticPaused)
        {
            _automaticPaused = false;
            PauseButton.Content = "Retomar";
            SelectionStatus.Text = "Pausa manual; retome quando estiver pronto.";
            UpdatePresence();
            return;
        }
        if (!_paused)
        {
            var update = _timeline.Pause(_sessionClock.WallElapsed);
            NotifySignals(update);
            if (update.Signals.Contains(SessionSignal.GraceExpired))
            {
                await FinalizeAsync(SessionEndReason.GraceExpired, false);
                return;
            }
            _encoder.Pause();
            _paused = true;
            PauseButton.Content = "Retomar";
            SelectionStatus.Text = "Gravação pausada";
            // A failed document write only shows a message; the pause itself stands.
            if (!WriteDocument(SessionDocumentStatus.Paused)) SelectionSize.Text = "Não foi possível atualizar o estado JSON; o arquivo de vídeo continua local.";
        }
        else
        {
            WindowCaptureTarget.BringToForeground(_selectedWindowHandle);
            _timeline.Resume(_sessionClock.WallElapsed);
            _encoder.Resume();
            _paused = false;
            PauseButton.Content = "Pausar";
            SelectionStatus.Text = "Gravando vídeo da janela selecionada";
            if (!WriteDocument(SessionDocumentStatus.Recording)) SelectionSize.Text = "Não foi possível atualizar o estado JSON; o arquivo de vídeo continua local.";
        }
        UpdatePresence();
    }

    /// <summary>
    /// The Stop result decides between GraceExpired and UserStop. FinalizeCoreAsync then stops the
    /// timeline again, because interrupted is false.
    /// </summary>
    async void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (_timeline is null || _sessionClock is null) return;
        var reason = _timeline.Stop(_sessionClock.WallElapsed).Signals.Contains(SessionSignal.GraceExpired)
            ? SessionEndReason.GraceExpired
            : SessionEndReason.UserStop;
        await FinalizeAsync(reason, false);
    }

    /// <summary>
    /// Checks run in a fixed order, and each finalization returns at once: audio failure, a resized
    /// target, a closed target, the microphone warning, the automatic pause or resume, the encoder
    /// having ended on its own, and finally the timeline tick.
    /// </summary>
    async void ClockTimer_Tick(object? sender, EventArgs e)
    {
        if (_timeline is null || _sessionClock is null || _encoder is null || _finalizing) return;
        if (_gameAudio?.Failed == true || _microphone?.Failed == true)
        {
            await FinalizeAsync(SessionEndReason.CaptureFailure, true);
            return;
        }
        if (_encoder.TargetResized) { await FinalizeAsync(SessionEndReason.CaptureTargetResized, true); return; }
        if (_encoder.TargetClosed) { await FinalizeAsync(SessionEndReason.CaptureTargetClosed, true); return; }
        // After 20 seconds of active time with no signal frames, the warning text is set on every
        // tick. The notification fires only once, and only if opted in. The sent flag is set even
        // when notifications are off, so turning them on later shows nothing.
        if (_microphone is not null
            && _sessionClock.ActiveElapsed >= TimeSpan.FromSeconds(20)
            && _microphone.SignalFrames == 0)
        {
            AudioStatus.Text = "Microfone sem sinal. Confira o dispositivo e o mute; sua voz pode não estar sendo gravada.";
            if (!_microphoneWarningSent && OptionalNotifications.IsChecked == true)
                SessionNotification.Show(new System.Windows.Interop.WindowInteropHelper(this).Handle, true, true);
            _microphoneWarningSent = true;
        }
        else if (_microphone?.SignalFrames > 0)
            AudioStatus.Text = "Sinal do microfone detectado; confirme a clareza da voz na reprodução.";
        var targetActive = WindowCaptureTarget.IsForeground(_selectedWindowHandle);
        // An automatic pause happens only while recording. A manual pause is never auto-resumed,
        // because the resume branch requires _automaticPaused.
        if (!_paused && !targetActive)
        {
            var update = _timeline.Pause(_sessionClock.WallElapsed);
            NotifySignals(update);
            if (update.Signals.Contains(SessionSignal.GraceExpired))
            {
                await FinalizeAsync(SessionEndReason.GraceExpired, false);
                return;
            }
            _encoder.Pause();
            _paused = true;
            _automaticPaused = true;
            PauseButton.Content = "Manter pausa";
            SelectionStatus.Text = "Pausado: volte à janela do jogo para continuar.";
            WriteDocument(SessionDocumentStatus.Paused);
        }
        else if (_paused && _automaticPaused && targetActive)
        {
            _timeline.Resume(_sessionClock.WallElapsed);
            _encoder.Resume();
            _paused = false;
            _automaticPaused = false;
            PauseButton.Content = "Pausar";
            SelectionStatus.Text = "Gravando vídeo da janela selecionada";
            WriteDocument(SessionDocumentStatus.Recording);
        }
        // The encoder finished while the timeline was still active. A reached deadline ends with
        // GraceExpired, not interrupted. Otherwise a closed target ends as interrupted with
        // CaptureTargetClosed, and anything else as interrupted with CaptureFailure.
        if (_encoder.Completion.IsCompleted && _timeline.Phase is SessionPhase.Recording or SessionPhase.Paused or SessionPhase.Grace or SessionPhase.GracePaused)
        {
            await FinalizeAsync(_encoder.DeadlineReached ? SessionEndReason.GraceExpired
                : _encoder.TargetClosed ? SessionEndReason.CaptureTargetClosed : SessionEndReason.CaptureFailure,
                !_encoder.DeadlineReached);
            return;
        }
        // The "hh" format shows only the hours within a day; for example, 3725 seconds shows as
        // 01:02:05, and 25 hours shows as 01:00:00.
        var tick = _timeline.Tick(_sessionClock.WallElapsed);
        NotifySignals(tick);
        UpdatePresence();
        SelectionSize.Text = $"Tempo gravado: {tick.RecordedDuration:hh\\:mm\\:ss}.";
        if (tick.Signals.Contains(SessionSignal.GraceExpired))
            await FinalizeAsync(SessionEndReason.GraceExpired, false);
    }

    /// <summary>
    /// Both signals can arrive in one update; the grace message is written second, so its text is
    /// the one that stays.
    /// </summary>
    void NotifySignals(TimelineUpdate update)
    {
        if (update.Signals.Contains(SessionSignal.WarningOneMinute))
        {
            SelectionStatus.Text = "Falta 1 minuto para o fim do tempo normal.";
            if (OptionalNotifications.IsChecked == true)
                SessionNotification.Show(new System.Windows.Interop.WindowInteropHelper(this).Handle, true, true);
        }
        if (update.Signals.Contains(SessionSignal.GraceStarted))
        {
            SelectionStatus.Text = "O tempo normal terminou; a gravação continua por mais 5 minutos.";
            if (OptionalNotifications.IsChecked == true)
                SessionNotification.Show(new System.Windows.Interop.WindowInteropHelper(this).Handle, true, true);
        }
    }

    /// <summary>
    /// Every ending goes through the current SessionOperation's Finalize, with FinalizeCoreAsync as
    /// the work.
    /// </summary>
    Task FinalizeAsync(SessionEndReason reason, bool interrupted)
    {
        return _operation.Finalize(() => FinalizeCoreAsync(reason, interrupted));
    }

    /// <summary>
    /// The try block stops the timeline, clock and encoder, closes the stream and device, finalizes
    /// or discards the audio, records the tracks, mixes only after a clean stop, and writes the
    /// final status. The catch marks the session interrupted. The finally block disposes every
    /// resource with each step guarded on its own, clears the fields and selection, resets the UI
    /// and raises a failure toast unless the status is Completed.
    /// </summary>
    async Task FinalizeCoreAsync(SessionEndReason reason, bool interrupted)
    {
        _finalizing = true;
        UpdatePresence();
        SteamGames.UpdateCaptureAvailability();
        _clockTimer.Stop();
        PauseButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        SelectionStatus.Text = "Finalizando arquivos locais…";
        // Written before anything stops; it returns false without effect when no document exists
        // yet.
        WriteDocument(SessionDocumentStatus.Finalizing);
        // Stays Requested when no encoder was ever created.
        var captureEnd = CaptureEnd.Requested;
        // Captured before Interrupt or Stop can change the phase; Idle means _timeline.Start never
        // ran.
        var timelineNotStarted = _timeline?.Phase == SessionPhase.Idle;

        try
        {
            if (_timeline is not null && _sessionClock is not null)
            {
                if (interrupted)
                {
                    _timeline.Interrupt(_sessionClock.WallElapsed);
                }
                else
                {
                    _timeline.Stop(_sessionClock.WallElapsed);
                }
            }
            _sessionClock?.Stop();
            if (_encoder is not null)
            {
                captureEnd = await _encoder.StopAsync();
            }
            // Released here once the encoder has stopped. The fields are cleared, so the matching
            // calls in the finally block do nothing.
            _outputStream?.Dispose();
            _outputStream = null;
            _direct3DDevice?.Dispose();
            _direct3DDevice = null;
            var tracks = new List<AudioTrackDocument>();
            if (_gameAudio is not null)
            {
                // A session that never started discards its audio and points at the .wav file; a
                // started session finalizes it and points at the .m4a file.
                if (timelineNotStarted)
                {
                    await _gameAudio.DisposeAsync();
                }
                else
                {
                    await _gameAudio.FinalizeAsync();
                }
                // The track status is chosen in this order: failed, then no_samples when nothing
                // was captured, then silent when no frame had signal, then encoded. For example,
                // 48000 captured frames with 0 signal frames gives "silent".
                tracks.Add(new AudioTrackDocument(
                    "selected_process_tree",
                    timelineNotStarted ? "recording.game.wav" : "recording.game.m4a",
                    _gameAudio.Failed ? "failed" : _gameAudio.CapturedFrames == 0 ? "no_samples"
                    : _gameAudio.SignalFrames == 0 ? "silent" : "encoded",
                    _gameAudio.SignalFrames, _gameAudio.CapturedFrames));
            }
            if (_microphone is not null)
            {
                if (timelineNotStarted)
                {
                    await _microphone.DisposeAsync();
                }
                else
                {
                    await _microphone.FinalizeAsync();
                }
                tracks.Add(new AudioTrackDocument(
                    "microphone",
                    timelineNotStarted ? "recording.mic.wav" : "recording.mic.m4a",
                    _microphone.Failed ? "failed" : _microphone.CapturedFrames == 0 ? "no_samples"
                    : _microphone.SignalFrames == 0 ? "silent" : "encoded",
                    _microphone.SignalFrames, _microphone.CapturedFrames));
            }
            if (_document is not null) _document = _document with { AudioTracks = tracks };
            if (_microphone is not null && _microphone.SignalFrames == 0) AudioStatus.Text = "O microfone não teve sinal nesta sessão. A voz não foi validada; confira o dispositivo antes de tentar novamente.";
            // Mixing runs only for a normal stop that the encoder also reports as Requested. The
            // result goes onto a shallow copy, and _document is replaced only after the mixer
            // returns; if the mixer throws, the catch path applies.
            if (!interrupted && captureEnd == CaptureEnd.Requested && _artifacts is not null && _document is not null)
            {
                var draft = _document with { };
                draft.FinalizedAudio = await RecordingMixer.FinalizeAsync(_artifacts.SessionDirectory, tracks);
                _document = draft;
            }
            var hadCaptureFailure = interrupted || _gameAudio?.Failed == true || _microphone?.Failed == true
                || captureEnd is CaptureEnd.TargetClosed or CaptureEnd.TargetResized or CaptureEnd.EncoderFailed;
            // An abnormal encoder end overrides the requested reason, and an audio failure
            // overrides both. For example, a user Stop while the encoder reports TargetClosed ends
            // as CaptureTargetClosed with status Interrupted.
            var effectiveEnd = captureEnd switch
            {
                CaptureEnd.TargetClosed => SessionEndReason.CaptureTargetClosed,
                CaptureEnd.TargetResized => SessionEndReason.CaptureTargetResized,
                CaptureEnd.EncoderFailed => SessionEndReason.CaptureFailure,
                _ => reason,
            };
            if (_gameAudio?.Failed == true || _microphone?.Failed == true)
                effectiveEnd = SessionEndReason.CaptureFailure;
            if (WriteDocument(hadCaptureFailure ? SessionDocumentStatus.Interrupted : SessionDocumentStatus.Completed, effectiveEnd))
            {
                SelectionStatus.Text = hadCaptureFailure
                    ? "A captura foi interrompida; os arquivos locais foram mantidos."
                    : "MP4 local encerrado; valide a reprodução antes de compartilhar.";
                // When the grace expires, the window is restored and brought forward.
                if (reason == SessionEndReason.GraceExpired)
                {
                    WindowState = WindowState.Normal;
                    Activate();
                    if (OptionalNotifications.IsChecked == true)
                        SessionNotification.Show(new System.Windows.Interop.WindowInteropHelper(this).Handle, true, true);
                }
            }
            else
            {
                SelectionStatus.Text = "Os arquivos locais foram mantidos, mas não foi possível salvar o estado final. A sessão não está pronta para envio.";
            }
        }
        catch
        {
            WriteDocument(SessionDocumentStatus.Interrupted, SessionEndReason.CaptureFailure);
            SelectionStatus.Text = "A finalização falhou; os arquivos locais foram mantidos.";
        }
        finally
        {
            // Each disposal has its own try, so one failure does not skip the rest. Any failure
            // marks the session Interrupted, even one that was just written as Completed.
            var cleanupFailed = false;
            try { if (_encoder is not null) await _encoder.DisposeAsync(); } catch { cleanupFailed = true; }
            try { if (_gameAudio is not null) await _gameAudio.DisposeAsync(); } catch { cleanupFailed = true; }
            try { if (_microphone is not null) await _microphone.DisposeAsync(); } catch { cleanupFailed = true; }
            _gameAudio = null;
            _microphone = null;
            _encoder = null;
            try { _outputStream?.Dispose(); } catch { cleanupFailed = true; }
            _outputStream = null;
            try { _direct3DDevice?.Dispose(); } catch { cleanupFailed = true; }
            _direct3DDevice = null;
            if (cleanupFailed)
            {
                WriteDocument(SessionDocumentStatus.Interrupted, SessionEndReason.CaptureFailure);
                SelectionStatus.Text = "A liberação da captura falhou; arquivos locais preservados e sessão marcada como interrompida.";
            }
            _clockTimer.Stop();
            _finalizing = false;
            SteamGames.UpdateCaptureAvailability();
            // The selection is cleared after every session, so a new recording needs a fresh pick.
            _selectedItem = null;
            _selectedProcessId = null;
            _selectedWindowHandle = 0;
            StartButton.IsEnabled = false;
            SelectWindowButton.IsEnabled = !_closingRequested;
            GameAudioConsent.IsEnabled = true;
            MicrophoneConsent.IsEnabled = true;
            UpdatePresence();
            // Completed survives only a successful final write with no failure and a clean
            // release; every other outcome raises the failure toast, which is suppressed during a
            // close.
            if (_document?.Status != SessionDocumentStatus.Completed)
                NotifyRecordingFailure();
        }
    }

    /// <summary>
    /// Returns false when the store, document or timeline is missing, or when Update throws;
    /// _document is replaced only on success. A null reason clears EndReason, as in every
    /// intermediate write. The checked cast sits outside the try, so an overflow propagates as
    /// OverflowException instead of returning false.
    /// </summary>
    bool WriteDocument(SessionDocumentStatus status, SessionEndReason? reason = null)
    {
        if (_artifacts is null || _document is null || _timeline is null) return false;
        var now = DateTimeOffset.UtcNow;
        var candidate = _document with { UpdatedAtUtc = now < _document.StartedAtUtc ? _document.StartedAtUtc : now };
        // Prefers the clock's active time over the timeline's recorded time; for example, 90.5
        // seconds is stored as 90500.
        candidate.RecordedDurationMilliseconds = checked((long)(_sessionClock?.ActiveElapsed ?? _timeline.RecordedDuration).TotalMilliseconds);
        candidate.Status = status;
        candidate.EndReason = reason;
        try { _artifacts.Update(candidate); _document = candidate; return true; }
        catch { return false; }
    }

    /// <summary>
    /// On the first pass this marks the window as closing, stops the clock and cancels any startup.
    /// If nothing is running, the close proceeds; otherwise it is cancelled and CompleteCloseAsync
    /// runs once. Repeated Closing events await the same task.
    /// </summary>
    async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose) return;
        _closingRequested = true;
        UpdatePresence();
        SteamGames.UpdateCaptureAvailability();
        _sessionClock?.Stop();
        _operation.CancelStartup();
        if (!_operation.HasWork && _encoder is null) return;
        e.Cancel = true;
        _closeTask ??= CompleteCloseAsync();
        await _closeTask;
    }

    /// <summary>
    /// Finalizes as interrupted, then yields at Background priority so pending dispatcher work runs
    /// before the window closes again. On that second close, _allowClose lets Window_Closing return
    /// at once.
    /// </summary>
    async Task CompleteCloseAsync()
    {
        await FinalizeAsync(SessionEndReason.ProcessInterrupted, true);
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        _allowClose = true;
        Close();
    }

}
