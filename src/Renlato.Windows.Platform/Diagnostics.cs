/*
 * Keeps at most one diagnostics ZIP per session directory, each paired with a JSON state file,
 * until an explicit upload closes it. SaveFor builds the package from the delivery records and
 * writes the ZIP, then the state. Pending scans a root for N-format GUID directories that hold
 * both files, deletes expired or exhausted records, and returns those matching the participation
 * ID, oldest first. Load is the only reader and check on the state file, Write replaces that file
 * through a temporary file, RecordFailedAttempt advances the counter, and Discard deletes the
 * pair.
 */
using System.Text.Json;
using Renlato.Windows.Core;

namespace Renlato.Windows.Platform;

/// <summary>診断 ZIP を、端末撤回後にも自分で送ると決めた実行の記録に保存する。</summary>
public sealed record DiagnosticsState
{
    /// <summary><c>1</c>。別の形式は読めたとしても送らない。</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>端末撤回で削除される記録を辿る ID。保存時点の参加記録から取る。</summary>
    public string ParticipationId { get; init; } = "";

    /// <summary>利用者が送る診断操作の ID。payload の同名 ID と一致させる。</summary>
    public string ClientSessionId { get; init; } = "";

    /// <summary>最長 14 日の起算点。</summary>
    public long CreatedAtUnixMs { get; init; }

    /// <summary>明示的に送った失敗回数。6 回で記録を消す。</summary>
    public int Attempts { get; init; }
}

/// <param name="Directory">記録置き場の直下。保存できた診断 ZIP を含むこの場所が送る前の記録。</param>
/// <param name="State">保存された診断の状態。</param>
public sealed record PendingDiagnostics(string Directory, DiagnosticsState State)
{
    /// <summary>この記録の診断 ZIP のパス。</summary>
    public string PackagePath => Path.Combine(Directory, DiagnosticsStore.PackageName);
}

/// <summary>手元で見つける診断記録を作って、送る前に残す。ここでは一件ずつ：送る前の素材を増やさない。</summary>
public static class DiagnosticsStore
{
    /// <summary><c>SaveFor</c> が書く診断 ZIP のファイル名。</summary>
    public const string PackageName = "diagnostics.zip";

    /// <summary><c>DiagnosticsState</c> を保存するファイル名。</summary>
    public const string StateName = "diagnostics-state.json";

    /// <summary>最長 14 日を過ぎたら送らない。</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

    /// <summary>明示的に送った失敗はこの回数で止め、記録を消す。</summary>
    public const int MaxAttempts = 6;

    /// <summary>
    /// Write and Load share these options, so properties round-trip in camelCase, e.g.
    /// ClientSessionId is stored as clientSessionId. With a different policy, existing files would
    /// leave the IDs empty and Load would reject them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>参加している端末で、手元に診断記録を保存する。同じ操作 ID の既存の記録があれば作成時刻と送信回数を持ち越す：保存をやり直して回数が戻ると、失敗扱いから抜けだせなくなる。既存がない場合だけ新規に送る状態を置く。14 日を過ぎたら送れない。</summary>
    /// <param name="appVersion">送る要求との大小比較に使わないので、見えるとおりの表記を渡す。</param>
    /// <returns>保存できたら真。</returns>
    public static bool SaveFor(string sessionDirectory, string appVersion, HardwareSnapshot hardware,
        DiagnosticsSnapshot snapshot, long nowUnixMs)
    {
        try
        {
            // The delivery record and the session document must both load; if either is missing,
            // nothing is written and the call returns false.
            var delivered = DeliveryStore.Load(sessionDirectory);
            if (delivered is null) { return false; }
            var session = DeliveryStore.ReadDocument(sessionDirectory);
            if (session is null) { return false; }
            // The session document's ID must be in N form (32 hex digits) and is re-emitted in
            // hyphenated D form, which Load later requires. A malformed ID throws FormatException,
            // which the catch turns into false.
            var clientSessionId = Guid.ParseExact(session.SessionId, "N").ToString("D");
            var package = DiagnosticsPackager.Build(clientSessionId, appVersion, nowUnixMs,
                hardware, snapshot, session, delivered, DiagnosticsPackager.MaxBytes);
            if (package is null) { return false; }
            // The ZIP is written before the state and replaces any earlier package; Pending
            // ignores a directory until both files exist.
            File.WriteAllBytes(Path.Combine(sessionDirectory, PackageName), package.Bytes);
            // A state with a different ClientSessionId, or one that Load rejects, counts as
            // absent, so the record restarts at nowUnixMs with zero attempts.
            var existing = Load(sessionDirectory);
            var state = existing is not null && existing.ClientSessionId == clientSessionId
                ? existing
                : null;
            Write(sessionDirectory, new DiagnosticsState
            {
                ParticipationId = delivered.ParticipationId,
                ClientSessionId = clientSessionId,
                CreatedAtUnixMs = state?.CreatedAtUnixMs ?? nowUnixMs,
                Attempts = state?.Attempts ?? 0
            });
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException) { return false; }
    }

