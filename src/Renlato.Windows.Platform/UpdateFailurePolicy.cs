/*
 * Maps an update failure to an action and exposes a 30-second RetryDelay.
 */
namespace Renlato.Windows.Platform;

public enum UpdateFailureAction
{
    Continue,
    AutoRetry,
    CloseOnly,
}

public static class UpdateFailurePolicy
{
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// permissionFailure only matters when mustUpdate is true: (false, true) gives Continue, while
    /// (true, false) gives AutoRetry.
    /// </summary>
    public static UpdateFailureAction Decide(bool mustUpdate, bool permissionFailure)
    {
        if (!mustUpdate)
        {
            return UpdateFailureAction.Continue;
        }

        return permissionFailure ? UpdateFailureAction.CloseOnly : UpdateFailureAction.AutoRetry;
    }
}
