using System.Buffers.Binary;
using System.Text;

namespace Renlato.Windows.Core;

/// <summary>Muxes <c>recording-video.mp4</c> and the m4a audio tracks (microphone first) into <c>recording.mp4</c> by rewriting ISO BMFF boxes.</summary>
public static class RecordingMixer
{
    private static readonly string[] Containers = ["trak", "mdia", "minf", "stbl", "edts"];

    /// <summary>One box: its type, where its header starts, where its payload starts and where it ends.</summary>
    private readonly record struct Box(string Type, long Start, long Payload, long End);

    /// <summary>One parsed input: its file, the payload of its movie box, <c>ftyp</c> and the <c>mdat</c> payloads with their place in the output.</summary>
    private sealed record Input(string Path, byte[] Moov, byte[]? Ftyp, List<(long Start, long Length, long Target)> Data);

    /// <summary>What one copied track is rewritten with; <c>Duration</c> is its rescaled duration once written.</summary>
    private sealed record TrackContext(uint Id, ulong InScale, ulong OutScale, int Group, bool? Enabled, Input Input)
    {
        public ulong Duration;
        public ulong Rescale(ulong value) => (ulong)((UInt128)value * OutScale / InScale);

        public ulong Offset(ulong offset)
        {
            foreach (var (start, length, target) in Input.Data)
                if (offset >= (ulong)start && offset < (ulong)(start + length)) return offset - (ulong)start + (ulong)target;
            throw new InvalidDataException($"Chunk offset {offset} lies outside the media data of {Input.Path}.");
        }
    }

    /// <summary>Writes <c>recording.mp4</c> (the video alone when there are no audio tracks) and returns the final audio layout.</summary>
    public static Task<FinalizedAudioDocument> FinalizeAsync(string sessionDirectory, IReadOnlyList<AudioTrackDocument> tracks) => Task.Run(() =>
    {
        var video = Path.Combine(sessionDirectory, "recording-video.mp4");
        var output = Path.Combine(sessionDirectory, "recording.mp4");
        var temp = output + ".tmp";
        try
        {
            FinalizedAudioDocument finalized;
            if (tracks.Count == 0)
            {
                File.Copy(video, temp, true);
                finalized = new FinalizedAudioDocument([]);
            }
            else
            {
                var (sources, layout) = RecordingAudioLayout.Select(tracks);
                Mux(temp, [video, .. sources.Select(source => Path.Combine(sessionDirectory, source))]);
                finalized = layout;
            }
            File.Move(temp, output, true);
            return finalized;
        }
        finally { File.Delete(temp); }
    });

