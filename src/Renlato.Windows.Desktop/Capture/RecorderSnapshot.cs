using Renlato.Windows.Core;
using Renlato.Windows.Platform;

namespace Renlato.Windows.Desktop.Capture;

/// <summary>
/// 録画とアップロードの進行状態
/// </summary>
/// <param name="Phase">進行状態</param>
/// <param name="Recorded">録画済みの時間</param>
/// <param name="Notice">案内表示</param>
/// <param name="CanFinish">終了可能か</param>
/// <param name="Prior">終了指定の前に録画した時間</param>
/// <param name="BonusMinutesLeft">延長できる残り分数</param>
internal sealed record RecorderSnapshot(RecorderPhase Phase, TimeSpan Recorded, RecorderNotice Notice,
    bool CanFinish = false, TimeSpan Prior = default, int BonusMinutesLeft = 0);

/// <summary>
/// 録画の結果
/// </summary>
/// <param name="SessionDirectory">録画データを保存したフォルダー</param>
/// <param name="ReadyToSend">送信できる状態か</param>
/// <param name="Reason">終了理由</param>
internal sealed record RecorderResult(string SessionDirectory, bool ReadyToSend, SessionEndReason? Reason);

/// <summary>
/// 録画を始める時に使う値
/// </summary>
/// <param name="ParticipationId">参加を識別する値</param>
/// <param name="RecordingContextId">今回の録画を識別する値</param>
/// <param name="AttemptRestarted">前の記録を引き継がずに始めるか</param>
/// <param name="DeleteAtUnixMs">録画データを削除する予定の時刻</param>
/// <param name="ServerTimeUnixMs">サーバーで確認した現在時刻</param>
internal sealed record RecordingScope(string ParticipationId, string? RecordingContextId,
    bool AttemptRestarted, long DeleteAtUnixMs = 0, long ServerTimeUnixMs = 0);
