/*
 * Describes the tray icon: whether it shows, its status key and an optional pause-action key.
 */
namespace Renlato.Windows.Platform;

public sealed record RecorderTrayState(bool Visible, string StatusKey, string? PauseKey);
