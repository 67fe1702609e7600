/*
 * Checks that a microphone can be opened by opening it and then disposing it. A null id, or any
 * open failure other than cancellation, becomes MicrophoneRequiredException.
 */
namespace Renlato.Windows.Core;

public static class MicrophonePreflight
{
    public static async Task EnsureAsync(string? id, Func<string, Task<IMicrophoneSource>> open)
    {
        if (id is null) throw new MicrophoneRequiredException();
        IMicrophoneSource source;
        try { source = await open(id); } catch (Exception ex) when (ex is not OperationCanceledException) { throw new MicrophoneRequiredException(); }
        try { await source.DisposeAsync(); } catch { }
    }
}