    /// <summary>参加 ID が一致し、送る状態にある記録だけを古い順に集める。期限切れ・試行上限に達した記録は消す。</summary>
    /// <param name="sessionsRoot">自分の共有品の記録置き場。</param>
    public static IReadOnlyList<PendingDiagnostics> Pending(string sessionsRoot, string participationId, long nowUnixMs)
    {
        var results = new List<PendingDiagnostics>();
        if (!Directory.Exists(sessionsRoot)) { return results; }
        foreach (var directory in Directory.EnumerateDirectories(sessionsRoot))
        {
            // Only subdirectories named as N-format GUIDs are treated as session directories;
            // anything else is left alone.
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _)) { continue; }
            var state = Load(directory);
            // A directory that lacks its state or its package is skipped, not discarded.
            if (state is null || !File.Exists(Path.Combine(directory, PackageName))) { continue; }
            // Expiry and the attempt cap are checked before the participation filter, so stale
            // records of other participants are deleted here too. Example: CreatedAt 0 and now
            // 1,209,600,000 ms (exactly 14 days) is kept; one millisecond later it is discarded.
            if (nowUnixMs - state.CreatedAtUnixMs > MaxAge.TotalMilliseconds
                || state.Attempts >= MaxAttempts)
            {
                Discard(directory);
                continue;
            }
            if (state.ParticipationId != participationId) { continue; }
            results.Add(new PendingDiagnostics(directory, state));
        }
        return results
            .OrderBy(p => p.State.CreatedAtUnixMs)
            .ToList();
    }

    /// <summary>記録置き場を一つだけ読む。状態を失っていたり読めない形式の記録は <c>null</c> を返し、送らない。</summary>
    public static DiagnosticsState? Load(string directory)
    {
        try
        {
            using var file = File.OpenRead(Path.Combine(directory, StateName));
            var state = JsonSerializer.Deserialize<DiagnosticsState>(file, Json);
            // Rejects other schema versions and any ClientSessionId not in D form, including an
            // empty one.
            if (state is null || state.SchemaVersion != 1
                || !Guid.TryParseExact(state.ClientSessionId, "D", out _)) { return null; }
            return state;
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>明示的に送ったが失敗した記録は、消さずに試行回数を数え上げる。上限回数に達したら記録を消す。</summary>
    public static void RecordFailedAttempt(PendingDiagnostics pending)
    {
        var next = pending.State with { Attempts = pending.State.Attempts + 1 };
        // Example: a record at 5 attempts becomes 6 here and is deleted instead of rewritten.
        if (next.Attempts >= MaxAttempts) { Discard(pending.Directory); return; }
        // Write failures are swallowed, so the stored count may stay unchanged.
        try { Write(pending.Directory, next); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>記録と包みを一組で消す（送れた後・古くなったもの・使えない記録）。</summary>
    public static void Discard(string directory)
    {
        // Each file is deleted on its own, so a failure on one still tries the other; the
        // directory itself remains.
        foreach (var name in (string[])[PackageName, StateName])
        {
            try { File.Delete(Path.Combine(directory, name)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void Write(string directory, DiagnosticsState state)
    {
        var path = Path.Combine(directory, StateName);
        // The Move replaces StateName only after the JSON is fully written. Finally removes the
        // uniquely named temp file if the move did not happen.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) { File.Delete(temp); } }
    }
}