    private static void Mux(string path, IReadOnlyList<string> paths)
    {
        var inputs = paths.Select(Read).ToList();
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write);
        output.Write(inputs[0].Ftyp ?? throw new InvalidDataException("The video has no ftyp box."));
        var mdat = output.Position;
        output.Write(new byte[16]);
        foreach (var input in inputs)
        {
            using var source = File.OpenRead(input.Path);
            for (var index = 0; index < input.Data.Count; index++)
            {
                var (start, length, _) = input.Data[index];
                input.Data[index] = (start, length, output.Position);
                source.Position = start;
                CopyExactly(source, output, length);
            }
        }
        var header = new byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(header, 1);
        Encoding.ASCII.GetBytes("mdat", header.AsSpan(4));
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(8), (ulong)(output.Position - mdat));
        output.Position = mdat;
        output.Write(header);
        output.Seek(0, SeekOrigin.End);

        var videoHeader = MovieHeader(inputs[0].Moov);
        var outScale = BinaryPrimitives.ReadUInt32BigEndian(videoHeader.AsSpan(videoHeader[0] == 1 ? 20 : 12));
        var traks = new List<byte[]>();
        ulong duration = 0;
        for (var index = 0; index < inputs.Count; index++)
        {
            var input = inputs[index];
            var movieHeader = MovieHeader(input.Moov);
            var inScale = BinaryPrimitives.ReadUInt32BigEndian(movieHeader.AsSpan(movieHeader[0] == 1 ? 20 : 12));
            var found = Children(input.Moov, 0, input.Moov.Length).Where(box => box.Type == "trak").ToList();
            if (found.Count == 0 || inScale == 0) throw new InvalidDataException($"{input.Path} holds no usable track.");
            foreach (var trak in found)
            {
                var context = new TrackContext((uint)traks.Count + 1, inScale, outScale, index == 0 ? 0 : 1, index == 0 ? null : index == 1, input);
                traks.Add(Rewrite(input.Moov, trak, context));
                duration = Math.Max(duration, context.Duration);
            }
        }
        var mvhd = new byte[112];
        mvhd[0] = 1;
        var v1 = videoHeader[0] == 1;
        BinaryPrimitives.WriteUInt64BigEndian(mvhd.AsSpan(4), v1 ? BinaryPrimitives.ReadUInt64BigEndian(videoHeader.AsSpan(4)) : BinaryPrimitives.ReadUInt32BigEndian(videoHeader.AsSpan(4)));
        BinaryPrimitives.WriteUInt64BigEndian(mvhd.AsSpan(12), v1 ? BinaryPrimitives.ReadUInt64BigEndian(videoHeader.AsSpan(12)) : BinaryPrimitives.ReadUInt32BigEndian(videoHeader.AsSpan(8)));
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(20), outScale);
        BinaryPrimitives.WriteUInt64BigEndian(mvhd.AsSpan(24), duration);
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(32), 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(mvhd.AsSpan(36), 0x0100);
        foreach (var at in new[] { 48, 64 }) BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(at), 0x00010000);
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(80), 0x40000000);
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(108), (uint)traks.Count + 1);
        output.Write(Make("moov", [Make("mvhd", [mvhd]), .. traks]));
    }

    private static Input Read(string path)
    {
        using var stream = File.OpenRead(path);
        byte[]? moov = null, ftyp = null;
        var data = new List<(long, long, long)>();
        foreach (var box in Children(stream, 0, stream.Length))
        {
            if (box.Type == "mdat") data.Add((box.Payload, box.End - box.Payload, 0));
            else if (box.Type is "moov" or "ftyp")
            {
                var bytes = new byte[box.End - (box.Type == "moov" ? box.Payload : box.Start)];
                stream.Position = box.End - bytes.Length;
                stream.ReadExactly(bytes);
                if (box.Type == "moov") moov = bytes; else ftyp = bytes;
            }
        }
        return new Input(path, moov ?? throw new InvalidDataException($"{path} has no moov box."), ftyp, data);
    }

    private static byte[] MovieHeader(byte[] moov)
    {
        var mvhd = Children(moov, 0, moov.Length).FirstOrDefault(child => child.Type == "mvhd");
        if (mvhd.Type is null || mvhd.End - mvhd.Payload < 24) throw new InvalidDataException("The movie has no mvhd box.");
        return moov[(int)mvhd.Payload..(int)mvhd.End];
    }

    private static byte[] Rewrite(byte[] moov, Box box, TrackContext context)
    {
        if (Containers.Contains(box.Type))
            return Make(box.Type, Children(moov, box.Payload, box.End).Select(child => Rewrite(moov, child, context)).ToList());
        var p = moov.AsSpan((int)box.Payload, (int)(box.End - box.Payload));
        switch (box.Type)
        {
            case "tkhd":
            {
                var v1 = p[0] == 1;
                var body = new byte[96];
                body[0] = 1;
                p[1..4].CopyTo(body.AsSpan(1));
                if (context.Enabled is { } enabled) body[3] = (byte)(enabled ? p[3] | 1 : p[3] & ~1);
                BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(4), v1 ? BinaryPrimitives.ReadUInt64BigEndian(p[4..]) : BinaryPrimitives.ReadUInt32BigEndian(p[4..]));
                BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(12), v1 ? BinaryPrimitives.ReadUInt64BigEndian(p[12..]) : BinaryPrimitives.ReadUInt32BigEndian(p[8..]));
                BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(20), context.Id);
                context.Duration = context.Rescale(v1 ? BinaryPrimitives.ReadUInt64BigEndian(p[28..]) : BinaryPrimitives.ReadUInt32BigEndian(p[20..]));
                BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(28), context.Duration);
                p[(v1 ? 36 : 24)..].CopyTo(body.AsSpan(36, 60));
                if (context.Enabled is not null) BinaryPrimitives.WriteInt16BigEndian(body.AsSpan(46), (short)context.Group);
                return Make("tkhd", [body]);
            }
            case "elst":
            {
                var v1 = p[0] == 1;
                var count = (int)BinaryPrimitives.ReadUInt32BigEndian(p[4..]);
                var body = new byte[8 + count * 20];
                body[0] = 1;
                BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(4), (uint)count);
                for (var i = 0; i < count; i++)
                {
                    var entry = p[(8 + i * (v1 ? 20 : 12))..];
                    var target = body.AsSpan(8 + i * 20);
                    BinaryPrimitives.WriteUInt64BigEndian(target, context.Rescale(v1 ? BinaryPrimitives.ReadUInt64BigEndian(entry) : BinaryPrimitives.ReadUInt32BigEndian(entry)));
                    BinaryPrimitives.WriteInt64BigEndian(target[8..], v1 ? BinaryPrimitives.ReadInt64BigEndian(entry[8..]) : BinaryPrimitives.ReadInt32BigEndian(entry[4..]));
                    entry.Slice(v1 ? 16 : 8, 4).CopyTo(target[16..]);
                }
                return Make("elst", [body]);
            }
            case "stco" or "co64":
            {
                var wide = box.Type == "co64";
                var count = (int)BinaryPrimitives.ReadUInt32BigEndian(p[4..]);
                var body = new byte[8 + count * 8];
                BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(4), (uint)count);
                for (var i = 0; i < count; i++)
                    BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(8 + i * 8), context.Offset(wide ? BinaryPrimitives.ReadUInt64BigEndian(p[(8 + i * 8)..]) : BinaryPrimitives.ReadUInt32BigEndian(p[(8 + i * 4)..])));
                return Make("co64", [body]);
            }
            default: return moov[(int)box.Start..(int)box.End];
        }
    }

    private static byte[] Make(string type, IReadOnlyList<byte[]> parts)
    {
        var box = new byte[8 + parts.Sum(part => part.Length)];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Encoding.ASCII.GetBytes(type, box.AsSpan(4));
        var at = 8;
        foreach (var part in parts) { part.CopyTo(box, at); at += part.Length; }
        return box;
    }

    private static List<Box> Children(byte[] data, long start, long end) => Children(new MemoryStream(data), start, end);

    private static List<Box> Children(Stream stream, long start, long end)
    {
        var boxes = new List<Box>();
        var header = new byte[16];
        for (var at = start; at < end;)
        {
            if (end - at < 8) throw new InvalidDataException("Truncated box header.");
            stream.Position = at;
            stream.ReadExactly(header, 0, 8);
            long size = BinaryPrimitives.ReadUInt32BigEndian(header), payload = at + 8;
            if (size == 1)
            {
                stream.ReadExactly(header, 8, 8);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8));
                payload += 8;
            }
            else if (size == 0) size = end - at;
            if (size < payload - at || size > end - at) throw new InvalidDataException("Box size out of range.");
            boxes.Add(new Box(Encoding.ASCII.GetString(header, 4, 4), at, payload, at + size));
            at += size;
        }
        return boxes;
    }

    private static void CopyExactly(Stream source, Stream destination, long length)
    {
        var buffer = new byte[81920];
        for (int read; length > 0; length -= read)
        {
            read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
            if (read == 0) throw new EndOfStreamException();
            destination.Write(buffer, 0, read);
        }
    }
}
