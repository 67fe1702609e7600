/*
 * Checks that RecordingMixer.FinalizeAsync combines the video with the audio tracks into
 * recording.mp4 without changing their samples, and that it leaves no output when it fails. Each
 * test copies the sample files from Core/Data into a fresh temporary directory, which Dispose
 * deletes. The private helpers parse MP4 boxes directly. Children lists sibling boxes, Child,
 * Descend, Moov and Traks locate boxes, Header reads timescale, duration and track id, and Samples
 * gathers a track's sample bytes so they can be compared byte for byte.
 */
using System.Buffers.Binary;
using System.Text;
using Renlato.Windows.Core;

namespace Renlato.Windows.Tests.Core;

public sealed class RecordingMixerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("renlato-mixer-").FullName;

    public RecordingMixerTests()
    {
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Core", "Data")))
            File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private static AudioTrackDocument Game(string status) => new("selected_process_tree", "recording.game.m4a", status, 100, 100);
    private static readonly AudioTrackDocument Microphone = new("microphone", "recording.mic.m4a", "encoded", 100, 100);

    [Theory]
    [InlineData("encoded", new[] { "recording-video.mp4", "recording.mic.m4a", "recording.game.m4a" })]
    [InlineData("failed", new[] { "recording-video.mp4", "recording.mic.m4a" })]
    [InlineData("encoded", new[] { "recording-video.mp4", "recording.game.m4a" })]
    public async Task Mixes_the_video_with_the_microphone_first_and_the_game_when_usable(string gameStatus, string[] inputs)
    {
        // The game track is always passed; the microphone track is passed only when the row lists
        // its file. The third row therefore has encoded game audio and no microphone.
        AudioTrackDocument[] tracks = inputs.Contains(Microphone.File) ? [Game(gameStatus), Microphone] : [Game(gameStatus)];
        var finalized = await RecordingMixer.FinalizeAsync(_dir, tracks);

        // The reported sources and reason must match what RecordingAudioLayout chooses for the
        // same tracks.
        var expected = RecordingAudioLayout.Select(tracks).FinalizedAudio;
        Assert.Equal(expected.Sources, finalized.Sources);
        Assert.Equal(expected.GameAudioReason, finalized.GameAudioReason);
        var output = File.ReadAllBytes(Path.Combine(_dir, "recording.mp4"));
        var traks = Traks(output);
        Assert.Equal(inputs.Length, traks.Count);
        // The output keeps the input order: the video track first, then one sound track per audio
        // input.
        Assert.Equal(["vide", .. inputs.Skip(1).Select(_ => "soun")], traks.Select(trak => Handler(output, trak)));
        var movie = Header(output, Child(output, Moov(output), "mvhd"), 0);
        // mvhd ends with next_track_ID, which must be one past the last track id, because ids run
        // 1..n.
        Assert.Equal((uint)inputs.Length + 1, BinaryPrimitives.ReadUInt32BigEndian(output.AsSpan(Child(output, Moov(output), "mvhd").End - 4)));
        ulong longest = 0;
        for (var index = 0; index < inputs.Length; index++)
        {
            var input = File.ReadAllBytes(Path.Combine(_dir, inputs[index]));
            Assert.Equal(Samples(input, Traks(input).Single()), Samples(output, traks[index]));
            var tkhd = Child(output, traks[index], "tkhd");
            var (id, duration) = Header(output, tkhd, 4);
            var source = (Scale: Header(input, Child(input, Moov(input), "mvhd"), 0).Scale, Header(input, Child(input, Traks(input).Single(), "tkhd"), 4).Value);
            Assert.Equal((uint)index + 1, id);
            // Converts both durations to seconds using their movie timescales, so tracks must keep
            // their length to two decimals.
            Assert.Equal((double)source.Value / source.Scale, (double)duration / movie.Scale, 2);
            // Bit 0 of the tkhd flags is track_enabled. Only the first audio track may have it
            // set.
            if (index > 0) Assert.Equal(index == 1, (output[tkhd.Start + 3] & 1) == 1);
            longest = Math.Max(longest, duration);
        }
        // The movie duration must equal the longest track.
        Assert.Equal(longest, movie.Value);
    }

    [Fact]
    public async Task Keeps_the_video_alone_without_audio_tracks()
    {
        // With no audio tracks, the output must be byte-identical to the video file.
        await RecordingMixer.FinalizeAsync(_dir, []);

        Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "recording-video.mp4")), File.ReadAllBytes(Path.Combine(_dir, "recording.mp4")));
    }

    [Theory]
    [InlineData("recording.mic.m4a", 0)]
    [InlineData("recording-video.mp4", 1000)]
    public async Task A_missing_or_corrupt_input_fails_without_a_recording(string file, int keptBytes)
    {
        var path = Path.Combine(_dir, file);
        if (keptBytes == 0) File.Delete(path);
        else File.WriteAllBytes(path, File.ReadAllBytes(path)[..keptBytes]);

        // A missing microphone file or a video cut to 1000 bytes must make finalizing throw, and
        // no file starting with recording.mp4 may remain.
        await Assert.ThrowsAnyAsync<Exception>(() => RecordingMixer.FinalizeAsync(_dir, [Game("encoded"), Microphone]));
        Assert.Empty(Directory.GetFiles(_dir, "recording.mp4*"));
    }

    /// <summary>
    /// Each box starts with a 32-bit big-endian size and a 4-character type. Size 1 means a 64-bit
    /// size follows and the payload starts 16 bytes in. Entries hold the payload start and the box
    /// end.
    /// </summary>
    private static List<(string Type, int Start, int End)> Children(byte[] data, int start, int end)
    {
        var boxes = new List<(string, int, int)>();
        for (var at = start; at < end;)
        {
            var size = (long)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
            var payload = at + 8;
            if (size == 1) { size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(at + 8)); payload += 8; }
            boxes.Add((Encoding.ASCII.GetString(data, at + 4, 4), payload, at + (int)size));
            at += (int)size;
        }
        return boxes;
    }

    private static (string Type, int Start, int End) Child(byte[] data, (string, int Start, int End) box, string type) =>
        Children(data, box.Start, box.End).Single(child => child.Type == type);

    private static (string Type, int Start, int End) Descend(byte[] data, (string, int, int) box, params string[] types) =>
        types.Aggregate(box, (parent, type) => Child(data, parent, type));

    private static (string Type, int Start, int End) Moov(byte[] data) => Child(data, ("", 0, data.Length), "moov");

    private static List<(string Type, int Start, int End)> Traks(byte[] data) =>
        Children(data, Moov(data).Start, Moov(data).End).Where(box => box.Type == "trak").ToList();

    private static string Handler(byte[] data, (string, int, int) trak) => Encoding.ASCII.GetString(data, Descend(data, trak, "mdia", "hdlr").Start + 8, 4);

    /// <summary>mvhd/mdhd give (timescale, duration); tkhd with <paramref name="gap"/> 4 gives (track id, duration).</summary>
    private static (uint Scale, ulong Value) Header(byte[] data, (string, int Start, int) box, int gap)
    {
        var v1 = data[box.Start] == 1;
        // After the version and flags bytes, version 1 uses 8-byte creation and modification times
        // and version 0 uses 4-byte ones. The timescale (or tkhd's track id) is therefore at 20 or
        // 12, and the duration at 24 or 16, plus the gap that skips tkhd's reserved field.
        var at = box.Start + (v1 ? 24 : 16) + gap;
        return (BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(box.Start + (v1 ? 20 : 12))),
            v1 ? BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(at)) : BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at)));
    }

    /// <summary>All sample bytes of a track, read through its stsz, stsc and stco/co64.</summary>
    private static byte[] Samples(byte[] data, (string, int, int) trak)
    {
        var stbl = Descend(data, trak, "mdia", "minf", "stbl");
        uint U32(int at) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
        var stsz = Child(data, stbl, "stsz").Start;
        var stsc = Child(data, stbl, "stsc").Start;
        var chunks = Children(data, stbl.Start, stbl.End).Single(box => box.Type is "stco" or "co64");
        var samples = new List<byte>();
        // Data for stsc starts after version/flags and the entry count, with 12-byte entries of
        // first chunk, samples per chunk and description index.
        int sample = 0, entry = 0, entries = (int)U32(stsc + 4);
        for (var chunk = 0; chunk < (int)U32(chunks.Start + 4); chunk++)
        {
            while (entry + 1 < entries && U32(stsc + 8 + (entry + 1) * 12) <= chunk + 1) entry++;
            // co64 stores 8-byte chunk offsets, and stco stores 4-byte ones.
            var offset = chunks.Type == "co64" ? (int)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(chunks.Start + 8 + chunk * 8)) : (int)U32(chunks.Start + 8 + chunk * 4);
            for (var i = 0; i < U32(stsc + 8 + entry * 12 + 4); i++, sample++)
            {
                // A non-zero size in stsz applies to every sample. Otherwise each sample's size is
                // read from the table that starts 12 bytes in.
                var size = U32(stsz + 4) is var fixedSize and not 0 ? (int)fixedSize : (int)U32(stsz + 12 + sample * 4);
                samples.AddRange(data.AsSpan(offset, size));
                offset += size;
            }
        }
        // The number of samples walked must equal the sample count in stsz.
        Assert.Equal((int)U32(stsz + 8), sample);
        return [.. samples];
    }
}
