/*
 * Immutable record carrying a retry attempt number, total count and wait.
 */
namespace Renlato.Windows.Platform;

public sealed record UploadRetryNotice(int Attempt, int Total, TimeSpan Wait);
