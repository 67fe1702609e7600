/*
 * A WPF microphone picker that lists active capture endpoints through NAudio, opens a short probe
 * on each to measure its signal, picks one and drives a 32-segment level meter with status hints.
 * SetMode starts LoadDevicesAsync when the panel becomes visible and changes are allowed. That
 * load disposes old probes under _probeGate, enumerates, probes each input for 900 ms, chooses a
 * device through MicrophoneChoice and binds the list. A 100 ms timer Tick reads the selected
 * input's level, or the recording callback while recording, and from it updates the meter, the
 * sound gate and the hints; every 2 s it also rescans if the endpoint set changed. _generation
 * lets StopPreviewAsync and newer loads make an in-flight load return at its next check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Renlato.Windows.Core;
using Renlato.Windows.Desktop.Capture;
using Renlato.Windows.Platform;
using NAudio.CoreAudioApi;

namespace Renlato.Windows.Desktop;

public partial class MicrophonePanel : UserControl
{
    /// <summary>
    /// At 100 ms per tick, the 5%-per-tick meter fall takes a full meter to empty in 2 s.
    /// </summary>
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100)
    };

    /// <summary>
    /// Serializes probe opening in LoadDevicesAsync with probe disposal in StopPreviewAsync, so a
    /// stop waits for the probing pass to end before disposing.
    /// </summary>
    private readonly SemaphoreSlim _probeGate = new(1);
    private List<Input> _inputs = [];
    private string _language = "en", _settings = "";
    private string? _suggestion;
    private string _hint = "mic_hint";
    /// <summary>
    /// _loading mutes SelectionChanged during programmatic binding, _wanted mirrors visibility, and
    /// _refreshing and _switching block the controls and the Tick checks while a scan or a capture
    /// switch runs.
    /// </summary>
    private bool _loading, _recording, _wanted, _closed, _canChange, _refreshing, _switching, _initialProbe;
    /// <summary>
    /// Bumped by each load and each stop; a load keeps its own copy and returns once the value no
    /// longer matches.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Meter fraction from 0 to 1 with peak hold, reset to 0 on selection change.
    /// </summary>
    private double _shown;
    private readonly SoundGate _gate = new(CaptureClock.Now);
    /// <summary>
    /// _silentSince is the last time the selected device had level, so now minus it is the length
    /// of continuous silence.
    /// </summary>
    private TimeSpan _silentSince = CaptureClock.Now, _lastDevicesCheck;
    /// <summary>
    /// _change is the pending capture switch that CloseAsync awaits; _scan is the latest device
    /// load, returned by ReadyAsync.
    /// </summary>
    private Task _change = Task.CompletedTask;
    private Task _scan = Task.CompletedTask;
    private Func<double>? _recordingLevel;
    private Func<bool>? _unavailable;

    public bool SoundDetected => _gate.Detected;
    public event Action? SoundDetectedChanged;

    /// <summary>
    /// Raises SoundDetectedChanged only if detection was set before the reset.
    /// </summary>
    private void ResetGate()
    {
        var was = _gate.Detected;
        _gate.Reset(CaptureClock.Now);
        if (was) SoundDetectedChanged?.Invoke();
    }

    /// <summary>
    /// Returns the scan current at call time; a later rescan replaces _scan.
    /// </summary>
    public Task ReadyAsync() => _scan;

    public MicrophonePanel()
    {
        InitializeComponent();
        // The 32 segments must match the 32 used to compute lit segments in Tick.
        for (var i = 0; i < 32; i++)
            Meter.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Margin = new Thickness(0, 0, 2, 0),
                Fill = (Brush)Application.Current.FindResource("TrackBrush")
            });
        _timer.Tick += (_, _) => Tick();
    }

    public Func<string?, Task>? DeviceChanged { get; set; }

    /// <summary>
    /// The "none" placeholder and an empty selection both map to null.
    /// </summary>
    public string? SelectedDeviceId => Devices.SelectedItem is Input input && input.Id != "none"
        ? input.Id : null;

    /// <summary>
    /// The settings string is where MicrophoneChoice reads and saves the choice; while it is still
    /// empty, selection changes are ignored.
    /// </summary>
    public void Initialize(string language, string settings)
    {
        _settings = settings;
        SetLanguage(language);
        _timer.Start();
    }

    public void SetLanguage(string language)
    {
        _language = language;
        Label.Text = L("mic_label");
        Refresh.Content = L("mic_refresh");
        System.Windows.Automation.AutomationProperties.SetName(Devices, L("mic_label"));
        foreach (var input in _inputs) input.Relabel(L);
        ShowHint();
    }

    /// <summary>
    /// Only "mic_suggest" takes an argument, the suggested device's raw name.
    /// </summary>
    private void ShowHint() => Hint.Text = _hint == "mic_suggest"
        ? Strings.Get(_hint, _language, _suggestion ?? "")
        : L(_hint);

    private string L(string key) => Strings.Get(key, _language);

    private void SetHint(string key, string? suggestion = null)
    {
        _hint = key;
        _suggestion = suggestion;
        ShowHint();
    }

    private void Tick()
    {
        if (!_wanted || _closed) return;
        var selected = Devices.SelectedItem as Input;
        // Without a device the level is 0; while recording it comes from the capture callback,
        // otherwise from the selected probe.
        var pickerLevel = SelectedDeviceId is null ? 0
            : _recording ? _recordingLevel?.Invoke() ?? 0 : (selected?.Level ?? 0);
        // Taking the window peak also zeroes it, so each tick sees only the packets since the
        // previous tick.
        var peak = _recording || SelectedDeviceId is null ? 0 : selected?.TakeWindowPeak() ?? 0;
        // Only the selected item shows the recording level; the others show their probe level.
        foreach (var input in _inputs) input.Relabel(L, _recording && input.Id == SelectedDeviceId ? pickerLevel : null);
        // Analog peak-hold: jump to the calibrated percent, fall 5% of the meter per tick.
        _shown = Math.Max(MicrophoneLevel.Fraction(pickerLevel), _shown - 0.05);
        // For example, _shown 0.9 gives round(28.8) = 29 lit segments: 0 to 20 blue, 21 to 26
        // goldenrod and 27 to 28 firebrick.
        var lit = (int)Math.Round(_shown * 32);
        for (var i = 0; i < Meter.Children.Count; i++)
            ((System.Windows.Shapes.Rectangle)Meter.Children[i]).Fill = i < lit
                ? i >= 21 ? i >= 27 ? Brushes.Firebrick : Brushes.Goldenrod
                    : (Brush)Application.Current.FindResource("BrandBlueBrush")
                : (Brush)Application.Current.FindResource("TrackBrush");
        LevelText.Text = L("mic_level") + ": " + (int)(_shown * 100) + "%";
        System.Windows.Automation.AutomationProperties.SetName(Meter, LevelText.Text);
        var now = CaptureClock.Now;
        // The gate is updated only until it detects sound, so the event fires once per detection.
        if (!_recording && SelectedDeviceId is not null && !_refreshing && !_gate.Detected && _gate.Update(peak, now))
            SoundDetectedChanged?.Invoke();
        if (pickerLevel >= 0.001 || SelectedDeviceId is null) _silentSince = now;
        if (!_refreshing && !_switching)
        {
            var candidateId = MicrophoneChoice.WithSignal(_inputs.Where(i => i.Id != "none")
                .Select(i => new KeyValuePair<string, double>(i.Id, i.Level)));
            // Hint precedence: a lost device, then a suggestion to switch, then quiet; the last
            // branch clears only hints set here, so hints such as mic_missing or mic_failed stay.
            if (_recording && (_unavailable?.Invoke() ?? false)) SetHint("mic_lost");
            else if (MicrophoneChoice.Suggest(now - _silentSince, pickerLevel, SelectedDeviceId, candidateId))
                SetHint("mic_suggest", _inputs.Single(i => i.Id == candidateId).RawName);
            else if (SelectedDeviceId is not null &&
                     (_recording ? now - _silentSince >= TimeSpan.FromSeconds(5) : _gate.ShouldHint(now)))
                // While recording, a mic silent this long is surfaced without probing
                // (switching the capture mid-recording would drop frames).
                SetHint(_recording ? "mic_quiet" : "mic_gate_quiet");
            else if (_hint is "mic_suggest" or "mic_quiet" or "mic_gate_quiet") SetHint("mic_hint");
        }
        // Throttled to one enumeration every 2 s; the timestamp is set before the try, so a
        // failing enumeration also waits 2 s before retrying.
        if (_canChange && !_refreshing && !_switching && now - _lastDevicesCheck >= TimeSpan.FromSeconds(2))
        {
            _lastDevicesCheck = now;
            try
            {
                // Sorted ids are compared, so any added, removed or replaced endpoint triggers a
                // rescan that keeps the previous choice.
                var current = Enumerate(out _).Select(i => i.Id).Order();
                var listed = _inputs.Where(i => i.Id != "none").Select(i => i.Id).Order();
                if (!current.SequenceEqual(listed)) _scan = LoadDevicesAsync(false);
            }
            catch { }
        }
    }

    private static List<Input> Enumerate(out string? defaultId)
    {
        using var enumerator = new MMDeviceEnumerator();
        defaultId = null;
        // If there is no default console capture device, the call throws and defaultId stays null.
        try { using (var def = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)) defaultId = def.ID; }
        catch { }
        var inputs = new List<Input>();
        foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            using (endpoint) inputs.Add(new(endpoint.ID, endpoint.FriendlyName, endpoint.ID == defaultId));
        return inputs;
    }

    /// <param name="preselect">Pick the input with signal by probe peak instead of the previous choice</param>
    private async Task LoadDevicesAsync(bool preselect)
    {
        // _refreshing is set before the first await, so a second call returns at once instead of
        // running a parallel scan.
        if (_closed || !_wanted || !_canChange || _refreshing) return;
        _refreshing = true;
        EnableControls();
        var generation = ++_generation;
        await _probeGate.WaitAsync();
        try
        {
            Input[] choices;
            string? defaultId;
            try
            {
                // Old probes are released first so the devices are not opened twice.
                await DisposeProbesAsync();
                if (_closed || !_wanted || generation != _generation) return;
                choices = Enumerate(out defaultId).ToArray();
                var selectedBefore = Devices.SelectedItem as Input;
                // The current selection wins; otherwise the choice saved in settings is used.
                var previous = selectedBefore?.Id ?? MicrophoneChoice.Read(_settings);
                if (previous == "none") previous = null;
                // True when a previously chosen device is no longer present.
                var missing = previous is not null && choices.All(i => i.Id != previous);
                _inputs = [.. choices];
                SetHint("mic_probing");
                foreach (var input in choices)
                {
                    if (_closed || generation != _generation) return;
                    try
                    {
                        // Probes open one at a time; a failure marks that input lost, so its level
                        // and probe peak read 0.
                        input.Probe = await WasapiMicrophoneSource.OpenAsync(input.Id);
                        input.Probe.Packet += input.Packet;
                        input.Probe.Lost += input.Lost;
                        input.Probe.Start();
                    }
                    catch { input.Lost(); }
                }
                // Gives probes 900 ms to accumulate the peaks used for ranking.
                await Task.Delay(900);
                if (_closed || !_wanted || generation != _generation) return;
                var peaks = choices.ToDictionary(i => i.Id, i => i.ProbePeak);
                var ranked = choices.Select(i => i.Id).ToArray();
                // A preselect picks the input with signal and falls back to Mandatory; otherwise
                // the previous choice is kept if Mandatory allows.
                var chosen = preselect
                    ? MicrophoneChoice.WithSignal(peaks) ?? MicrophoneChoice.Mandatory(null, ranked, defaultId)
                    : MicrophoneChoice.Mandatory(previous, ranked, defaultId);
                foreach (var input in choices) input.Relabel(L);
                // Stops SelectionChanged from saving or switching capture for this programmatic
                // selection.
                _loading = true;
                try
                {
                    Devices.ItemsSource = choices;
                    Devices.SelectedItem = choices.FirstOrDefault(i => i.Id == chosen);
                }
                finally { _loading = false; }
                // Later loads started from SetMode no longer preselect by signal.
                _initialProbe = false;
                _silentSince = CaptureClock.Now;
                ResetGate();
                // No choice gives mic_required, or mic_lost while recording; a vanished previous
                // device gives mic_missing, or mic_lost while recording.
                SetHint(chosen is null ? _recording ? "mic_lost" : "mic_required"
                    : missing ? _recording ? "mic_lost" : "mic_missing" : "mic_hint");
                // While recording, capture is moved when the choice changed or the current device
                // reports unavailable.
                if (_recording && (chosen != previous || (_unavailable?.Invoke() ?? false)))
                    await ApplySelectionAsync();
            }
            catch { SetHint("mic_failed"); }
        }
        finally
        {
            _probeGate.Release();
            _refreshing = false;
            EnableControls();
        }
    }

    /// <summary>
    /// Each probe is detached and marked lost before disposal, so packets arriving meanwhile are
    /// dropped; disposal errors are ignored.
    /// </summary>
    private async Task DisposeProbesAsync()
    {
        foreach (var input in _inputs)
        {
            var source = input.Probe;
            input.Probe = null;
            input.Lost();
            try { if (source is not null) await source.DisposeAsync(); } catch { }
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _scan = LoadDevicesAsync(true);

    private void Devices_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _settings.Length == 0 || _closed) return;
        _silentSince = CaptureClock.Now;
        _shown = 0;
        ResetGate();
        SetHint(SelectedDeviceId is null ? "mic_required" : "mic_hint");
        // Only a real device is saved; "none" leaves the saved choice untouched.
        try { if (SelectedDeviceId is { } id) MicrophoneChoice.Save(_settings, id); }
        catch { SetHint("mic_save_failed"); }
        // Kept in _change so CloseAsync can wait for the switch.
        if (_recording) _change = ApplySelectionAsync();
    }

    private async Task ApplySelectionAsync()
    {
        _switching = true;
        EnableControls();
        try
        {
            if (DeviceChanged is not null) await DeviceChanged(SelectedDeviceId);
        }
        catch { SetHint("mic_failed"); }
        finally
        {
            _switching = false;
            EnableControls();
        }
    }

    private void EnableControls() => Devices.IsEnabled = Refresh.IsEnabled =
        _canChange && !_refreshing && !_switching && !_closed;

    /// <summary>
    /// opened is the hidden-to-visible transition and availableChanged is canChange turning on;
    /// either one starts a scan, which preselects by signal only on the first probe after opening
    /// and only when not recording.
    /// </summary>
    public void SetMode(bool visible, bool recording, Func<double> recordingLevel, bool canChange = false, Func<bool>? unavailable = null)
    {
        Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _recordingLevel = recordingLevel;
        _unavailable = unavailable;
        _recording = recording;
        var opened = visible && !_wanted;
        if (opened)
        {
            _initialProbe = true;
            ResetGate();
        }
        var availableChanged = canChange && !_canChange;
        _canChange = canChange;
        _wanted = visible;
        EnableControls();
        if (visible && canChange && (opened || availableChanged))
            _scan = LoadDevicesAsync(_initialProbe && !recording);
        // Not awaited; the disposal runs in the background.
        if (!visible) StopPreviewAsync();
    }

    public async Task StopPreviewAsync()
    {
        // Bumping first makes an in-flight load return at its next generation check and release
        // the gate.
        ++_generation;
        await _probeGate.WaitAsync();
        try { await DisposeProbesAsync(); } finally { _probeGate.Release(); }
    }

    /// <summary>
    /// The timer stops before the probes are disposed, so no Tick reads them afterwards.
    /// </summary>
    public async Task CloseAsync()
    {
        _closed = true;
        _wanted = false;
        _timer.Stop();
        await StopPreviewAsync();
        await _change;
    }

    /// <summary>
    /// One capture endpoint with its probe. It stores the last level, a lifetime peak and a
    /// per-tick window peak, and keeps a sticky lost flag that zeroes every reading.
    /// </summary>
    private sealed class Input(string id, string rawName, bool isDefault = false) : INotifyPropertyChanged
    {
        public IMicrophoneSource? Probe;
        public double Peak;
        private double _windowPeak, _level;
        private long _lastPacket;
        private int _lost;

        public string Id { get; } = id;
        public string RawName { get; } = rawName;
        public bool IsDefault { get; } = isDefault;
        public string Name { get; private set; } = rawName;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns the window maximum and resets it to 0.
        /// </summary>
        public double TakeWindowPeak() => Volatile.Read(ref _lost) == 0
            ? Interlocked.Exchange(ref _windowPeak, 0)
            : 0;

        /// <summary>The input level; 0 while the device is lost or no audio packet
        /// has arrived within 500 ms.</summary>
        public double Level => Volatile.Read(ref _lost) == 0
            && CaptureClock.Now.Ticks - Interlocked.Read(ref _lastPacket) <= TimeSpan.FromMilliseconds(500).Ticks
            ? Volatile.Read(ref _level) : 0;

        /// <summary>The probe peak, for MicrophoneChoice. A lost device has no peak.</summary>
        public double ProbePeak => Volatile.Read(ref _lost) == 0 ? Volatile.Read(ref Peak) : 0;

        /// <summary>
        /// Silent packets count as level 0; empty packets are ignored and leave the last-packet
        /// time unchanged.
        /// </summary>
        public void Packet(ReadOnlySpan<byte> data, bool silent, TimeSpan timestamp)
        {
            if (Volatile.Read(ref _lost) != 0) return;
            if (data.IsEmpty) return;
            var value = silent ? 0 : MicrophoneLevel.Rms16(data);
            Volatile.Write(ref _level, value);
            // Peak keeps the maximum over the probe's lifetime, and ProbePeak ranks inputs by it.
            Volatile.Write(ref Peak, Math.Max(Volatile.Read(ref Peak), value));
            Volatile.Write(ref _windowPeak, Math.Max(Volatile.Read(ref _windowPeak), value));
            Interlocked.Exchange(ref _lastPacket, CaptureClock.Now.Ticks);
        }

        public void Lost()
        {
            // Lost is never cleared; a rescan creates new Input objects instead.
            Interlocked.Exchange(ref _lost, 1);
            Volatile.Write(ref _level, 0);
            Volatile.Write(ref Peak, 0);
        }

        public void Relabel(Func<string, string> text, double? recordingLevel = null)
        {
            // For example, "Mic (Default) · 42%"; a change event is raised only when the text
            // differs, which avoids rebinding every tick.
            var value = $"{RawName}{(IsDefault ? " (" + text("mic_default") + ")" : "")} · " +
                $"{(int)(MicrophoneLevel.Fraction(recordingLevel ?? Level) * 100)}%";
            if (Name == value) return;
            Name = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
        }
    }
}
