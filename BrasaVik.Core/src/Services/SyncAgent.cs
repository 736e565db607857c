using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.IntranetSync;
using BrasaVik.Core.Settings;
using BrasaVik.Core.Sync;
using BrasaVik.Core.WakeWord;
using BrasaVik.Core.Workspaces;
using BrasaVik.Shared.Sync;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Services;

/// <summary>
/// Cloud sync engine. A cycle pulls the changes after the per-type watermarks (<c>sync_metadata</c>) and
/// applies them last-writer-wins into the owning stores, then drains the shared <c>pending_changes</c>
/// outbox in FIFO batches; in Private mode every payload is encrypted first, so only ciphertext leaves
/// the device. A change that fails to apply stalls its type and is retried next cycle, and is
/// quarantined after <see cref="MaxApplyAttempts"/> failures. Realtime notices nudge a pull.
/// </summary>
public sealed partial class SyncAgent : ISyncService
{
    private const int BatchSize = 100;
    private const int PageSize = 500;
    private const int MaxApplyAttempts = 3;
    private const string PushPath = "api/v1/sync/push";
    private const string PullPath = "api/v1/sync/pull";
    private const string SettingsPath = "api/v1/sync/settings";

    // Parents before children, so a page applies a workspace before its entries.
    private static readonly string[] EntityTypes =
        ["workspace", "command_mapping_group", "app_favorite", "ai_provider", "workspace_entry", "command_mapping", "recognition_word", "ai_model"];

    private readonly SqliteWorkspaceRepository _workspaces;
    private readonly IWorkspaceService _workspaceService;
    private readonly IntranetVersionTracker _versions;
    private readonly SqliteAiProviderRepository _providers;
    private readonly CommandMappingService _commands;
    private readonly AppFavoritesService _favorites;
    private readonly CustomVocabularyService _vocabulary;
    private readonly ISyncedSettingsStore _syncedSettings;
    private readonly ISettingsService _settings;
    private readonly ISyncEncryptionService _encryption;
    private readonly IPrivateSyncKeyService _keys;
    private readonly SyncEndpointResolver _endpoint;
    private readonly ISyncRealtimeChannel _realtime;
    private readonly Func<HttpClient> _http;
    private readonly ILogger<SyncAgent> _logger;
    private readonly WorkspaceChangeTracker _tracker;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _realtimeStarted;
    private volatile string? _deviceId;

    public SyncAgent(SqliteWorkspaceRepository workspaces, IWorkspaceService workspaceService, IntranetVersionTracker versions, SqliteAiProviderRepository providers, CommandMappingService commands,
        AppFavoritesService favorites, CustomVocabularyService vocabulary, ISyncedSettingsStore syncedSettings,
        ISettingsService settings, ISyncEncryptionService encryption, IPrivateSyncKeyService keys,
        SyncEndpointResolver endpoint, ISyncRealtimeChannel realtime, IHttpClientFactory httpFactory, ILogger<SyncAgent> logger)
        : this(workspaces, workspaceService, versions, providers, commands, favorites, vocabulary, syncedSettings, settings, encryption, keys, endpoint, realtime,
            () => httpFactory.CreateClient("BrasaVikPlatform"), logger) { }

    internal SyncAgent(SqliteWorkspaceRepository workspaces, IWorkspaceService workspaceService, IntranetVersionTracker versions, SqliteAiProviderRepository providers, CommandMappingService commands,
        AppFavoritesService favorites, CustomVocabularyService vocabulary, ISyncedSettingsStore syncedSettings,
        ISettingsService settings, ISyncEncryptionService encryption, IPrivateSyncKeyService keys,
        SyncEndpointResolver endpoint, ISyncRealtimeChannel realtime, Func<HttpClient> http, ILogger<SyncAgent> logger)
    {
        _workspaces = workspaces;
        _workspaceService = workspaceService;
        _versions = versions;
        _providers = providers;
        _commands = commands;
        _favorites = favorites;
        _vocabulary = vocabulary;
        _syncedSettings = syncedSettings;
        _settings = settings;
        _encryption = encryption;
        _keys = keys;
        _endpoint = endpoint;
        _realtime = realtime;
        _http = http;
        _logger = logger;
        _tracker = new WorkspaceChangeTracker(workspaces, null, logger, commands, favorites, vocabulary, providers);
        _realtime.Changed += OnRemoteChanged;
    }

