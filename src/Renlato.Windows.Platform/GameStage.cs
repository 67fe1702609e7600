namespace Renlato.Windows.Platform;

public sealed class GameStage
{
    public GameMode Mode { get; set; }
    public bool Checked { get; set; }
    public bool InstalledReported { get; set; }
    public string? ParticipationId { get; private set; }
    public string? AppId { get; private set; }

    /// <summary>
    /// Returns to the initial Check mode and forgets the bound participation.
    /// </summary>
    public void Clear()
    {
        Mode = GameMode.Check;
        Checked = false;
        InstalledReported = false;
        ParticipationId = null;
        AppId = null;
    }

    // First knowledge of a participation may add its app id. A different
    // mutable app id is never carried across participations.
    public bool Bind(string participationId, string? appId)
    {
        // Returns true only when state was reset. For the same participation, an app id that
        // changes or disappears also resets.
        if (ParticipationId == participationId && AppId == appId) return false;
        if (ParticipationId == participationId && AppId is null && appId is not null)
        {
            AppId = appId;
            return false;
        }
        Clear();
        ParticipationId = participationId;
        AppId = appId;
        return true;
    }
}
