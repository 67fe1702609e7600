namespace Renlato.Windows.Platform;

/// <summary>
/// Only None is replaced; a notice already shown stays.
/// </summary>
public static class RecorderNotices
{
    /// <summary>The silent-microphone notice never hides the one-minute warning or the extra-time countdown.</summary>
    public static RecorderNotice WithMicrophoneSilent(RecorderNotice current) =>
        current == RecorderNotice.None ? RecorderNotice.MicrophoneSilent : current;
}
