/*
 * Decides whether a failed upload qualifies for automatic retry, and how long to wait before each
 * of at most three retries.
 */
namespace Renlato.Windows.Platform;

public static class UploadRetryPolicy
{
    public const int AutoRetries = 3;

    public static readonly IReadOnlyList<TimeSpan> Waits = [
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    ];

    private static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(5);

    /// <summary>
    /// retriesDone indexes Waits, so 0, 1 and 2 give 10, 30 and 60 seconds; a negative count or 3
    /// and above returns null.
    /// </summary>
    public static TimeSpan? WaitFor(int retriesDone, int? retryAfterSeconds = null)
    {
        if (retriesDone < 0 || retriesDone >= AutoRetries)
        {
            return null;
        }

        var wait = Waits[retriesDone];
        // A positive retryAfterSeconds longer than the scheduled wait replaces it, capped at five
        // minutes: on retry 0, 45 gives 45 seconds, 600 gives 5 minutes, 5 keeps 10.
        if (retryAfterSeconds is > 0
            && TimeSpan.FromSeconds(retryAfterSeconds.Value) > wait)
        {
            wait = TimeSpan.FromSeconds(retryAfterSeconds.Value) < LongestWait
                ? TimeSpan.FromSeconds(retryAfterSeconds.Value)
                : LongestWait;
        }

        return wait;
    }

    /// <summary>
    /// Checks run in order: non-PlatformException is never transient, listed codes and HTTP 401 or
    /// 426 never are, network or verification_failed always are, otherwise only HTTP 5xx, 408 or
    /// 429.
    /// </summary>
    public static bool IsTransient(Exception error)
    {
        if (error is not PlatformException platformError)
        {
            return false;
        }

        var code = platformError.Code;
        if (code is "session_expired" or "participation_closed" or "upgrade_required"
            or "consent_required" or "consent_outdated" or "recording_context_changed"
            or "wrong_platform" or "code_replaced")
        {
            return false;
        }

        if (platformError.HttpStatus is 401 or 426)
        {
            return false;
        }

        if (code is "network" or "verification_failed")
        {
            return true;
        }

        return platformError.HttpStatus >= 500
            || platformError.HttpStatus is 408 or 429;
    }
}
