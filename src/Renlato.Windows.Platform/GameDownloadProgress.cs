/*
 * Download progress snapshot whose Percent never divides by zero and stays within 0–100.
 */
namespace Renlato.Windows.Platform;

public sealed record GameDownloadProgress(
    long ReceivedBytes,
    long TotalBytes,
    double BytesPerSecond,
    long? RemainingSeconds)
{
    public int Percent => (int)Math.Clamp(ReceivedBytes * 100 / Math.Max(1, TotalBytes), 0, 100);
}
