/*
 * Sends pending diagnostics records from DiagnosticsStore.Pending, at most MaxPerRun per call,
 * oldest first. For each record it reads and size-checks the ZIP, asks the API for a grant using
 * the byte length and a SHA-256 hash, then PUTs the bytes with that grant. A record is discarded
 * once it is uploaded or refused. Outcome maps each PlatformException to one of three actions:
 * count an attempt, continue, or end the run. The caller's token and an optional deadline bound
 * the whole run.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Renlato.Windows.Platform;

/// <param name="Uploaded">送って返事があり、閉じた（再送しない）件数。</param>
/// <param name="Discarded">約束の形式を満たさない（読めない・大きすぎる・拒まれた）ため消した記録の件数。</param>
/// <param name="Unsupported">必要な経路がなく、送らずに止めたら真。</param>
public sealed record DiagnosticsUploadResult(int Uploaded, int Discarded, bool Unsupported);

/// <summary>利用者が診断送信を明示したとき、送る前の記録を送る。送れない理由に応じて扱いを分け（「すでに受け取り済み」は閉じた扱い・拒まれたものは消す・一時的な失敗は試行回数を数える）、古くなった記録・参加 ID に紐づかないものは送らない。</summary>
public sealed class DiagnosticsUploader
{
    private readonly PlatformApi api;
    private readonly string sessionsRoot;
    /// <summary>一回の実行で送る記録の上限件数。</summary>
    public const int MaxPerRun = 3;

    public DiagnosticsUploader(PlatformApi api, string sessionsRoot)
    {
        this.api = api;
        this.sessionsRoot = sessionsRoot;
    }

    /// <summary>参加 ID に一致する送る前の記録を、古い順に最大 <see cref="MaxPerRun"/> 件送る。<paramref name="deadline"/> は全体の上限時間：超えたら送信中の記録を失敗として数えて止める。</summary>
    public async Task<DiagnosticsUploadResult> UploadPendingAsync(string participationId, long nowUnixMs, CancellationToken ct, TimeSpan? deadline = null)
    {
        // The linked token fires on either the caller's token or the deadline. The catch filters
        // below tell the two apart: only the deadline produces a normal result, while caller
        // cancellation propagates.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (deadline is { } value) { limit.CancelAfter(value); }
        var token = limit.Token;
        var uploaded = 0;
        var discarded = 0;
        // Pending prunes expired and exhausted records across the whole root before Take keeps the
        // three oldest.
        foreach (var pending in DiagnosticsStore.Pending(sessionsRoot, participationId, nowUnixMs).Take(MaxPerRun))
        {
            ct.ThrowIfCancellationRequested();
            byte[] bytes;
            // A deadline hit while reading returns without counting an attempt, unlike one during
            // the network calls.
            try { bytes = await File.ReadAllBytesAsync(pending.PackagePath, token); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { DiagnosticsStore.Discard(pending.Directory); discarded++; continue; }
            catch (OperationCanceledException) when (limit.IsCancellationRequested && !ct.IsCancellationRequested)
            { return new DiagnosticsUploadResult(uploaded, discarded, false); }
            // Empty files and files over MaxBytes are deleted without contacting the API.
            if (bytes.Length > DiagnosticsPackager.MaxBytes || bytes.Length == 0)
            {
                DiagnosticsStore.Discard(pending.Directory);
                discarded++;
                continue;
            }
            try
            {
                // The grant request carries the exact length and the Base64 SHA-256 of the bytes
                // that the PUT then sends.
                var hash = Convert.ToBase64String(SHA256.HashData(bytes));
                var grant = await api.DiagnosticsGrantAsync(pending.State.ClientSessionId, bytes.Length, hash, token);
                await api.PutDiagnosticsAsync(grant, bytes, token);
                DiagnosticsStore.Discard(pending.Directory);
                uploaded++;
            }
            catch (OperationCanceledException) when (limit.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // A deadline reached mid-send counts as one failed attempt before the run stops.
                DiagnosticsStore.RecordFailedAttempt(pending);
                return new DiagnosticsUploadResult(uploaded, discarded, false);
            }
            catch (PlatformException error)
            {
                // Already-received counts as uploaded. NotReady stops with Unsupported set and
                // leaves the record as it is. A 401 stops without counting an attempt, and a 429
                // counts one and stops. Any other failure counts an attempt and moves on to the
                // next record.
                switch (Outcome(error))
                {
                    case Failure.Received:
                        DiagnosticsStore.Discard(pending.Directory);
                        uploaded++;
                        break;
                    case Failure.Refused:
                        DiagnosticsStore.Discard(pending.Directory);
                        discarded++;
                        break;
                    case Failure.NotReady:
                        return new DiagnosticsUploadResult(uploaded, discarded, true);
                    case Failure.Stop:
                        return new DiagnosticsUploadResult(uploaded, discarded, false);
                    case Failure.RateLimited:
                        DiagnosticsStore.RecordFailedAttempt(pending);
                        return new DiagnosticsUploadResult(uploaded, discarded, false);
                    default:
                        DiagnosticsStore.RecordFailedAttempt(pending);
                        break;
                }
            }
        }
        return new DiagnosticsUploadResult(uploaded, discarded, false);
    }

    private enum Failure { Retry, Received, Refused, NotReady, Stop, RateLimited }

    /// <summary>
    /// Arms are tried in order, so the already-received code wins over any status. Codes 400, 413,
    /// 404 and 405 are classified only when Code lacks the storage_http_ prefix; a 404 carrying
    /// that prefix, for example, falls through to Retry.
    /// </summary>
    private static Failure Outcome(PlatformException error) => error switch
    {
        { Code: "diagnostics_already_received" } => Failure.Received,
        { HttpStatus: 400 or 413 } when !error.Code.StartsWith("storage_http_", StringComparison.Ordinal) => Failure.Refused,
        { HttpStatus: 404 or 405 } when !error.Code.StartsWith("storage_http_", StringComparison.Ordinal) => Failure.NotReady,
        { HttpStatus: 401 } => Failure.Stop,
        { HttpStatus: 429 } => Failure.RateLimited,
        _ => Failure.Retry
    };
}