    public event EventHandler<SyncCompletedEventArgs>? SyncCompleted;

    public async Task<bool> IsConfiguredAsync() => await _endpoint.ResolveAsync().ConfigureAwait(false) is not null;

    public Task SyncAsync(CancellationToken ct = default) => RunGatedAsync(null, false, false, false, ct);

    public Task SyncAsync(bool forceFullReconciliation, CancellationToken ct = default)
        => RunGatedAsync(SyncCycleKind.Manual, forceFullReconciliation, false, false, ct);

    /// <summary>The trigger only names the cycle: a user's forced sync reports Manual.</summary>
    public Task SyncAsync(SyncCycleRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var kind = request.Trigger switch
        {
            SyncTrigger.Forced => SyncCycleKind.Manual,
            SyncTrigger.DeviceLinkingRecovery => SyncCycleKind.DeviceLinking,
            _ => (SyncCycleKind?)null,
        };
        return RunGatedAsync(kind, request.ForceFullReconciliation, false, false, ct);
    }

    public Task PullAsync(CancellationToken ct = default) => RunGatedAsync(SyncCycleKind.RegularPull, false, true, true, ct);

    public async Task<SyncPushOutcome> PushPendingChangesAsync(
        SyncConversionDirection conversion = SyncConversionDirection.None, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (await BeginAsync(conversion == SyncConversionDirection.None, ct).ConfigureAwait(false) is not { } cycle)
                return new SyncPushOutcome { ErrorMessage = "Cloud sync is not configured" };
            return await PushCoreAsync(cycle, conversion, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("Sync push failed: {Error}", ex.Message);
            return new SyncPushOutcome { ErrorMessage = ex.Message };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Queues every live or deleted designated entity that has no pending change.</summary>
    public async Task<RedirtyOutcome> RedirtyDesignatedEntitiesAsync(CancellationToken ct = default)
    {
        var generation = _workspaces.SyncStateGeneration;
        var count = 0;
        foreach (var candidate in await _workspaces.GetAllReconciliationCandidatesAsync().ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            var operation = candidate.Deleted ? PendingChangeOutbox.ChangeTypeDelete : PendingChangeOutbox.ChangeTypeUpsert;
            if (!await _tracker.QueuePendingChangeAsync(candidate.EntityType, candidate.EntityId, operation, generation).ConfigureAwait(false))
                return new RedirtyOutcome(count, false);
            count++;
        }

        var swept = await _workspaces.SetOutboxSweepWatermarkIfGenerationAsync(DateTime.UtcNow, generation).ConfigureAwait(false);
        return new RedirtyOutcome(count, swept);
    }

    public async Task<int> CountPendingDesignatedChangesAsync()
        => (await _workspaces.GetPendingChangesAsync().ConfigureAwait(false)).Count;

    private async Task RunGatedAsync(SyncCycleKind? kind, bool force, bool pullOnly, bool wait, CancellationToken ct)
    {
        if (wait) await _gate.WaitAsync(ct).ConfigureAwait(false);
        else if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            SyncCompleted?.Invoke(this, new SyncCompletedEventArgs { CycleKind = SyncCycleKind.Skipped });
            return;
        }

        SyncCompletedEventArgs result;
        try
        {
            result = await RunCycleAsync(kind, force, pullOnly, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        SyncCompleted?.Invoke(this, result);
    }

    private async Task<SyncCompletedEventArgs> RunCycleAsync(SyncCycleKind? kind, bool force, bool pullOnly, CancellationToken ct)
    {
        var userId = (await _settings.LoadAsync().ConfigureAwait(false)).PlatformAccount?.UserId;
        Cycle? cycle = null;
        try
        {
            if (string.IsNullOrEmpty(userId) || await BeginAsync(true, ct).ConfigureAwait(false) is not { } started)
                return new SyncCompletedEventArgs { CycleKind = kind ?? SyncCycleKind.RegularPull, NotConfigured = true };
            cycle = started;
            if (Interlocked.Exchange(ref _realtimeStarted, 1) == 0) _ = StartRealtimeAsync();

            // First sync for this store pushes what is already local; an account switch purges instead.
            var last = await _workspaces.GetLastSyncAccountIdAsync().ConfigureAwait(false);
            if (last is null)
            {
                await _workspaces.SetLastSyncAccountIdAsync(userId).ConfigureAwait(false);
                force = true;
            }
            else if (last != userId)
            {
                await _workspaces.ResetSyncStateForAccountAsync(userId).ConfigureAwait(false);
                _logger.LogInformation("Sync identity switched; local sync state reset");
            }

            cycle.Generation = _workspaces.SyncStateGeneration;
            if (force && !(await RedirtyDesignatedEntitiesAsync(ct).ConfigureAwait(false)).Complete) cycle.Incomplete = true;
            await PullCoreAsync(cycle, force, ct).ConfigureAwait(false);
            if (!pullOnly) await PushCoreAsync(cycle, SyncConversionDirection.None, ct).ConfigureAwait(false);
            return cycle.ToArgs(kind ?? (force ? SyncCycleKind.ForcedReconciliation : SyncCycleKind.RegularPull));
        }
        catch (UnauthorizedAccessException)
        {
            return new SyncCompletedEventArgs { CycleKind = kind ?? SyncCycleKind.RegularPull, AuthenticationExpired = true, ErrorMessage = "Sync session expired" };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("Sync cycle failed: {Error}", ex.Message);
            if (cycle is null) return new SyncCompletedEventArgs { CycleKind = kind ?? SyncCycleKind.RegularPull, ErrorMessage = ex.Message };
            cycle.Error = ex.Message;
            return cycle.ToArgs(kind ?? SyncCycleKind.RegularPull);
        }
        finally
        {
            // The Workspaces page and the LAN clients hear of workspace rows a pull wrote, even when the cycle failed later.
            if (cycle is { WorkspaceChanges.Count: > 0 })
                await _workspaceService.NotifyExternalChangesAppliedAsync("cloud sync", cycle.WorkspaceChanges).ConfigureAwait(false);
        }
    }

    private async Task<Cycle?> BeginAsync(bool readMode, CancellationToken ct)
    {
        if (await _endpoint.ResolveAsync().ConfigureAwait(false) is not { } endpoint) return null;
        _deviceId = endpoint.DeviceId;
        var cycle = new Cycle(endpoint) { Generation = _workspaces.SyncStateGeneration };
        if (readMode) cycle.Mode = (await _keys.GetAccountKeyStateAsync(ct).ConfigureAwait(false)).Mode;
        return cycle;
    }

    private async Task PullCoreAsync(Cycle cycle, bool fromScratch, CancellationToken ct)
    {
        var marks = new Dictionary<string, long>();
        var failing = new Dictionary<(string, string), SyncApplyFailure>();
        foreach (var type in EntityTypes)
        {
            marks[type] = fromScratch ? 0 : await _workspaces.GetSyncVersionAsync(type).ConfigureAwait(false);
            foreach (var f in await _workspaces.GetSyncApplyFailuresAsync(type).ConfigureAwait(false)) failing[(f.EntityType, f.EntityId)] = f;
        }

        var since = marks.Values.Min();
        var stalled = new HashSet<string>();
        var advanced = new HashSet<string>();
        SyncPullResponse page;
        do
        {
            page = await SendAsync<SyncPullResponse>(cycle, HttpMethod.Get, $"{PullPath}?since={since}&limit={PageSize}", null, ct).ConfigureAwait(false);
            foreach (var change in page.Changes.Where(c => marks.ContainsKey(c.EntityType))
                         .OrderBy(c => Array.IndexOf(EntityTypes, c.EntityType)).ThenBy(c => c.Version))
            {
                if (change.Version <= marks[change.EntityType] || stalled.Contains(change.EntityType)) continue;
                // Own echoes and parked (quarantined) versions are passed over.
                var own = change.OriginDeviceId is not null && change.OriginDeviceId == cycle.Endpoint.DeviceId;
                var failure = failing.GetValueOrDefault((change.EntityType, change.EntityId));
                var parked = failure is { QuarantinedAtUtc: not null } && failure.Version == change.Version;
                if (!own && !parked && !await ApplyOneAsync(cycle, change, failure is not null).ConfigureAwait(false))
                {
                    stalled.Add(change.EntityType);
                    continue;
                }

                marks[change.EntityType] = change.Version;
                advanced.Add(change.EntityType);
            }

            since = page.Cursor;
        }
        while (page.HasMore && page.Changes.Count > 0);

        foreach (var type in advanced)
            await _workspaces.SetSyncVersionIfGenerationAsync(type, marks[type], cycle.Generation).ConfigureAwait(false);
        await PullSettingsAsync(cycle, ct).ConfigureAwait(false);
    }

    // False stalls the change's type: it is fetched again next cycle.
    private async Task<bool> ApplyOneAsync(Cycle cycle, SyncChange change, bool hadFailure)
    {
        var payload = change.Payload;
        if (change.Encrypted && payload is not null)
        {
            try { payload = await _encryption.DecryptAsync(payload).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { payload = null; }
            if (payload is null)
            {
                cycle.Undecryptable++;
                return false;
            }
        }

        try
        {
            if (await ApplyAsync(change, payload).ConfigureAwait(false))
            {
                cycle.Pulled++;
                await BumpIntranetVersionAsync(change).ConfigureAwait(false);
                if (change.EntityType is "workspace" or "workspace_entry")
                    cycle.WorkspaceChanges.Add(new ExternalSyncChange(change.EntityType, change.EntityId, change.ChangeType));
            }
            if (hadFailure) await _workspaces.ClearSyncApplyFailureAsync(change.EntityType, change.EntityId).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var attempts = await _workspaces.RecordSyncApplyFailureAsync(change.EntityType, change.EntityId, change.Version, ex.Message).ConfigureAwait(false);
            _logger.LogWarning("Applying remote {Type} failed (attempt {Attempt}): {Error}", change.EntityType, attempts, ex.Message);
            if (attempts < MaxApplyAttempts) return false;
            await _workspaces.MarkSyncChangeQuarantinedAsync(change.EntityType, change.EntityId, change.Version, ex.Message).ConfigureAwait(false);
            cycle.Quarantined.Add(new SyncEntityIssue { EntityType = change.EntityType, EntityId = change.EntityId, Reason = ex.Message });
            return true;
        }
    }

    private async Task PullSettingsAsync(Cycle cycle, CancellationToken ct)
    {
        using var response = await SendRawAsync(cycle, HttpMethod.Get, SettingsPath, null, ct).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent) return;
        response.EnsureSuccessStatusCode();
        var remote = await response.Content.ReadFromJsonAsync<SyncedSettingsData>(ct).ConfigureAwait(false);
        if (remote is null || remote.UpdatedAtUtc <= (await _syncedSettings.LoadAsync(ct).ConfigureAwait(false)).UpdatedAtUtc) return;
        if (await _syncedSettings.TryApplyRemoteAsync(remote, ct).ConfigureAwait(false)) cycle.Pulled++;
    }

    private async Task<SyncPushOutcome> PushCoreAsync(Cycle cycle, SyncConversionDirection conversion, CancellationToken ct)
    {
        if (conversion == SyncConversionDirection.None && cycle.Mode == SyncPrivacyMode.Unknown)
        {
            cycle.Error = "The account's sync privacy mode is unknown; nothing was pushed";
            return new SyncPushOutcome { ErrorMessage = cycle.Error };
        }

        var encrypt = conversion == SyncConversionDirection.ToPrivate
            || (conversion == SyncConversionDirection.None && cycle.Mode == SyncPrivacyMode.Private);
        var canEncrypt = encrypt && await _encryption.CanEncryptAsync().ConfigureAwait(false);
        int pushed = 0, held = 0;
        var rejected = new List<SyncEntityIssue>();
        foreach (var batch in (await _workspaces.GetPendingChangesAsync().ConfigureAwait(false)).Chunk(BatchSize))
        {
            var rows = new List<PendingChange>();
            var changes = new List<SyncChange>();
            foreach (var row in batch)
            {
                var payload = row.Payload;
                if (encrypt && !canEncrypt)
                {
                    held++;
                    continue;
                }

                if (encrypt && payload is not null) payload = await _encryption.EncryptAsync(payload).ConfigureAwait(false);
                rows.Add(row);
                changes.Add(new SyncChange(row.EntityType, row.EntityId, row.ChangeType, payload, ChangeTime(row), encrypt, cycle.Endpoint.DeviceId));
            }

            if (changes.Count == 0) continue;
            var request = new SyncPushRequest(changes, conversion == SyncConversionDirection.None ? null : conversion.ToString());
            var response = await SendAsync<SyncPushResponse>(cycle, HttpMethod.Post, PushPath, request, ct).ConfigureAwait(false);
            for (var i = 0; i < rows.Count && i < response.Results.Count; i++)
            {
                var result = response.Results[i];
                if (result.Status == SyncPushStatus.Rejected)
                {
                    rejected.Add(new SyncEntityIssue { EntityType = rows[i].EntityType, EntityId = rows[i].EntityId, Reason = result.Reason ?? "rejected" });
                    continue;
                }

                // A newer local edit coalesced meanwhile has a new row id and stays queued.
                await _workspaces.DeletePendingChangeAsync(rows[i].Id).ConfigureAwait(false);
                if (result.Status == SyncPushStatus.Superseded) cycle.Superseded++;
                else pushed++;
            }
        }

        cycle.Pushed += pushed;
        cycle.Held += held;
        cycle.Rejected.AddRange(rejected);
        return new SyncPushOutcome { Pushed = pushed, Rejected = rejected.Count, HeldForEncryption = held, RejectedDetails = rejected };
    }

    private async Task<T> SendAsync<T>(Cycle cycle, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var response = await SendRawAsync(cycle, method, path, body, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(ct).ConfigureAwait(false)
            ?? throw new InvalidDataException($"Empty response from {path}");
    }

    private async Task<HttpResponseMessage> SendRawAsync(Cycle cycle, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(cycle.Endpoint.BaseUrl, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cycle.Endpoint.ApiKey);
        if (body is not null) request.Content = JsonContent.Create(body);
        cycle.HttpCalls++;
        var response = await _http().SendAsync(request, ct).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized) return response;
        response.Dispose();
        throw new UnauthorizedAccessException("Sync session expired");
    }

    private async Task StartRealtimeAsync()
    {
        try { await _realtime.StartAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "Sync realtime channel did not start"); }
    }

    private void OnRemoteChanged(object? sender, SyncChangedNotification notice)
    {
        if (notice.OriginDeviceId == _deviceId) return;
        _ = Task.Run(async () =>
        {
            try { await PullAsync().ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogDebug(ex, "Realtime-nudged pull failed"); }
        });
    }

    private sealed class Cycle(SyncEndpoint endpoint)
    {
        public SyncEndpoint Endpoint { get; } = endpoint;
        public SyncPrivacyMode Mode { get; set; }
        public long Generation { get; set; }
        public int HttpCalls { get; set; }
        public int Pulled { get; set; }
        public int Pushed { get; set; }
        public int Held { get; set; }
        public int Undecryptable { get; set; }
        public int Superseded { get; set; }
        public bool Incomplete { get; set; }
        public string? Error { get; set; }
        public List<SyncEntityIssue> Rejected { get; } = [];
        public List<SyncEntityIssue> Quarantined { get; } = [];
        public List<ExternalSyncChange> WorkspaceChanges { get; } = [];

        public SyncCompletedEventArgs ToArgs(SyncCycleKind kind) => new()
        {
            CycleKind = kind,
            Success = Error is null,
            ErrorMessage = Error,
            HttpCalls = HttpCalls,
            PulledChanges = Pulled,
            PushedChanges = Pushed,
            RejectedChanges = Rejected.Count,
            RejectedDetails = Rejected,
            EncryptionPendingChanges = Held,
            UndecryptableChanges = Undecryptable,
            QuarantinedChanges = Quarantined.Count,
            QuarantinedDetails = Quarantined,
            SupersededChanges = Superseded,
            ReconciliationIncomplete = Incomplete,
            PrivacyMode = Mode,
        };
    }
}
