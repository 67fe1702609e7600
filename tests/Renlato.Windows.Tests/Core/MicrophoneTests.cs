/*
 * Tests the microphone track, the microphone preflight, the rules for choosing a microphone and
 * the saved alert choice. FakeSource implements IMicrophoneSource with no device behind it: a test
 * raises its Packet and Lost events by hand and later checks whether it was disposed. The Open
 * helper maps ids to these fakes, and any other id makes opening throw. The track tests build
 * CaptureClock on a lambda, so the clock moves only when the test changes the value it returns.
 */
using System.Buffers.Binary;
using Renlato.Windows.Core;

namespace Renlato.Windows.Tests.Core;

public sealed class MicrophoneTests
{
    /// <summary>
    /// Start does nothing, so packets reach the track only through Send, and loss only through
    /// Lose.
    /// </summary>
    private sealed class FakeSource : IMicrophoneSource
    {
        public event MicrophonePacket? Packet;
        public event Action? Lost;
        public bool Disposed { get; private set; }
        public void Start() { }
        public void Lose() => Lost?.Invoke();
        public ValueTask DisposeAsync() { Disposed = true; return default; }

        /// <summary>
        /// Builds frames × BlockAlign bytes, writes value as a little-endian 16-bit number into
        /// every 2-byte slot, and raises Packet stamped at the given clock time.
        /// </summary>
        public void Send(double seconds, int frames, short value)
        {
            var pcm = new byte[frames * MicrophoneTrack.BlockAlign];
            for (var index = 0; index < pcm.Length; index += 2) BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(index), value);
            Packet?.Invoke(pcm, false, TimeSpan.FromSeconds(seconds));
        }
    }

    /// <summary>
    /// An id that is not in the dictionary throws IOException, which is how the tests present a
    /// microphone that cannot be opened.
    /// </summary>
    private static Func<string?, Task<IMicrophoneSource>> Open(Dictionary<string, FakeSource> sources) =>
        id => sources.TryGetValue(id!, out var source) ? Task.FromResult<IMicrophoneSource>(source) : throw new IOException("gone");

    /// <summary>
    /// Reads the first 16-bit sample of the frame at the given index.
    /// </summary>
    private static short SampleAt(byte[] wav, int frame) => BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(frame * MicrophoneTrack.BlockAlign));

    [Fact]
    public async Task Track_writes_packets_on_the_clock_pads_gaps_and_switches_sources()
    {
        // The clock reads this local variable, so assigning it is what moves time forward between
        // steps.
        var now = TimeSpan.Zero;
        var clock = new CaptureClock(TimeSpan.FromMinutes(1), () => now);
        var output = new MemoryStream();
        var sources = new Dictionary<string, FakeSource> { ["a"] = new(), ["b"] = new() };
        var track = new MicrophoneTrack(output, clock, Open(sources));
        clock.Start(TimeSpan.Zero);

        await track.OpenRequiredAsync("a");
        sources["a"].Send(0.5, 480, 1000);
        now = TimeSpan.FromSeconds(1);
        await track.SwitchAsync("b");
        // This packet from a is sent after the switch to b, so the test expects it to be dropped:
        // frame 43_200, where 0.9 s would land, stays 0.
        sources["a"].Send(0.9, 480, 1000);
        sources["b"].Send(1.5, 480, 10);
        now = TimeSpan.FromSeconds(2);
        await track.DisposeAsync();

        var wav = output.ToArray();
        // The output must hold exactly two seconds of frames, ending at the clock's 2 s when the
        // track is disposed, with no other bytes.
        Assert.Equal(2 * MicrophoneTrack.SampleRate * MicrophoneTrack.BlockAlign, wav.Length);
        // Worked from the expected values: a's packet at 0.5 s starts at frame 24_000, so 48_000
        // frames make one second. The frame just before it is padded with 0, and b's packet at 1.5
        // s lands at frame 72_000.
        Assert.Equal((0, 1000, 0, 10), (SampleAt(wav, 23_999), SampleAt(wav, 24_000), SampleAt(wav, 43_200), SampleAt(wav, 72_000)));
        // Both packets count as captured (2 × 480), but only a's louder samples count as signal.
        Assert.Equal((480L, 960L), (track.SignalFrames, track.CapturedFrames));
        // Each opened microphone is named by the order it was opened, not by its id. Every switch
        // first logs a gap, and disposal logs "ended" at the final clock offset.
        Assert.Equal(
            [(0L, "none", "gap"), (0, "microphone_1", "selected"), (1000, "none", "gap"), (1000, "microphone_2", "selected"), (2000, "none", "ended")],
            track.History.Select(use => (use.OffsetMilliseconds, use.Device, use.Status)));
        Assert.True(sources["a"].Disposed && sources["b"].Disposed);
    }

    [Fact]
    public async Task Track_notes_a_lost_or_unopenable_microphone_and_requires_one()
    {
        var clock = new CaptureClock(TimeSpan.FromMinutes(1), () => TimeSpan.Zero);
        var sources = new Dictionary<string, FakeSource> { ["a"] = new() };
        await using var track = new MicrophoneTrack(new MemoryStream(), clock, Open(sources));
        clock.Start(TimeSpan.Zero);

        await track.OpenRequiredAsync("a");
        sources["a"].Lose();
        // After the loss, this packet must not be written: CapturedFrames stays 0.
        sources["a"].Send(0, 480, 1000);
        Assert.True(track.Unavailable);
        Assert.Equal(0, track.CapturedFrames);
        // Switching to no microphone clears Unavailable and is logged as "disabled".
        await track.SwitchAsync(null);
        Assert.False(track.Unavailable);
        // "b" is missing from the dictionary, so opening throws IOException, which the track must
        // report as MicrophoneRequiredException; a null id must fail the same way.
        await Assert.ThrowsAsync<MicrophoneRequiredException>(() => track.OpenRequiredAsync("b"));
        await Assert.ThrowsAsync<MicrophoneRequiredException>(() => track.OpenRequiredAsync(null));
        Assert.Equal(["gap", "selected", "unavailable", "gap", "disabled", "gap", "unavailable"], track.History.Select(use => use.Status));
        // The last history entry names microphone_2, the microphone whose open failed.
        Assert.Equal("microphone_2", track.History[^1].Device);
    }

    [Fact]
    public async Task Preflight_requires_a_microphone_that_opens_and_closes_it_again()
    {
        var source = new FakeSource();
        await MicrophonePreflight.EnsureAsync("a", _ => Task.FromResult<IMicrophoneSource>(source));
        Assert.True(source.Disposed);
        await Assert.ThrowsAsync<MicrophoneRequiredException>(() => MicrophonePreflight.EnsureAsync(null, _ => Task.FromResult<IMicrophoneSource>(source)));
        // An IOException from the opener must become MicrophoneRequiredException, while
        // cancellation must pass through unchanged.
        await Assert.ThrowsAsync<MicrophoneRequiredException>(() => MicrophonePreflight.EnsureAsync("a", _ => throw new IOException("denied")));
        await Assert.ThrowsAsync<OperationCanceledException>(() => MicrophonePreflight.EnsureAsync("a", _ => throw new OperationCanceledException()));
    }

    /// <summary>
    /// A remembered id wins only if it is in the list. Otherwise the default id is used if listed,
    /// and otherwise the first id: ("c", "x") gives "a".
    /// </summary>
    [Theory]
    [InlineData(null, "b", "b")]
    [InlineData("none", "b", "b")]
    [InlineData("c", "x", "a")]
    [InlineData("c", null, "a")]
    [InlineData("a", "b", "a")]
    public void A_mandatory_microphone_falls_back_to_the_default_then_the_first(string? remembered, string? defaultId, string expected) =>
        Assert.Equal(expected, MicrophoneChoice.Mandatory(remembered, ["a", "b"], defaultId));

    [Fact]
    public void The_microphone_with_the_strongest_real_signal_is_chosen()
    {
        // The NaN level is skipped and the highest level wins. A level below SignalThreshold gives
        // null, as does an empty list.
        Assert.Equal("b", MicrophoneChoice.WithSignal([new("a", 0.01), new("b", 0.2), new("c", double.NaN)]));
        Assert.Null(MicrophoneChoice.WithSignal([new("a", MicrophoneChoice.SignalThreshold / 2)]));
        Assert.Null(MicrophoneChoice.Mandatory("a", [], null));
    }

    [Fact]
    public void Alert_choice_round_trips_and_reads_defaults_when_unreadable()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("renlato-alerts-").FullName, "alerts");
        // The file does not exist yet, so Read must return the default.
        Assert.Equal(AlertChoice.Default, AlertChoice.Read(path));
        new AlertChoice(false, true).Save(path);
        Assert.Equal(new AlertChoice(false, true), AlertChoice.Read(path));
        Assert.Equal(new AlertChoice.Actions(false, true, true), AlertChoice.Read(path).Plan());
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
