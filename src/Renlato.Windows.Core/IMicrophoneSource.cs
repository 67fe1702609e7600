/*
 * Microphone contract: Start begins raising timestamped PCM packets with a silence flag, and Lost
 * signals loss.
 */
namespace Renlato.Windows.Core;

public delegate void MicrophonePacket(ReadOnlySpan<byte> pcm, bool silent, TimeSpan timestamp);

public interface IMicrophoneSource : IAsyncDisposable
{
    event MicrophonePacket? Packet;

    event Action? Lost;

    void Start();
}
