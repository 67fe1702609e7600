/*
 * Immutable record of finalized audio sources plus an optional game-audio reason.
 */
namespace Renlato.Windows.Core;

public sealed record FinalizedAudioDocument(IReadOnlyList<string> Sources, string? GameAudioReason = null);
