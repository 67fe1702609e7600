/*
 * Drives the playtest window through its steps (access code, confirmation, game setup, recording,
 * automatic send, notes and done) by rebuilding the whole screen from the flow's current step
 * after each action. User actions go through Run, which lets the step's async work mark the window
 * busy, turns failures into a status message and renders again when the work ends. Recorder events
 * update the live panel, tray presence and game cleanup outside that path. Shared flags such as
 * _busy, _sendRunning and _closing decide which controls are enabled and whether rendering happens
 * at all. Status text is kept as a delegate so it can be evaluated again in a newly chosen
 * language.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Renlato.Windows.Platform;
using Renlato.Windows.Steam;

namespace Renlato.Windows.Desktop;

public partial class PlayerWindow
{
    /// <summary>
    /// Latest progress report of the private-game download in progress; it is reset to null when a
    /// download starts and when it ends, and RenderDownloadProgress turns it into the download
    /// text.
    /// </summary>
    GameDownloadProgress? _downloadProgress;
    /// <summary>
    /// Tick count, in milliseconds, of the last running-game probe made by IsGameOpen; with
    /// _gameOpen it forms a cache that is reused for up to 1.5 seconds.
    /// </summary>
    long _gameOpenAt;
    bool _gameOpen;
    /// <summary>
    /// Tray and toasts are created in InitializeNotifications and disposed when the window closes;
    /// callers use ?. on them.
    /// </summary>
    RecorderTray? _tray;
    DesktopToasts? _toasts;
    /// <summary>
    /// Turns each activity computed in UpdatePresence into an optional lifecycle toast.
    /// </summary>
    readonly RecorderNotificationPolicy _notificationPolicy = new();
    /// <summary>
    /// _busy is set by SetBusy and cleared by Run's finally block or by the steps that stop early;
    /// _sendRunning is true only while SendAsync runs; _closing stops Render and most UI updates;
    /// _keepGameForContinuation and _pauseClosed mark a recording ended by pause timeout whose game
    /// stays open until a send releases it.
    /// </summary>
    bool _dev, _permissionFailed, _restartRequested, _closeStarted, _gameCleanupFailed,
        _busy, _sendRunning, _sendFailed, _closeDone, _closing, _keepGameForContinuation, _pauseClosed;
    /// <summary>
    /// The active UI language; ChooseLanguage replaces it and pushes the new value to the API,
    /// microphone, tray and toasts.
    /// </summary>
    string _lang;
    readonly string _languagePath;
    /// <summary>
    /// _statusText holds the delegate behind the current status line so it can be re-evaluated
    /// after a language change; _recordNote is a one-time message that RenderRecord shows and then
    /// clears.
    /// </summary>
    Func<string>? _statusText, _recordNote;
    readonly PlayerFlow _flow;
    readonly Capture.PlayerRecorder _recorder;
    readonly GameInstaller _installer;
    readonly string _alertPath;
    PrivateGameProcess? _gameProcess;
    /// <summary>
    /// Cancellation source of the running private download, or null; the progress callback compares
    /// against it to drop reports from a download that has already ended.
    /// </summary>
    CancellationTokenSource? _download;
    /// <summary>
    /// _activeWork is the task most recently started through Run; _gameCleanup must be complete
    /// before CanRestart allows an administrator relaunch.
    /// </summary>
    Task _activeWork = Task.CompletedTask, _gameCleanup = Task.CompletedTask;
    /// <summary>
    /// Keys of the confirm and notes views last built, so their checkboxes and answers survive
    /// re-renders of the same enrollment and are rebuilt only when it changes.
    /// </summary>
    string? _confirmContext, _notesContext;
    /// <summary>
    /// Last recorder phase written to diagnostics, so a phase is logged only when it changes.
    /// </summary>
    Capture.RecorderPhase? _lastPhase;
    RecordingEvents? _recordingEvents;
    readonly SteamDiscovery _discovery = new(new SteamFiles());
    /// <summary>
    /// Token passed to every flow, discovery and recorder wait in this window.
    /// </summary>
    CancellationTokenSource _work = new();
    AudioNotice _sentAudioNotice = AudioNotice.None;
    readonly List<CheckBox> _boxCheckBoxes = [];
    readonly Dictionary<string, ComboBox> _noteAnswers = [];
    readonly DiagnosticsCollector _diag = new();
    Task _diagnosticsSave = Task.CompletedTask;
    /// <summary>
    /// Session folder that diagnostics were last saved to; empty means none. A new recording cuts
    /// the collector and clears it, and SendAsync re-saves into it after a send attempt.
    /// </summary>
    string _diagSessionDirectory = "";
    /// <summary>
    /// Refreshes the live recording panel once per second; OnRecorderChanged starts it while
    /// recording or paused and stops it in every other phase.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _liveTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    /// <summary>
    /// Original position of the Primary button inside BodyStack, captured the first time
    /// PlacePrimary runs; -1 means not captured yet.
    /// </summary>
    int _primaryBodyIndex = -1;
    readonly List<(Border Border, TextBlock Text)> _codeCells = [];

    internal PlayerWindow(PlayerOptions options)
    {
        InitializeComponent();
        _lang = options.Language;
        // Data lives under the user's local application data by default; fixture endpoints use a
        // folder beside the executable and dev endpoints use DevData's folder, so test runs keep
        // separate settings, sessions and games.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renlato", "Playtest");
        if (options.Endpoint.IsFixture) root = Path.Combine(AppContext.BaseDirectory, "fixture-data");
        else if (options.Endpoint.IsDev) root = DevData.Folder();
        _languagePath = Path.Combine(root, "language-choice");
        new PlayerWindowPlacement(this, Path.Combine(root, "window-placement"));
        _alertPath = Path.Combine(root, "alert-choice");
        // A language given as an override wins; otherwise a previously saved choice is used,
        // falling back to the language in the options.
        _lang = options.LanguageOverride ? options.Language : LanguageChoice.Read(_languagePath) ?? options.Language;
        var sessions = Path.Combine(root, "Sessions");
        _flow = new PlayerFlow(new PlatformApi(options.Endpoint, AppVersion, _lang), InstallIdStore.GetOrCreate(Path.Combine(root, "install-id")), sessions, AppVersion, () => DeviceSnapshotCache.Current);
        // The flow is asked to retry recording cleanup at startup, before anything is rendered, so
        // leftovers from an earlier run are handled first.
        _flow.RetryCleanup();
        _recorder = new Capture.PlayerRecorder(this, sessions, options.DevElapsedOffset, options.DevTestMode);
        InitializeNotifications(options);
        _installer = new GameInstaller(Path.Combine(root, "Games"), options.Endpoint);
        // Stale game installs are removed at startup. A failure is shown as a status, and a
        // permission failure sets _permissionFailed, which makes Render offer the administrator
        // retry button.
        try { _installer.CleanStale(); _permissionFailed |= _installer.CleanupPermissionFailed; }
        catch (Exception e) { _permissionFailed |= AdministratorRetry.IsPermission(e); _gameCleanupFailed = true; SetStatus(() => L("game_cleanup_failed"), true); }
        var alerts = Core.AlertChoice.Read(_alertPath);
        AlertSoundBox.IsChecked = alerts.Sound;
        AlertNotificationBox.IsChecked = alerts.Notification;
        Microphone.Initialize(_lang, Path.Combine(root, "microphone-choice"));
        Microphone.DeviceChanged = _recorder.SwitchMicrophoneAsync;
        // While idle on the record step, the start button follows microphone sound detection,
        // because StartAllowed requires detected sound.
        Microphone.SoundDetectedChanged += () => { if (_flow.Step == PlayerStep.Record && _recorder.Phase == Capture.RecorderPhase.Idle) Primary.IsEnabled = StartAllowed; };
        _recorder.Changed += OnRecorderChanged;
        _recorder.Finished += OnRecorderFinished;
        // Each timer tick redraws the live panel from a fresh recorder snapshot, but only on the
        // record step and while the window is not closing.
        _liveTimer.Tick += (_, _) => { if (!_closing && _flow.Step == PlayerStep.Record) UpdateLive(_recorder.Snapshot); };
        Closed += (_, _) => _liveTimer.Stop();
        _dev = options.Endpoint.IsDev;
        Title = AppTitleText();
        AppTitle.Text = AppTitleText();
        if (options.Endpoint.IsFixture) { FixtureBanner.Visibility = Visibility.Visible; FixtureText.Text = L("fixture_banner"); }
        Closing += Window_Closing;
        BuildCodeCells();
        HookUnhandledErrors();
        // On first load, a player with no saved language must pick one, and cancelling the dialog
        // closes the window. After that, unsendable recordings are offered for discard before the
        // first render, and then a link code passed in the options is applied.
        Loaded += (_, _) =>
        {
            if (LanguageChoice.Read(_languagePath) is null && !ChooseLanguage()) { Close(); return; }
            OfferDiscardOfUnsendableRecordings();
            Render();
            if (options.LinkCode is { } linkCode) OpenAccessCode(linkCode);
            // The device snapshot is given physical pixels: the primary screen size in
            // device-independent units times the scale from PrimaryDpiScale, so a 1536×864 screen
            // at scale 1.25 is reported as 1920×1080.
            var dpi = DeviceSnapshotCache.PrimaryDpiScale(VisualTreeHelper.GetDpi(this).DpiScaleX);
            DeviceSnapshotCache.StartOnce(AppVersion, (int)(SystemParameters.PrimaryScreenWidth * dpi), (int)(SystemParameters.PrimaryScreenHeight * dpi), dpi);
        };
    }

    void InitializeNotifications(PlayerOptions options)
    {
        // Tray pause/resume goes through Run, so it gets the same busy guard and error handling as
        // the window's own buttons; the tray's close action closes this window.
        _tray = new RecorderTray(this, _lang, () => Run(_recorder.PauseResumeAsync), Close);
        _toasts = new DesktopToasts(_lang, options.Endpoint.IsFixture, options.Endpoint.IsDev, Dispatcher, _tray.Open);
        // Recorder toasts are queued to this window's dispatcher with BeginInvoke, so they are
        // shown on the UI thread whichever thread raises them.
        _recorder.Toast = toast => Dispatcher.BeginInvoke(() => _toasts?.Show(toast));
        Closed += (_, _) => { _tray.Dispose(); _toasts.Dispose(); };
    }

    internal bool OpenAccessCode(string code)
    {
        // Rejects the code while closing or when the text differs from its normalized form. Only
        // on the code step, when idle, is the code placed in the box; in other cases it still
        // returns true and opens the tray.
        if (_closing || AccessCode.Normalize(code) != code) return false;
        _diag.Click("link_opened");
        if (_flow.Step == PlayerStep.Code && !_busy)
        {
            CodeBox.Text = code;
            CodeBox.CaretIndex = code.Length;
            CodeBox.Focus();
        }
        _tray?.Open();
        return true;
    }

    /// <summary>
    /// The app version reported to the API, the flow, the recorder snapshot and the diagnostics is
    /// the updater's current version.
    /// </summary>
    static string AppVersion => UpdateWindow.CurrentVersion;
    string AppTitleText() => _dev ? "Renlato Playtest DEV" : L("app_title");
    /// <summary>
    /// An administrator relaunch is allowed only when no flow work, send or recorder operation is
    /// running, the window is not closing, and the last game cleanup has finished.
    /// </summary>
    bool CanRestart => !_busy && !_sendRunning && !_recorder.IsBusy && !_closing && _gameCleanup.IsCompleted;
    /// <summary>
    /// Ignores changes before the window has loaded, such as the constructor setting IsChecked from
    /// the saved choice. Save failures from IO or access are swallowed, so the checkbox still works
    /// for this run.
    /// </summary>
    void Alert_Changed(object sender, RoutedEventArgs e) { if (!IsLoaded) return; try { new Core.AlertChoice(AlertSoundBox.IsChecked == true, AlertNotificationBox.IsChecked == true).Save(_alertPath); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    void Admin_Click(object sender, RoutedEventArgs e)
    {
        // Only offered when not already elevated and nothing is running; the player must confirm
        // the explanation.
        if (!CanRestart || AdministratorRetry.IsElevated) return;
        if (MessageBox.Show(this, L("admin_explain"), L("app_title"), MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        // _restartRequested is set only after Relaunch returns; if Relaunch throws, the window
        // stays open and shows the failure.
        try { AdministratorRetry.Relaunch(); _restartRequested = true; Close(); }
        catch (Exception) { SetStatus(() => L("admin_failed"), true); }
    }

    string L(string key, params object[] args) => Strings.Get(key, _lang, args);

    /// <summary>
    /// Every render first resets shared controls: panels collapsed, default styles, Primary back in
    /// the body and enablement from _busy. The step renderer then turns on what it needs, and
    /// cleanup-failure statuses are applied last so they replace any status the step set.
    /// </summary>
    void Render()
    {
        if (_closing) return;
        var step = _flow.Step;
        AdminButton.Content = L("admin_retry");
        AdminButton.Visibility = (_permissionFailed || _gameCleanupFailed || _flow.CleanupFailed) && !AdministratorRetry.IsElevated ? Visibility.Visible : Visibility.Collapsed;
        AdminButton.IsEnabled = CanRestart;
        LanguageButton.Content = L("language");
        CleanupRetryButton.Content = L("recording_cleanup_retry");
        CleanupRetryButton.Visibility = _flow.CleanupFailed ? Visibility.Visible : Visibility.Collapsed;
        CleanupRetryButton.IsEnabled = !_busy && !_recorder.IsBusy;
        UpdateMicrophoneMode();
        _diag.Screen(step.ToString());
        foreach (var panel in new UIElement[] { CodePanel, ConfirmPanel, RecordReadyPanel, LivePanel, SendPanel, NotesPanel, DownloadPanel, LinkLine, Secondary }) panel.Visibility = Visibility.Collapsed;
        Body.Visibility = Body2.Visibility = Visibility.Visible;
        Body2.Text = "";
        Primary.Visibility = Visibility.Visible;
        // The record step swaps Primary to the RecordButton style, so the default Button style is
        // restored before every render.
        Primary.Style = (Style)FindResource(typeof(Button));
        Secondary.Style = (Style)FindResource("SecondaryAction");
        PlacePrimary(false);
        Primary.IsEnabled = !_busy;
        NotesPanel.IsEnabled = !_busy;
        Secondary.IsEnabled = !_busy;
        CodeBox.IsEnabled = !_busy;
        // Shows "step n of 5" for steps that PlayerFlowPolicy gives a position; other steps show
        // nothing.
        StepText.Text = PlayerFlowPolicy.Position(step) is { } position ? L("step_n", position, 5) : "";
        switch (step)
        {
            case PlayerStep.Code: RenderCode(); break;
            case PlayerStep.Confirm: RenderConfirm(); break;
            case PlayerStep.Game: RenderGame(); break;
            case PlayerStep.Record: RenderRecord(); break;
            case PlayerStep.Send: RenderSend(); break;
            case PlayerStep.Notes: RenderNotes(); break;
            case PlayerStep.Done: RenderDone(); break;
            case PlayerStep.Withdrawn: RenderTerminal("wd_title", "wd_body"); break;
            default: RenderUnavailable(); break;
        }
        if (_gameCleanupFailed) SetStatus(() => L("game_cleanup_failed"), true);
        if (_flow.CleanupFailed) SetStatus(() => L("recording_cleanup_failed"), true);
    }

    void PlacePrimary(bool footer)
    {
        // Captured while Primary is still in BodyStack, so later moves can put it back at the same
        // slot.
        if (_primaryBodyIndex < 0) _primaryBodyIndex = BodyStack.Children.IndexOf(Primary);
        // When Primary already sits where it should, only the footer's visibility is updated and
        // the children are not touched.
        if (ReferenceEquals(Primary.Parent, FooterStack) == footer) { ActionFooter.Visibility = footer ? Visibility.Visible : Visibility.Collapsed; return; }
        ((Panel)Primary.Parent).Children.Remove(Primary);
        if (footer) FooterStack.Children.Add(Primary);
        else BodyStack.Children.Insert(Math.Min(_primaryBodyIndex, BodyStack.Children.Count), Primary);
        Primary.Margin = footer ? new(0) : new Thickness(0, 22, 0, 0);
        ActionFooter.Visibility = footer ? Visibility.Visible : Visibility.Collapsed;
    }

    void RenderCode()
    {
        Heading.Text = L("code_title");
        Body.Text = L("code_hint");
        CodePanel.Visibility = Visibility.Visible;
        Primary.Content = L("code_continue");
        Primary.IsEnabled = !_busy && AccessCode.Normalize(CodeBox.Text) is not null;
        CodeBox.IsEnabled = !_busy;
        CodeBox.Focus();
    }

    void RenderConfirm()
    {
        var view = _flow.View!;
        // The key combines participation, recording context, and each document's kind, version and
        // body hash, so a changed document produces a new key and clears the earlier ticks.
        var key = $"{view.ParticipationId}:{view.RecordingContextId}:" + string.Join(";", view.Documents.Select(d => d.Kind + ":" + d.Version + ":" + d.BodyHash));
        // On a re-render of the same context, the ids of the ticked boxes are kept; on a new
        // context nothing starts ticked.
        var kept = key == _confirmContext ? _boxCheckBoxes.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToHashSet() : [];
        _confirmContext = key;
        Heading.Text = L("confirm_title");
        var lines = new List<string>();
        lines.Add(L("confirm_game", GameName(view)));
        lines.Add(L("confirm_duration", view.DurationMinutes));
        Body.Text = string.Join("\n", lines);
        DocLinks.Children.Clear();
        foreach (var doc in view.Documents.Where(d => d.Url is not null))
        {
            var line = new TextBlock { Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
            var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(L("confirm_read", doc.Title))) { NavigateUri = new Uri(doc.Url!), FontWeight = FontWeights.Bold };
            link.RequestNavigate += (_, e) => OpenPage(e.Uri.AbsoluteUri);
            line.Inlines.Add(link);
            DocLinks.Children.Add(line);
        }
        BoxesTitle.Text = L("confirm_boxes");
        Boxes.Children.Clear();
        _boxCheckBoxes.Clear();
        foreach (var box in view.Checkboxes)
        {
            var check = new CheckBox { Content = ChecklistText(box.Text), Tag = box.Id, Margin = new Thickness(0) };
            AutomationProperties.SetName(check, BoldMarkup.Plain(box.Text));
            // Confirm is enabled only when every box is ticked; All is true for an empty list, so
            // a view with no checkboxes enables it at once.
            check.Checked += (_, _) => Primary.IsEnabled = !_busy && _boxCheckBoxes.All(c => c.IsChecked == true);
            check.Unchecked += (_, _) => Primary.IsEnabled = !_busy && _boxCheckBoxes.All(c => c.IsChecked == true);
            check.IsChecked = kept.Contains(box.Id);
            _boxCheckBoxes.Add(check);
            // Each checkbox row gets a top divider except the first, because the count is read
            // before the row is added.
            Boxes.Children.Add(new Border
            {
                Child = check,
                Padding = new Thickness(0, 8, 0, 8),
                BorderBrush = (Brush)FindResource("BoxBorderBrush"),
                BorderThickness = new Thickness(0, Boxes.Children.Count == 0 ? 0 : 1, 0, 0),
            });
        }
        ConfirmPanel.Visibility = Visibility.Visible;
        PlacePrimary(true);
        Primary.Content = L("confirm_button");
        Primary.IsEnabled = !_busy && _boxCheckBoxes.All(c => c.IsChecked == true);
    }

    /// <summary>
    /// Builds the checkbox label from BoldMarkup pieces, making each marked piece a bold run, while
    /// the automation name uses the plain text.
    /// </summary>
    static TextBlock ChecklistText(string text)
    {
        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };
        foreach (var piece in BoldMarkup.Parse(text))
            block.Inlines.Add(new System.Windows.Documents.Run(piece.Text) { FontWeight = piece.Bold ? FontWeights.Bold : FontWeights.Normal });
        return block;
    }

    void RenderUnavailable()
    {
        Heading.Text = L("un_title");
        // Unlisted reasons fall back to the generic "no game" message.
        Body.Text = L(PlayerFlowPolicy.Support(_flow.View!) switch
        {
            UnavailableReason.NotForPc => "un_not_pc",
            UnavailableReason.GuidedByQa => "un_guided",
            UnavailableReason.Onboarding => "un_onboarding",
            UnavailableReason.MissingDuration => "un_duration",
            UnavailableReason.TimeCapped => "un_capped",
            _ => "un_no_game",
        });
        // This button, like the one in RenderTerminal, goes to Primary_Click's default branch,
        // which resets the flow back to an empty screen.
        Primary.Content = L("other_code");
        ShowContact();
    }

    void RenderTerminal(string title, string body)
    {
        Heading.Text = L(title); Body.Text = L(body); Primary.Content = L("other_code"); ShowContact();
    }

    void RenderDone()
    {
        var view = _flow.View!;
        // Onboarding enrollments get their own done title and body.
        Heading.Text = L(view.Kind == "onboarding" ? "onboarding_done_title" : "done_title");
        Body.Text = L(view.Kind == "onboarding" ? "onboarding_done_body" : "done_body");
        var lines = new List<string>();
        // A receipt line appears only when the receipt id is non-empty.
        if (view.Receipt?.ReceiptId is { Length: > 0 } receipt) lines.Add(L("done_receipt", receipt));
        // The receipt's accepted time is preferred and the view's is the fallback; CountedMinutes
        // floors, so 119,000 ms shows as "1 min".
        lines.Add(L("done_time", CountedMinutes(view.Receipt?.AcceptedActiveMs ?? view.AcceptedActiveMs)));
        // Reports recording cleanup failure first, then recordings still on disk, otherwise that
        // local copies were deleted.
        lines.Add(L(_flow.CleanupFailed ? "recording_cleanup_failed" : _flow.HasLocalRecordings ? "done_unsent" : "done_deleted"));
        if (_flow.HasPendingNotes)
        {
            lines.Add(L("notes_pending"));
            Secondary.Content = L("notes_retry");
            Secondary.Visibility = Visibility.Visible;
        }
        lines.AddRange(_sentAudioNotice.Keys.Select(k => L(k)));
        Body2.Text = string.Join("\n", lines);
        Primary.Content = L("close");
        ShowContact();
        // Clears any leftover status once the done screen is shown.
        SetStatus("");
    }

    /// <summary>
    /// The contact line is shown only when the view carries a contact URL.
    /// </summary>
    void ShowContact() { if (_flow.View?.ContactUrl is null) return; ContactRun.Text = L("contact"); LinkLine.Visibility = Visibility.Visible; }

    /// <summary>
    /// Each case except Done and the default goes through Run, which handles errors; exceptions
    /// never leave this async void handler through those cases.
    /// </summary>
    async void Primary_Click(object sender, RoutedEventArgs e)
    {
        _diag.Click("primary_" + _flow.Step);
        switch (_flow.Step)
        {
            case PlayerStep.Code: await Run(EnterCodeAsync); break;
            case PlayerStep.Confirm: await Run(ConfirmAsync); break;
            case PlayerStep.Game: await Run(() => GameActionAsync(GameAction)); break;
            case PlayerStep.Record:
                // On the record step one button does two jobs: start when idle and the microphone
                // hears sound, otherwise finish when the recorder allows it.
                if (_recorder.Phase == Capture.RecorderPhase.Idle && StartAllowed) await Run(StartRecordingAsync);
                else if (_recorder.CanFinish) await Run(_recorder.FinishAsync);
                break;
            case PlayerStep.Send: await Run(SendAsync); break;
            case PlayerStep.Notes: await Run(SaveNotesAsync); break;
            case PlayerStep.Done: Close(); break;
            // Unavailable and withdrawn screens reset the flow, clear the status and render the
            // code step again.
            default: _flow.Reset(); SetStatus(""); Render(); break;
        }
    }

    async void Secondary_Click(object sender, RoutedEventArgs e)
    {
        _diag.Click("secondary_" + _flow.Step);
        switch (_flow.Step)
        {
            case PlayerStep.Game:
                // With a manual download link, Secondary opens it; otherwise it runs a plain check
                // with no install or launch action.
                if (_flow.View?.Windows?.DownloadUrl is { } url) OpenGamePage(url);
                else await Run(() => GameActionAsync(null));
                break;
            case PlayerStep.Record: await Run(_recorder.PauseResumeAsync); break;
            case PlayerStep.Done: await Run(() => _flow.RetryNotesAsync(_work.Token)); break;
        }
    }

    void BuildCodeCells()
    {
        // One display cell per code character; the hidden CodeBox holds the real text and the
        // cells only mirror it.
        for (var i = 0; i < AccessCode.Length; i++)
        {
            CodeCells.ColumnDefinitions.Add(new ColumnDefinition());
            var text = new TextBlock
            {
                FontFamily = (FontFamily)FindResource("AppFont"),
                FontSize = 26,
                Typography = { NumeralAlignment = FontNumeralAlignment.Tabular },
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
            };
            var border = new Border { Background = Brushes.White, Child = text, Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 0) };
            Grid.SetColumn(border, i);
            CodeCells.Children.Add(border);
            _codeCells.Add((border, text));
        }
        AutomationProperties.SetName(CodeBox, L("code_title"));
        PaintCodeCells();
    }

    void PaintCodeCells()
    {
        if (_codeCells.Count == 0) return;
        var text = CodeBox.Text;
        // The highlighted cell is the next empty position, clamped to the last cell: with a
        // 6-character code, "AB" highlights cell 2 and a full code highlights cell 5. Without
        // keyboard focus no cell is highlighted.
        var focused = CodeBox.IsKeyboardFocused ? Math.Min(text.Length, AccessCode.Length - 1) : -1;
        for (var i = 0; i < _codeCells.Count; i++)
        {
            _codeCells[i].Text.Text = i < text.Length ? text[i].ToString() : "";
            _codeCells[i].Border.BorderThickness = new Thickness(i == focused ? 2 : 1);
            _codeCells[i].Border.BorderBrush = (Brush)FindResource(i == focused ? "BrandBlueBrush" : "InputBorderBrush");
        }
    }

    void CodeBox_FocusChanged(object sender, RoutedEventArgs e) { if (CodeBox.IsKeyboardFocused) CodeBox.CaretIndex = CodeBox.Text.Length; PaintCodeCells(); }

    void CodeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Setting Text here raises TextChanged again; the second pass finds the text already
        // cleaned and does not reassign it.
        var cleaned = AccessCode.Clean(CodeBox.Text);
        if (cleaned != CodeBox.Text) { CodeBox.Text = cleaned; CodeBox.CaretIndex = cleaned.Length; }
        PaintCodeCells();
        if (_flow.Step == PlayerStep.Code) Primary.IsEnabled = !_busy && AccessCode.Normalize(cleaned) is not null;
    }

    void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter acts like a click only when Primary is enabled, so it follows the same validity
        // rules as the button.
        if (e.Key == Key.Enter && Primary.IsEnabled) { e.Handled = true; Primary_Click(Primary, new RoutedEventArgs()); }
    }

    void Contact_Click(object sender, RoutedEventArgs e) { _diag.Click("contact"); if (_flow.View?.ContactUrl is { } url) OpenPage(url); }

    void OpenPage(string url)
    {
        // Links outside what the endpoint allows are ignored without feedback; a failed shell
        // start shows a generic error.
        if (!_flow.Api.Endpoint.AllowsPageLink(url)) return;
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { SetStatus(() => L("err_generic"), true); }
    }

    async Task EnterCodeAsync()
    {
        SetBusy(() => L("code_checking"));
        // If the flow rejects the code, the resets below are skipped, so the box keeps its text
        // and Run shows the error.
        await _flow.EnterCodeAsync(CodeBox.Text, _work.Token);
        _notesContext = null;
        CodeBox.Text = "";
        _sentAudioNotice = AudioNotice.None;
        SetStatus("");
    }

    async Task ConfirmAsync()
    {
        SetBusy(() => L("loading"));
        // The ids of the ticked boxes come from each checkbox's Tag, which was set to the server's
        // checkbox id.
        await _flow.ConfirmAsync(_boxCheckBoxes.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList(), _work.Token);
        SetStatus("");
    }

    GameStage Stage => _flow.Game;

    /// <summary>
    /// Maps the stage mode to a Steam action; the Check mode maps to null, which GameActionAsync
    /// treats as check-only.
    /// </summary>
    SteamAction? GameAction => Stage.Mode switch
    {
        GameMode.Install => SteamAction.Install,
        GameMode.Open => SteamAction.Run,
        _ => null,
    };

    void RenderGame()
    {
        var view = _flow.View!;
        Heading.Text = L("game_title");
        if (view.Package is { } package)
        {
            // When the skip policy allows skipping the game step, the screen shows loading while
            // SkipGameStepAsync runs. Stage.Checked is set before the work starts, so repeated
            // renders do not start it twice.
            if (GameWindowPolicy.SkipGameStep(PrivateGameInstalled(package), IsGameOpen(view), false))
            {
                if (_busy || !Stage.Checked) { Body.Text = L("loading"); Primary.IsEnabled = false; if (!_busy) { Stage.Checked = true; _ = Run(SkipGameStepAsync); } return; }
            }
            Body.Text = L("game_private_hint");
            // Size is shown in MiB: bytes divided by 1,048,576, so 524,288,000 bytes shows as 500.
            Body2.Text = L("game_private_size", package.Bytes / 1_048_576d);
            // The label says launch only when the installed package's SHA-256 matches the offered
            // package; any other hash offers install.
            Primary.Content = L(_installer.Installed && _installer.PackageSha256 == package.Sha256 ? "game_launch" : "game_private_install");
            DownloadPanel.Visibility = Visibility.Visible;
            CancelDownload.Content = L("game_cancel");
            // Cancel is usable only while a download source exists.
            CancelDownload.IsEnabled = _download is not null;
            return;
        }
        if (view.Windows is { } fallback)
        {
            Body.Visibility = Body2.Visibility = Visibility.Collapsed;
            Primary.Content = L("game_manual_ready");
            if (fallback.DownloadUrl is not null) { Secondary.Visibility = Visibility.Visible; Secondary.Content = L("game_manual_link"); }
            return;
        }
        Body.Text = L("game_license_note");
        Secondary.Visibility = Visibility.Visible;
        Secondary.Content = L("game_check_again");
        // The Steam path labels the button by the last discovery mode and runs one automatic check
        // the first time the stage is rendered unchecked.
        Primary.Content = L(Stage.Mode switch { GameMode.Install => "game_install", GameMode.Open => "game_open", _ => "game_check_again" });
        if (!Stage.Checked && !_busy) { Stage.Checked = true; _ = Run(() => GameActionAsync(null)); }
    }

    async Task GameActionAsync(SteamAction? action)
    {
        var view = _flow.View!;
        if (view.Package is { } package)
        {
            await PrivateGameActionAsync(view);
            return;
        }
        if (view.Windows is not null)
        {
            SetBusy(() => L("loading"));
            await _flow.RefreshAsync(_work.Token);
            var refreshed = _flow.View;
            // The manual fallback is marked ready only if, after the refresh, the same recording
            // context is still active, not withdrawn, not submitted and still a manual install.
            if (refreshed is not null && !refreshed.IsWithdrawn && refreshed.Windows is not null && refreshed.RecordingContextId == view.RecordingContextId && !refreshed.IsSubmitted)
            {
                await _flow.ReportInstalledAsync(_work.Token);
                _flow.GameReady = true;
            }
            return;
        }
        var steam = view.Steam!;
        // A game that is already running counts as installed, so it is reported and marked ready
        // without a Steam lookup.
        if (IsGameOpen(view, true)) { await _flow.ReportInstalledAsync(_work.Token); _flow.GameReady = true; }
        else
        {
        // An AppId that fails to parse is shown as "no game" and ends the action without any
        // discovery.
        var title = GameName(view);
        SteamGame game;
        // An invalid public id is treated as "not found".
        try { game = new SteamGame(SteamAppId.Parse(steam.AppId), title, steam.ExpectedExecutable); }
        catch (ArgumentException) { SetStatus(() => L("un_no_game"), true); return; }
        SetBusy(() => L("game_checking"));
        var location = SteamLocation.CurrentUser();
        // Steam discovery runs on a worker thread, and the token cancels both the wait and the
        // lookup.
        var result = await Task.Run(() => _discovery.Find(game, location, _work.Token), _work.Token);
        // Run install/launch exactly once per user action, never in the repeated check path.
        if (action is not null && ((action == SteamAction.Install && result.CanInstall) || (action == SteamAction.Run && result.CanLaunch)))
        {
            // A failed handoff keeps the failure status visible by applying the discovery result
            // with keepStatus.
            try { SteamHandoff.Send(game, result, action.Value, SteamHandoff.OpenClient); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                SetStatus(() => L("game_handoff_failed"), true);
                ApplyGameResult(result, title, keepStatus: true);
                return;
            }
            // After a launch the game is marked ready and the stage goes back to an unchecked
            // Check mode, so the next visit to the game step starts a fresh check.
            if (action == SteamAction.Run) { _flow.GameReady = true; Stage.Mode = GameMode.Check; Stage.Checked = false; SetStatus(""); return; }
            // After an install handoff the result is replaced by the outcome of the short recheck
            // loop.
            result = await WaitForInstallAsync(game, location, result);
        }
        await ApplyInstalledAsync(result, title);
        }
    }

    /// Brief rechecks after an install handoff.
    async Task<SteamDiscoveryResult> WaitForInstallAsync(SteamGame game, SteamLocation location, SteamDiscoveryResult last)
    {
        // Polls discovery every 3 seconds for up to 20 attempts or one minute; at 3 seconds per
        // wait the two limits meet after about 20 checks. The loop stops early once the state is
        // neither Missing nor Incomplete, and cancellation throws from Task.Delay.
        SetBusy(() => L("game_installing"));
        var clock = Stopwatch.StartNew();
        for (var attempt = 0; attempt < 20 && clock.Elapsed < TimeSpan.FromMinutes(1); attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(3), _work.Token);
            last = await Task.Run(() => _discovery.Find(game, location, _work.Token), _work.Token);
            if (last.State is not (SteamInstallState.Missing or SteamInstallState.Incomplete)) break;
        }
        return last;
    }

    async Task ApplyInstalledAsync(SteamDiscoveryResult result, string title)
    {
        // Installation is reported to the flow once per stage; later launchable results skip the
        // report because InstalledReported is set.
        if (result.CanLaunch && !Stage.InstalledReported) { await _flow.ReportInstalledAsync(_work.Token); Stage.InstalledReported = true; }
        ApplyGameResult(result, title);
    }

    void ApplyGameResult(SteamDiscoveryResult result, string title, bool keepStatus = false)
    {
        // Prefers launch over install over check: a launchable result gives Open even if it could
        // also install.
        Stage.Mode = result.CanLaunch ? GameMode.Open : result.CanInstall ? GameMode.Install : GameMode.Check;
        // The status is red only for Steam missing, needs attention and ambiguous; missing or
        // incomplete games are shown as a plain notice.
        if (!keepStatus) SetStatus(() => result.State switch
        {
            SteamInstallState.Installed => L("game_ready", title),
            SteamInstallState.Missing or SteamInstallState.Incomplete => L("game_missing", title),
            SteamInstallState.SteamMissing => L("game_steam_missing"),
            SteamInstallState.Ambiguous => L("game_ambiguous", title),
            _ => L("game_attention", title),
        }, result.State is SteamInstallState.SteamMissing or SteamInstallState.NeedsAttention or SteamInstallState.Ambiguous);
        // Clears busy and renders directly, because this also runs outside Run's finally block,
        // for example after a failed handoff.
        _busy = false;
        Loader.Visibility = Visibility.Collapsed;
        Render();
    }

    /// <summary>
    /// Falls back from the game name to the code name, then to the literal "Game".
    /// </summary>
    static string GameName(EnrollmentView view) => view.GameName.Length > 0 ? view.GameName : view.CodeName.Length > 0 ? view.CodeName : "Game";

    async Task PrivateGameActionAsync(EnrollmentView previous)
    {
        SetBusy(() => L("loading"));
        await _flow.RefreshAsync(_work.Token);
        var view = _flow.View;
        // The refresh may change the enrollment, so the action stops silently unless the same
        // participation and context are still active and neither withdrawn nor submitted.
        if (view is null || view.IsWithdrawn || view.IsSubmitted || view.ParticipationId != previous.ParticipationId || view.RecordingContextId != previous.RecordingContextId) return;
        // A changed package hash also stops the action, so a launch or download never uses a stale
        // package.
        if (view.Package is not { } package || view.Package.Sha256 != previous.Package?.Sha256) return;
        if (_installer.Installed && _installer.PackageSha256 == package.Sha256)
        {
            // A game that is already running is reported instead of being started a second time.
            if (IsGameOpen(view, true)) { await _flow.ReportInstalledAsync(_work.Token); _flow.GameReady = true; return; }
            var path = _installer.ExecutablePath;
            _work.Token.ThrowIfCancellationRequested();
            // Launch failures become the game_launch_failed platform error, and a permission cause
            // also enables the administrator retry.
            try { _gameProcess = PrivateGameProcess.Start(path); }
            catch (Exception e)
            {
                _permissionFailed |= AdministratorRetry.IsPermission(e);
                throw new PlatformException("game_launch_failed");
            }
            _flow.GameReady = true;
            return;
        }
        // A linked source lets the cancel button stop just this download, while cancelling _work
        // still stops it too.
        using var download = CancellationTokenSource.CreateLinkedTokenSource(_work.Token);
        _download = download;
        _downloadProgress = null;
        DownloadBar.Value = 0;
        DownloadText.Text = L("game_downloading");
        CancelDownload.IsEnabled = true;
        try
        {
            await _installer.InstallAsync(package, new Progress<GameDownloadProgress>(progress =>
            {
                // Reports that arrive after closing, or from a download that is no longer current,
                // are dropped.
                if (_closing || _download != download) return;
                DownloadBar.Value = progress.Percent;
                _downloadProgress = progress;
                RenderDownloadProgress();
                // A report of 100 percent switches the status from downloading to verifying.
                SetStatus(() => progress.Percent == 100 ? L("game_verifying") : L("game_downloading"), false, true);
            }), download.Token);
            // The enrollment is checked again after the download; if it changed meanwhile, the
            // fresh install is deleted rather than reported.
            await _flow.RefreshAsync(download.Token);
            var current = _flow.View;
            if (current is null || current.IsWithdrawn || current.IsSubmitted || current.ParticipationId != previous.ParticipationId || current.RecordingContextId != previous.RecordingContextId || current.Package?.Sha256 != package.Sha256)
            {
                await _installer.DeleteAsync();
                return;
            }
            // Only reports the install; the game is not launched here, so the next render offers
            // the launch button.
            await _flow.ReportInstalledAsync(download.Token);
            SetStatus(() => L("game_installed"));
        }
        catch (OperationCanceledException)
        {
            // Cancellation deletes the partial install and is not rethrown, so Run treats it as
            // finished and shows the cancelled status.
            await _installer.DeleteAsync();
            SetStatus(() => L("game_cancelled"));
        }
        catch (PlatformException)
        {
            // Platform errors are passed on as they are after the files are removed; any other
            // failure becomes game_download_failed.
            await _installer.DeleteAsync();
            throw;
        }
        catch (Exception e)
        {
            _permissionFailed |= AdministratorRetry.IsPermission(e);
            await _installer.DeleteAsync();
            throw new PlatformException("game_download_failed");
        }
        finally { _download = null; _downloadProgress = null; DownloadBar.Value = 0; RenderDownloadProgress(); CancelDownload.IsEnabled = false; }
    }

    /// <summary>
    /// The text depends on the last progress report and whether a download is still active, in the
    /// current language.
    /// </summary>
    void RenderDownloadProgress() => DownloadText.Text = GameDownloadText.Render(_downloadProgress, _download is not null, _lang);

    void CancelDownload_Click(object sender, RoutedEventArgs e) { _diag.Click("game_cancel"); CancelDownload.IsEnabled = false; _download?.Cancel(); }

    bool PrivateGameInstalled(GamePackage package) => _installer.Installed && _installer.PackageSha256 == package.Sha256;

    /// <summary>
    /// Probes whether a game executable is running, reusing the result for up to 1,500 ms unless
    /// fresh is set. With a probe at tick 9,000, a call at 10,000 reuses it and a call at 10,600
    /// probes again.
    /// </summary>
    bool IsGameOpen(EnrollmentView view, bool fresh = false)
    {
        var now = Environment.TickCount64;
        if (fresh || now - _gameOpenAt > 1_500)
        {
            _gameOpen = _recorder.IsGameOpen(view.GameExecutables);
            _gameOpenAt = now;
        }
        return _gameOpen;
    }

    /// Selection can change during game-check IO. A current verified game is consumed
    /// exactly once; if the user withdraws or changes the enrollment, nothing is sent.
    async Task SkipGameStepAsync()
    {
        // The view before the refresh is the reference for detecting a changed or withdrawn
        // enrollment.
        var previous = _flow.View!;
        SetBusy(() => L("loading"));
        await _flow.RefreshAsync(_work.Token);
        var view = _flow.View;
        if (view is null || view.IsWithdrawn || view.IsSubmitted || view.ParticipationId != previous.ParticipationId || view.RecordingContextId != previous.RecordingContextId) return;
        // For a private package, skipping is re-decided with a fresh running-game probe; views
        // without a package go straight to reporting.
        if (view.Package is { } package && !GameWindowPolicy.SkipGameStep(PrivateGameInstalled(package), IsGameOpen(view, true), false)) return;
        await _flow.ReportInstalledAsync(_work.Token);
        _flow.GameReady = true;
    }

    bool ChooseLanguage()
    {
        var dialog = new LanguageDialog(this, _lang);
        if (dialog.ShowDialog() != true) return false;
        _lang = dialog.SelectedLanguage;
        // The new language goes to the API client, the title, the banner, the microphone, the
        // tray, the toasts and the download text before it is saved.
        _flow.Api.Language = _lang;
        Title = AppTitle.Text = AppTitleText();
        FixtureText.Text = L("fixture_banner");
        Microphone.SetLanguage(_lang);
        _tray?.SetLanguage(_lang);
        _toasts?.SetLanguage(_lang);
        RenderDownloadProgress();
        // The choice applies even when saving fails; the failure is shown only as a status.
        try { LanguageChoice.Save(_languagePath, _lang); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { SetStatus(() => L("language_save_failed"), true); }
        return true;
    }

    async void Language_Click(object sender, RoutedEventArgs e)
    {
        if (!ChooseLanguage()) return;
        // Render can replace the status line, so the earlier status delegate is restored
        // afterwards and evaluated again in the new language.
        var status = _statusText;
        Render();
        if (status is not null) { _statusText = status; Status.Text = status(); }
        // When idle and enrolled, the view is refreshed through Run after the language change.
        if (!_busy && !_recorder.IsBusy && _flow.View is not null)
            await Run(async () => await _flow.RefreshAsync(_work.Token));
    }

    void CleanupRetry_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _recorder.IsBusy) return;
        _flow.RetryCleanup();
        SetStatus("");
        Render();
    }

    // --- Recording screen ---

    bool StartAllowed => !_busy && Microphone.SoundDetected;

    void RenderRecord()
    {
        var view = _flow.View!;
        // Resetting Checked means that if the flow returns to the game step, it runs a new game
        // check.
        Stage.Checked = false;
        Heading.Text = L("rec_title");
        // An active recorder shows the live panel instead of the start screen.
        if (_recorder.Phase != Capture.RecorderPhase.Idle) { RenderLive(); return; }
        Body.Text = string.Join("\n", L("rec_s1"), L("rec_s2"), L("rec_s3", view.DurationMinutes));
        var missing = PlayerFlowPolicy.MissingActiveMs(view);
        // A missing-time line appears only when some time is already accepted and some is still
        // missing; Minutes rounds up, so 61,000 ms missing shows as 2 min.
        Body2.Text = view.AcceptedActiveMs > 0 && missing > 0 ? L("rec_missing", Minutes(missing)) : L("rec_picked");
        RecordReadyPanel.Visibility = Visibility.Visible;
        AlertSoundBox.Content = L("rec_alert_sound");
        AlertNotificationBox.Content = L("rec_alert_notification");
        Primary.Content = L("rec_start");
        Primary.Style = (Style)FindResource("RecordButton");
        Primary.IsEnabled = StartAllowed;
        // The note from the last session is shown once and then cleared.
        if (_recordNote is not null) { SetStatus(_recordNote); _recordNote = null; }
    }

    void RenderLive()
    {
        Body.Visibility = Body2.Visibility = Visibility.Collapsed;
        LivePanel.Visibility = Visibility.Visible;
        Secondary.Visibility = Visibility.Visible;
        UpdateLive(_recorder.Snapshot);
    }

    async Task StartRecordingAsync()
    {
        // Re-check the enrollment immediately before capture opens.
        SetBusy(() => L("loading"));
        // The enrollment is refreshed just before capture; if that moves the flow off the record
        // step, nothing starts.
        await _flow.RefreshAsync(_work.Token);
        var view = _flow.View!;
        if (_flow.Step != PlayerStep.Record) return;
        if (_diagSessionDirectory.Length > 0) { _diag.Cut(); _diagSessionDirectory = ""; }
        SetBusy(() => L("rec_preparing"));
        // Waits for the microphone to be ready; with no selected device, the start is refused and
        // the screen re-renders with an error.
        await Microphone.ReadyAsync();
        var microphoneId = Microphone.SelectedDeviceId;
        if (microphoneId is null)
        {
            SetStatus(() => L("mic_required"), true);
            _busy = false;
            Loader.Visibility = Visibility.Collapsed;
            Render();
            return;
        }
        // The microphone switches to the recorder's level and its preview stops before window
        // picking, so capture can take the device.
        Microphone.SetMode(true, true, () => _recorder.MicrophoneLevel, false, null);
        await Microphone.StopPreviewAsync();
        var alerts = new Core.AlertChoice(AlertSoundBox.IsChecked == true, AlertNotificationBox.IsChecked == true);
        // The player confirms the detected game window in a warning dialog; declining gives a
        // non-picked result.
        var pick = await _recorder.PickAsync(title => MessageBox.Show(this, L("rec_confirm_window") + "\n\n" + title, L("app_title"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK, view.GameExecutables);
        _diag.Capture("pick", pick.ToString());
        _permissionFailed |= _recorder.PermissionFailed;
        if (pick != Capture.PickResult.Picked)
        {
            // Cancelling the pick for a private package cleans up the game and clears GameReady.
            if (pick == Capture.PickResult.Cancelled && view.Package is not null)
            {
                await CleanupGameAsync();
                _flow.GameReady = false;
            }
            // Every pick result except cancelled and concluded is shown as an error.
            SetStatus(() => pick switch
            {
                Capture.PickResult.Unsupported => L("rec_unsupported"),
                Capture.PickResult.Unclear => L("rec_target_unclear"),
                Capture.PickResult.Failed => L("rec_failed_start"),
                _ => L("rec_cancelled"),
            }, pick is not (Capture.PickResult.Cancelled or Capture.PickResult.Concluded));
            _busy = false;
            Loader.Visibility = Visibility.Collapsed;
            Render();
            return;
        }
        // A close that began during picking stops before recording events or capture are created.
        if (_closing) return;
        _recordingEvents = _flow.CreateRecordingEvents();
        try
        {
            // The next clip length and any bonus come from the planned duration and the time
            // already accepted, with onboarding treated separately for the bonus.
            var accepted = TimeSpan.FromMilliseconds(view.AcceptedActiveMs);
            var minutes = TimeSpan.FromMinutes(view.DurationMinutes);
            var clip = Core.RecordingLimit.NextClip(minutes, accepted);
            var bonus = Core.RecordingLimit.BonusFor(view.Kind == "onboarding", minutes, accepted);
            await _recorder.StartAsync(clip, alerts, new Capture.RecordingScope(view.ParticipationId, view.RecordingContextId, view.AttemptRestarted, view.UnsentMediaDeleteAtUnixMs, view.ServerTimeUnixMs), view.MaxRecordingSeconds, microphoneId, accepted, bonus);
        }
        catch (Core.MicrophoneRequiredException)
        {
            _diag.Capture("start", "microphone_required");
            SetStatus(() => L("mic_start_denied"), true);
            _busy = false;
            Loader.Visibility = Visibility.Collapsed;
            Render();
            return;
        }
        catch (Exception e)
        {
            _permissionFailed |= AdministratorRetry.IsPermission(e);
            _diag.Exception(e, "capture_start");
            _diag.Capture("start", "failed");
            SetStatus(() => L("rec_failed_start"), true);
            _busy = false;
            Loader.Visibility = Visibility.Collapsed;
            Render();
            return;
        }
        // On success busy is cleared here; the live panel then follows recorder events.
        _diag.Capture("start", "ok_mic");
        SetStatus("");
        _busy = false;
        Loader.Visibility = Visibility.Collapsed;
        Render();
    }

    void OnRecorderChanged(Capture.RecorderSnapshot snapshot)
    {
        // Each snapshot in the Recording phase signals Started to the recording events, including
        // after a resume.
        if (snapshot.Phase == Capture.RecorderPhase.Recording) _recordingEvents?.Started();
        // The one-second timer runs only while recording or paused.
        if (snapshot.Phase is Capture.RecorderPhase.Recording or Capture.RecorderPhase.PausedManual or Capture.RecorderPhase.PausedAutomatic) _liveTimer.Start();
        else _liveTimer.Stop();
        // Tray presence is updated even while closing, before the early return.
        UpdatePresence();
        if (_closing) return;
        if (_lastPhase != snapshot.Phase) { _lastPhase = snapshot.Phase; _diag.Capture("phase", snapshot.Phase.ToString()); }
        if (_flow.Step == PlayerStep.Record && snapshot.Phase != Capture.RecorderPhase.Idle) UpdateLive(snapshot);
    }

    void UpdateLive(Capture.RecorderSnapshot snapshot)
    {
        UpdateMicrophoneMode();
        LivePanel.Visibility = Visibility.Visible;
        LiveTime.Text = FormatClock(snapshot.Recorded);
        LiveState.Text = snapshot.Phase switch
        {
            Capture.RecorderPhase.Preparing => L("rec_preparing"),
            Capture.RecorderPhase.Finalizing => L("rec_finalizing"),
            Capture.RecorderPhase.PausedManual => L("rec_paused"),
            Capture.RecorderPhase.PausedAutomatic => L("rec_paused_auto"),
            _ => L("rec_recording"),
        };
        // Prior is time from earlier sessions; the total adds the current take, so 12:00 prior
        // plus 03:30 recorded shows 15:30.
        LiveTotal.Visibility = snapshot.Prior > TimeSpan.Zero ? Visibility.Visible : Visibility.Collapsed;
        if (snapshot.Prior > TimeSpan.Zero) LiveTotal.Text = L("rec_total", FormatClock(snapshot.Prior + snapshot.Recorded));
        // Recorder notices come first; with no notice, a paused recorder shows the pause-limit
        // text.
        LiveNotice.Text = snapshot.Notice switch
        {
            RecorderNotice.WarningOneMinute => L("rec_warn_minute"),
            RecorderNotice.ExtraTime => L("rec_extra_left", Math.Max(1, snapshot.BonusMinutesLeft)),
            RecorderNotice.MicrophoneSilent => L("rec_mic_silent"),
            _ when snapshot.Phase is Capture.RecorderPhase.PausedManual or Capture.RecorderPhase.PausedAutomatic => L("rec_pause_limit"),
            _ => "",
        };
        // Manual pause offers resume, automatic pause offers keeping the pause, and any other
        // phase offers pause.
        Secondary.Content = L(snapshot.Phase == Capture.RecorderPhase.PausedManual ? "rec_resume" : snapshot.Phase == Capture.RecorderPhase.PausedAutomatic ? "rec_keep_pause" : "rec_pause");
        var pausable = snapshot.Phase is Capture.RecorderPhase.Recording or Capture.RecorderPhase.PausedManual or Capture.RecorderPhase.PausedAutomatic;
        Secondary.IsEnabled = pausable;
        if (pausable) Secondary.Style = (Style)FindResource("PrimaryAction");
        // The dot uses the paused colour while preparing, paused or finalizing, and the record
        // colour otherwise.
        LiveDot.Fill = (Brush)FindResource(snapshot.Phase is Capture.RecorderPhase.Preparing or Capture.RecorderPhase.PausedManual or Capture.RecorderPhase.PausedAutomatic or Capture.RecorderPhase.Finalizing ? "PausedDotBrush" : "RecordDotBrush");
        Primary.Content = L("rec_finish");
        Primary.Visibility = snapshot.CanFinish ? Visibility.Visible : Visibility.Collapsed;
        Primary.IsEnabled = snapshot.CanFinish;
    }

    /// <summary>
    /// Minutes and seconds below an hour, hours above that: 75 s gives "01:15" and 3,725 s gives
    /// "1:02:05".
    /// </summary>
    static string FormatClock(TimeSpan time) =>
        time.ToString(time.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss", System.Globalization.CultureInfo.InvariantCulture);

    void UpdateMicrophoneMode()
    {
        var phase = _recorder.Phase;
        // Microphone controls stay usable while recording or paused, and when idle and not busy.
        var controls = phase is Capture.RecorderPhase.Recording or Capture.RecorderPhase.PausedManual or Capture.RecorderPhase.PausedAutomatic ||
            (phase == Capture.RecorderPhase.Idle && !_busy);
        // Passes whether this is the record step, whether capture or work is active, the
        // recorder's level source, the controls flag and the recorder's unavailable state.
        Microphone.SetMode(_flow.Step == PlayerStep.Record, phase != Capture.RecorderPhase.Idle || _busy,
            () => _recorder.MicrophoneLevel,
            controls,
            () => _recorder.MicrophoneUnavailable);
    }

    /// Runs once a recording is finalized.
    async void OnRecorderFinished(Capture.RecorderResult result)
    {
        // Reports the stop to the recording events with whether the result can be sent.
        _recordingEvents?.Stopped(result.ReadyToSend);
        _permissionFailed |= _recorder.PermissionFailed;
        // The end reason is written in snake case, so PauseTimeout is logged as "pause_timeout".
        _diag.Capture("finished", result.Reason is { } r ? System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(r.ToString()) : "none");
        SaveDiagnostics(result.SessionDirectory);
        // A sendable recording that ended by pause timeout keeps the game open for a following
        // take, unless the window is closing; otherwise the game is cleaned up right away and
        // GameReady is cleared.
        _keepGameForContinuation = result.ReadyToSend && result.Reason == Core.SessionEndReason.PauseTimeout && !_closing;
        if (_keepGameForContinuation) _pauseClosed = true;
        else { _gameCleanup = CleanupGameAsync(); try { await _gameCleanup; _gameCleanupFailed = false; } catch (Exception) { _gameCleanupFailed = true; } _flow.GameReady = false; }
        // During close, cleanup still runs but the UI is left alone.
        if (_closing) return;
        if (!result.ReadyToSend) NotifyRecordingFailure();
        // A failed take leaves a note for the next record screen: a save-failure message or an
        // interrupted message.
        _recordNote = result.ReadyToSend ? null : () => L(result.Reason == Core.SessionEndReason.SaveFailed ? "rec_saved_failed" : "rec_interrupted");
        _busy = false;
        Loader.Visibility = Visibility.Collapsed;
        Render();
    }

    void NotifyRecordingFailure() => _toasts?.Show(new RecorderToast("notify_record_failed_title", "notify_record_failed_body"));

    void UpdatePresence()
    {
        // Closing outranks uploading, which outranks the recorder phase; any other phase is
        // reported as Idle.
        var activity = _closing ? RecorderActivity.Closing :
            _sendRunning ? RecorderActivity.Uploading :
            _recorder.Phase switch
            {
                Capture.RecorderPhase.Preparing => RecorderActivity.Preparing,
                Capture.RecorderPhase.Recording => RecorderActivity.Recording,
                Capture.RecorderPhase.PausedManual => RecorderActivity.PausedManual,
                Capture.RecorderPhase.PausedAutomatic => RecorderActivity.PausedAutomatic,
                Capture.RecorderPhase.Finalizing => RecorderActivity.Finalizing,
                _ => RecorderActivity.Idle,
            };
        _tray?.Update(activity, false);
        // The policy returns a toast only for some transitions.
        if (_notificationPolicy.Observe(activity) is { } lifecycle) _toasts?.Show(lifecycle);
    }

    // --- The automatic send ---

    void RenderSend()
    {
        // Shows failure text after a failed send and verifying text otherwise.
        Heading.Text = L("send_title");
        Body.Text = _sendFailed ? L("send_failed") : L("send_verifying");
        var pending = _flow.Pending();
        // The audio notice is recomputed only while something is pending, so the done screen can
        // still show what was sent.
        if (pending.Count > 0) _sentAudioNotice = AudioNotice.From(pending);
        Body2.Text = string.Join("\n", _sentAudioNotice.Keys.Select(k => L(k)));
        SendPanel.Visibility = Visibility.Visible;
        // The retry control appears only after a failure.
        Primary.Visibility = _sendFailed ? Visibility.Visible : Visibility.Collapsed;
        Primary.Content = L("retry");
        // The send starts automatically once per visit; after a failure it waits for the retry
        // button.
        if (!_sendRunning && !_sendFailed && !_busy) _ = Run(SendAsync);
    }

    async Task ShowAudioNoticeBeforeUploadAsync(AudioNotice notice)
    {
        _sentAudioNotice = notice;
        Body2.Text = string.Join("\n", notice.Keys.Select(k => L(k)));
        // Awaiting an empty Render-priority dispatcher operation lets the notice paint before the
        // upload begins.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
    }

    async Task SendAsync()
    {
        // _sendRunning lets UpdatePresence report uploading and keeps CanRestart false until the
        // finally block.
        _sendRunning = true;
        _sendFailed = false;
        UpdatePresence();
        SendBar.Value = 0;
        SetBusy(() => L("send_progress", 0));
        var timer = Stopwatch.StartNew();
        var timed = false;
        try
        {
        SendResult? result;
        try
        {
            // Waits for any diagnostics save that is still writing, so the session's files are
            // complete before upload.
            await _diagnosticsSave;
            // The flow reports progress, shows the audio notice, reports diagnostics after each
            // attempt and announces retry waits, with the wait rounded up to whole seconds.
            result = await _flow.SendAsync(
                new Progress<int>(p =>
                {
                    SendBar.Value = p;
                    SetStatus(() => L("send_progress", p), busy: true);
                }),
                _work.Token,
                ShowAudioNoticeBeforeUploadAsync,
                async failure =>
                {
                    // After an attempt the failure and timing are recorded; timed stops the
                    // finally block from recording the timing twice.
                    if (failure is not null) _diag.Failure(failure);
                    _diag.Timing("send", timer.ElapsedMilliseconds);
                    timed = true;
                    // Diagnostics are re-saved only when a session folder was set by a finished
                    // recording.
                    if (_diagSessionDirectory.Length == 0) return;
                    SaveDiagnostics(_diagSessionDirectory);
                    await _diagnosticsSave;
                },
                notice => SetStatus(() => L("send_retrying", notice.Attempt, notice.Total, (int)Math.Ceiling(notice.Wait.TotalSeconds)), busy: true)
            );
            // A sent toast is shown only when the policy returns one for this result.
            if (!_closing && RecorderNotificationPolicy.Sent(result) is { } sent) _toasts?.Show(sent);
            // A receipt, or the flow moving on to notes, ends the send and releases a game kept
            // open after a pause timeout.
            if (result.Receipt is not null) { await ReleaseKeptGameAsync(); SetStatus(""); return; }
            if (_flow.Step == PlayerStep.Notes) { await ReleaseKeptGameAsync(); SetStatus(""); return; }
            // Too little accepted time leaves a note for the record step, for example "4 min of 5
            // min" for 290,000 ms accepted against 300,000 required; a pause-timeout close gets
            // its own wording.
            if (!result.MinimumReached)
            {
                // The pause-closed mark is used once and then cleared.
                var closed = _pauseClosed;
                _pauseClosed = false;
                _recordNote = closed
                    ? () => L("rec_pause_closed", CountedMinutes(result.AcceptedActiveMs), Minutes(result.MinimumActiveMs))
                    : () => L("send_short", CountedMinutes(result.AcceptedActiveMs), Minutes(result.MinimumActiveMs));
            }
            else
            {
                // The minimum was reached but no receipt came back, so this counts as a failed
                // send that can be retried.
                _sendFailed = true;
                SetStatus(() => L("err_generic"), true);
            }
        }
        catch (PlatformException e)
        {
            // Failures mark the send as failed and show a toast unless closing, then rethrow so
            // Run shows the error. A cancellation not caused by _work or closing is also counted
            // as a failure.
            _sendFailed = true;
            if (!_closing) _toasts?.Show(RecorderNotificationPolicy.Failed(e.Code));
            throw;
        }
        catch (OperationCanceledException) when (_work.IsCancellationRequested || _closing) { throw; }
        catch (Exception)
        {
            _sendFailed = true;
            if (!_closing) _toasts?.Show(RecorderNotificationPolicy.Failed(null));
            throw;
        }
        }
        finally
        {
            // Runs on every exit, including exceptions, so the uploading presence always ends.
            _sendRunning = false;
            UpdatePresence();
            if (!timed) _diag.Timing("send", timer.ElapsedMilliseconds);
        }
    }

    async Task ReleaseKeptGameAsync()
    {
        // Only acts when a game was kept for continuation; both flags are cleared before the
        // cleanup, so later calls do nothing.
        if (!_keepGameForContinuation) return;
        _keepGameForContinuation = false;
        _pauseClosed = false;
        _gameCleanup = CleanupGameAsync();
        try { await _gameCleanup; _gameCleanupFailed = false; } catch (Exception) { _gameCleanupFailed = true; }
        _flow.GameReady = false;
    }

    /// Tells the player that recordings which can no longer be sent are deleted, then deletes them.
    void OfferDiscardOfUnsendableRecordings()
    {
        var names = _flow.IneligibleRecordings();
        // With nothing ineligible, no dialog appears and nothing is discarded.
        if (names.Count == 0) return;
        MessageBox.Show(this, L("discard_notice", names.Count), L("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
        _flow.DiscardIneligible(names);
    }

    void OpenGamePage(string url)
    {
        // Game pages are checked against the endpoint's game-link allowance, which is separate
        // from the page-link check in OpenPage.
        if (!_flow.Api.Endpoint.AllowsGameLink(url)) return;
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { SetStatus(() => L("err_generic"), true); }
    }

    // --- The notes screen ---

    void RenderNotes()
    {
        Heading.Text = L("notes_title");
        Body.Text = L("notes_body");
        NotesPanel.Visibility = Visibility.Visible;
        // Questions are rebuilt only for a new participation and context, so answers survive
        // re-renders such as a language change.
        var key = _flow.View!.ParticipationId + ":" + _flow.View.RecordingContextId;
        if (_notesContext != key)
        {
            _notesContext = key;
            NoteQuestions.Children.Clear();
            _noteAnswers.Clear();
            NoteComment.Clear();
            // Each question adds a label and then its combo box, so label i is at child index i ×
            // 2; a range of (1, 5) offers 1 to 5, which is high − low + 1 = 5 items.
            foreach (var (name, (low, high)) in SessionNotes.Questions)
            {
                var label = new TextBlock { Text = L("notes_" + name), Margin = new Thickness(0, 10, 0, 4), TextWrapping = TextWrapping.Wrap };
                var combo = new ComboBox { ItemsSource = Enumerable.Range(low, high - low + 1), MinHeight = 30 };
                AutomationProperties.SetName(combo, label.Text);
                combo.SelectionChanged += (_, _) => UpdateNotesButton();
                _noteAnswers[name] = combo;
                NoteQuestions.Children.Add(label);
                NoteQuestions.Children.Add(combo);
            }
        }
        NoteCommentLabel.Text = L("notes_comment");
        // Labels and automation names are relocalized on every render without rebuilding the
        // answers.
        for (var i = 0; i < SessionNotes.Questions.Count; i++)
        {
            var name = SessionNotes.Questions.ElementAt(i).Key;
            ((TextBlock)NoteQuestions.Children[i * 2]).Text = L("notes_" + name);
            AutomationProperties.SetName(_noteAnswers[name], L("notes_" + name));
        }
        Primary.Content = L("notes_send");
        UpdateNotesButton();
    }

    /// <summary>
    /// Sending needs an answer for every question; a combo box with no selection has a null
    /// SelectedItem, which is not an int.
    /// </summary>
    void UpdateNotesButton() =>
        Primary.IsEnabled = !_busy && _noteAnswers.Count == SessionNotes.Questions.Count && _noteAnswers.Values.All(c => c.SelectedItem is int);

    async Task SaveNotesAsync()
    {
        SetBusy(() => L("loading"));
        // The cast relies on UpdateNotesButton having required an int selection for each question
        // before the button could be pressed.
        await _flow.SaveNotesAsync(_noteAnswers.ToDictionary(p => p.Key, p => (int)p.Value.SelectedItem), NoteComment.Text, _work.Token);
        SetStatus("");
    }

    async Task Run(Func<Task> action)
    {
        // While busy, new work is dropped unless its delegate's method is SendAsync, which lets a
        // send start while other work holds the busy flag.
        if (_busy && action.Method.Name != nameof(SendAsync)) return;
        // Cancellation ends quietly; platform errors are shown; any other exception is logged and
        // shown as "unexpected". In every case, unless closing, busy is cleared and the screen
        // re-renders.
        try { _activeWork = action(); await _activeWork; }
        catch (OperationCanceledException) { }
        catch (PlatformException error) { _permissionFailed |= AdministratorRetry.IsPermission(error); ShowError(error); }
        catch (Exception ex) { _permissionFailed |= AdministratorRetry.IsPermission(ex); _diag.Exception(ex, "flow"); ShowError(new PlatformException("unexpected")); }
        finally { if (!_closing) { _busy = false; Loader.Visibility = Visibility.Collapsed; Render(); } }
    }

    void ShowError(PlatformException error)
    {
        _diag.Failure(error.Code);
        _flow.HandleError(error);
        SetStatus(() => Strings.ErrorMessage(error, _lang), true);
        // When an upgrade is required, the update window opens; if it returns false, this window
        // closes.
        if (error.Code == "upgrade_required" && !_closing && !UpdateWindow.Run(this, _lang, true)) Close();
    }

    void SetBusy(string message)
    {
        _busy = true;
        Loader.Visibility = Visibility.Visible;
        Primary.IsEnabled = false;
        Secondary.IsEnabled = false;
        NotesPanel.IsEnabled = false;
        CleanupRetryButton.IsEnabled = false;
        AdminButton.IsEnabled = false;
        CodeBox.IsEnabled = false;
        // Disables every input and shows the message as busy, so SetStatus keeps the loader
        // visible.
        SetStatus(message, false, true);
    }

    /// <summary>
    /// The delegate is stored after the call, because the string overload clears _statusText.
    /// </summary>
    void SetBusy(Func<string> message) { SetBusy(message()); _statusText = message; }

    void SetStatus(Func<string> text, bool error = false, bool busy = false)
    {
        SetStatus(text(), error, busy);
        // Same ordering: the string overload clears the delegate, then it is stored again.
        _statusText = text;
    }

    void SetStatus(string text, bool error = false, bool busy = false)
    {
        // A plain string status cannot be re-localized, so the stored delegate is dropped.
        _statusText = null;
        Status.Text = text;
        Status.Foreground = error ? Brushes.Firebrick : Brushes.Black;
        // The loader hides only for a status that is not marked busy while the window is idle.
        if (!busy && Loader.Visibility == Visibility.Visible && !_busy) Loader.Visibility = Visibility.Collapsed;
    }

    void HookUnhandledErrors()
    {
        // Unhandled errors from the app domain, unobserved tasks and the dispatcher are only
        // logged to diagnostics; none of them is marked handled here.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) _diag.Exception(ex, "unhandled"); };
        TaskScheduler.UnobservedTaskException += (_, e) => _diag.Exception(e.Exception, "task");
        Dispatcher.UnhandledException += (_, e) => _diag.Exception(e.Exception, "ui");
    }

    void SaveDiagnostics(string sessionDirectory)
    {
        if (sessionDirectory.Length == 0) return;
        // The diagnostics snapshot, DPI and screen size are read on the UI thread; only hardware
        // probing and writing happen on a worker thread.
        var snapshot = _diag.Peek();
        _diagSessionDirectory = sessionDirectory;
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        int width = (int)SystemParameters.PrimaryScreenWidth, height = (int)SystemParameters.PrimaryScreenHeight;
        // The task is kept in _diagnosticsSave so SendAsync can await it; any failure in it is
        // swallowed.
        _diagnosticsSave = Task.Run(() =>
        {
            try
            {
                var hardware = WindowsHardwareProbe.Collect(
                    dpi,
                    (int)(width * dpi),
                    (int)(height * dpi));
                DiagnosticsStore.SaveFor(sessionDirectory, AppVersion, hardware, snapshot, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
            catch (Exception) { /* never player-visible */ }
        });
    }

    /// <summary>
    /// Maps "pt" to pt-BR, "es" to es, and any other language to en-US.
    /// </summary>
    System.Globalization.CultureInfo Culture() =>
        System.Globalization.CultureInfo.GetCultureInfo(_lang == "pt" ? "pt-BR" : _lang == "es" ? "es" : "en-US");

    /// <summary>
    /// Rounds up to whole minutes and clamps at zero: 60,001 ms gives "2 min", 0 gives "0 min", and
    /// -120,000 ms gives "0 min".
    /// </summary>
    string Minutes(long ms) => $"{Math.Max(0, (ms + 59999) / 60_000)} min";

    /// A flooring count that never rounds up to a minute not actually recorded.
    string CountedMinutes(long ms) => ms >= 60_000 ? $"{ms / 60_000} min" : $"{Math.Max(0, ms / 1000)} s";
}
