/*
 * Measures the loudness of 16-bit little-endian PCM as the RMS of samples scaled to about -1..1.
 * It maps that value to a 0..1 meter where -60 dBFS reads 0 and -10 dBFS reads 1.
 */
using System.Buffers.Binary;

namespace Renlato.Windows.Core;

public static class MicrophoneLevel
{
    public static double Rms16(ReadOnlySpan<byte> pcm)
    {
        double sum = 0;
        int samples = pcm.Length / 2;
        for (int i = 0; i < samples; i++)
        {
            double sample = BinaryPrimitives.ReadInt16LittleEndian(pcm[(i * 2)..]) / 32768d;
            sum += sample * sample;
        }
        return samples == 0 ? 0 : Math.Sqrt(sum / samples);
    }

    public static double Fraction(double rms) =>
        double.IsFinite(rms) && rms > 0 ? Math.Clamp((20 * Math.Log10(rms) + 60) / 50, 0, 1) : 0;
}
