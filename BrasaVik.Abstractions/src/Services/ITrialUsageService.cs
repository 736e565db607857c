namespace BrasaVik.Abstractions.Services;

/// <summary>
/// 試用用量控制器(實作在 desktop 端)。
/// 負責用量記帳、本地持久化與伺服器對帳。
/// </summary>
public interface ITrialUsageService
{
    /// <summary>成功轉錄後記一筆到 pending 佇列並嘗試 flush。</summary>
    Task RecordUsageAsync(string transactionId, double audioSeconds, string asrSource, string modelId);

    /// <summary>把 pending 佇列送上伺服器。</summary>
    Task FlushPendingAsync();

    /// <summary>
    /// 與伺服器對帳用量。
    /// </summary>
    Task ReconcileFromServerAsync();

    /// <summary>
    /// 錄音前的試用閘。
    /// </summary>
    Task<TrialUsageGateResult> CheckGateAsync();

    /// <summary>
    /// Total audio seconds counted against the trial so far.
    /// </summary>
    double TotalAudioSecondsUsed { get; }
}

/// <summary>
/// SyncRequired means the gate could not decide without reconciling with the server.
/// </summary>
public enum TrialUsageGateResult
{
    Allowed,
    TrialExhausted,
    SyncRequired
}
