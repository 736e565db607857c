using System.Net.Http.Headers;
using System.Net.Http.Json;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Configuration;
using BrasaVik.Core.Settings;
using BrasaVik.Shared.Api;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Services;

/// <summary>
/// Trial audio accounting: each transcription goes into the local ledger, is flushed to the platform
/// as usage events (POST /v1/usage) and the gate asks the platform's trial status before a pro
/// model is used. Offline, unsynced usage older than <see cref="OfflineGrace"/> blocks until a sync.
/// </summary>
public sealed class TrialUsageService : ITrialUsageService
{
    /// <summary>
    /// Unsynced usage may be this old before an offline gate check returns SyncRequired.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromHours(24);
    private readonly SqliteTrialUsageLedgerRepository _ledger;
    private readonly ISettingsService _settingsService;
    private readonly IPlatformAuthService _authService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TrialUsageService> _logger;

    public TrialUsageService(SqliteTrialUsageLedgerRepository ledger, ISettingsService settingsService,
        IPlatformAuthService authService, IHttpClientFactory httpClientFactory, ILogger<TrialUsageService> logger)
    {
        _ledger = ledger;
        _settingsService = settingsService;
        _authService = authService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public double TotalAudioSecondsUsed => _settingsService.LoadSync().PlatformAccount?.TrialAudioSecondsUsed ?? 0;

    public async Task RecordUsageAsync(string transactionId, double audioSeconds, string asrSource, string modelId)
    {
        // The ledger row is written first because it is what gets flushed. The settings total
        // below is only a running local counter.
        await _ledger.InsertAsync(transactionId, audioSeconds, asrSource, modelId);
        var settings = await _settingsService.LoadAsync();
        var account = settings.PlatformAccount ??= new PlatformAccountSettings();
        account.TrialAudioSecondsUsed += audioSeconds;
        // ??= keeps the earliest pending time, so the offline grace counts from the oldest
        // unsynced entry, not the newest.
        account.OldestUnsyncedAt ??= DateTime.UtcNow;
        await _settingsService.SaveAsync(settings, "TrialUsage", SettingsChangeKind.AccountInfo);
        // A failed flush only logs and leaves the entries pending, so recording still succeeds
        // offline.
        await FlushPendingAsync();
    }

    public async Task FlushPendingAsync()
    {
        var settings = await _settingsService.LoadAsync();
        var account = settings.PlatformAccount;
        var pending = await _ledger.GetUnsyncedAsync();
        // The account key wins when it is non-empty; otherwise the device key is used.
        var key = account?.AccountApiKey is { Length: > 0 } a ? a : account?.DeviceApiKey;
        // Nothing is sent without an account, pending entries or a key, and OldestUnsyncedAt stays
        // as it is.
        if (account is null || pending.Count == 0 || string.IsNullOrEmpty(key)) return;
        var events = pending.Select(e => new UsageEvent("trial_audio_seconds", account.UserId, e.AudioSeconds,
            DateTime.Parse(e.CreatedAt, null, System.Globalization.DateTimeStyles.RoundtripKind),
            new Dictionary<string, string> { ["transactionId"] = e.Id, ["asrSource"] = e.AsrSource, ["modelId"] = e.ModelId ?? "" })).ToList();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                ApiEnvironmentConfig.GetApiBaseUrl(ApiEnvironmentConfig.Resolve(account.ApiEnvironment)) + "/v1/usage")
            { Content = JsonContent.Create(events) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            using var response = await _httpClientFactory.CreateClient("BrasaVikPlatform").SendAsync(request);
            // On a refused request the entries stay unsynced and OldestUnsyncedAt is kept, so the
            // offline gate can still trip.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Trial usage flush refused: {Status}", (int)response.StatusCode);
                return;
            }
            // Only the ids that were sent are marked.
            await _ledger.MarkSyncedAsync(pending.Select(e => e.Id).ToList());
            account.OldestUnsyncedAt = null;
            await _settingsService.SaveAsync(settings, "TrialUsage", SettingsChangeKind.AccountInfo);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Trial usage flush failed; {Count} entries stay pending", pending.Count);
        }
    }

    public async Task ReconcileFromServerAsync()
    {
        var trial = await _authService.GetTrialStatusAsync();
        if (trial is null) return;
        var settings = await _settingsService.LoadAsync();
        var account = settings.PlatformAccount ??= new PlatformAccountSettings();
        // Math.Max means the server value never lowers the local count, so unsynced local usage is
        // not lost. For example, local 120 and server 90 stay at 120.
        account.TrialAudioSecondsUsed = Math.Max(account.TrialAudioSecondsUsed, (double)trial.AudioSecondsUsed);
        await _settingsService.SaveAsync(settings, "TrialUsage", SettingsChangeKind.AccountInfo);
    }

    public async Task<TrialUsageGateResult> CheckGateAsync()
    {
        // The status lookup is cut off after 5 seconds.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var trial = await _authService.GetTrialStatusAsync(cts.Token);
        var settings = await _settingsService.LoadAsync();
        var account = settings.PlatformAccount ??= new PlatformAccountSettings();
        // With no status, the gate allows unless usage has been unsynced longer than OfflineGrace.
        // Pending for 25 hours gives SyncRequired; nothing pending always allows.
        if (trial is null)
            return account.OldestUnsyncedAt is { } since && DateTime.UtcNow - since > OfflineGrace
                ? TrialUsageGateResult.SyncRequired : TrialUsageGateResult.Allowed;

        account.TrialAudioSecondsUsed = Math.Max(account.TrialAudioSecondsUsed, (double)trial.AudioSecondsUsed);
        // A limit of 0 or less means no limit. Otherwise reaching it exhausts the trial: limit
        // 3600 and used 3600 is exhausted.
        var exhausted = !trial.IsActive || (trial.AudioSecondsLimit > 0 && (decimal)account.TrialAudioSecondsUsed >= trial.AudioSecondsLimit);
        // Only a tier the trial granted is taken back; tiers from other sources are left alone.
        if (exhausted && account.TierSource == "trial")
        {
            // The trial's pro access ends here; only the platform can grant a tier again.
            account.Tier = "free";
            account.TierSource = "free";
        }
        await _settingsService.SaveAsync(settings, "TrialUsage", SettingsChangeKind.AccountInfo);
        return exhausted ? TrialUsageGateResult.TrialExhausted : TrialUsageGateResult.Allowed;
    }
}
