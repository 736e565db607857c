using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Sync;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Services;

/// <summary>
/// Schedules cloud sync cycles (periodic, on local changes, on sign-in and settings changes) and maps
/// each cycle's result to the <see cref="SyncStatusSnapshot"/> the Account page shows. Backs off while
/// the server is unreachable.
/// </summary>
public sealed class CloudSyncController : ICloudSyncController, IDisposable
{
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(30);

    private readonly ISettingsService _settings;
    private readonly ISyncService _sync;
    private readonly ILocalChangeSignal _signal;
    private readonly IPlatformAuthService _auth;
    private readonly ILogger<CloudSyncController> _logger;
    private readonly TimeSpan _interval;
    private readonly SemaphoreSlim _cycleGate = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly object _statusLock = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private SyncStatusSnapshot _status = new();

    public CloudSyncController(ISettingsService settings, ISyncService sync, ILocalChangeSignal signal,
        IPlatformAuthService auth, ILogger<CloudSyncController> logger, TimeSpan? interval = null)
    {
        _settings = settings;
        _sync = sync;
        _signal = signal;
        _auth = auth;
        _logger = logger;
        _interval = interval ?? TimeSpan.FromMinutes(5);
    }

    public SyncStatusSnapshot Status => _status;

    public event EventHandler<SyncStatusSnapshot>? StatusChanged;

    public Task StartAsync(CancellationToken ct = default)
    {
        if (_cts is not null) return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _sync.SyncCompleted += OnSyncCompleted;
        _signal.Changed += OnLocalChange;
        _auth.AuthStateChanged += OnWake;
        _settings.SettingsChanged += OnSettingsChanged;
        _loop = Task.Run(() => RunAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_cts is not { } cts) return;
        _sync.SyncCompleted -= OnSyncCompleted;
        _signal.Changed -= OnLocalChange;
        _auth.AuthStateChanged -= OnWake;
        _settings.SettingsChanged -= OnSettingsChanged;
        cts.Cancel();
        try { await _loop!.ConfigureAwait(false); } catch (OperationCanceledException) { }
        _cts = null;
        cts.Dispose();
        Publish(s => s with { State = CloudSyncState.Disabled });
    }

    public Task TriggerSyncNowAsync(string reason)
    {
        _logger.LogDebug("Sync requested ({Reason})", reason);
        Wake();
        return Task.CompletedTask;
    }

    public async Task<ForceSyncOutcome> ForceSyncAllAsync(string reason)
    {
        if (_cts is not { } cts || _status.State == CloudSyncState.Disabled) return ForceSyncOutcome.NotRunning;
        _logger.LogInformation("Forced full sync ({Reason})", reason);
        try
        {
            return await RunCycleAsync(force: true, cts.Token).ConfigureAwait(false)
                ? ForceSyncOutcome.Ran : ForceSyncOutcome.NotRunning;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Forced sync could not run");
            return ForceSyncOutcome.Failed;
        }
    }

    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private async Task RunAsync(CancellationToken ct)
    {
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try { await RunCycleAsync(force: false, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) { _logger.LogWarning(ex, "Cloud sync cycle failed"); }

            failures = _status.State == CloudSyncState.ServerUnreachable ? failures + 1 : 0;
            var delay = failures == 0 ? _interval
                : TimeSpan.FromTicks(Math.Min(_interval.Ticks << Math.Min(failures, 10), MaxBackoff.Ticks));
            await _wake.WaitAsync(delay, ct).ConfigureAwait(false);
        }
    }

    // Returns false when sync is off or signed out, after publishing Disabled.
    private async Task<bool> RunCycleAsync(bool force, CancellationToken ct)
    {
        await _cycleGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var settings = await _settings.LoadAsync().ConfigureAwait(false);
            if (!settings.CloudSyncEnabled || string.IsNullOrEmpty(settings.PlatformAccount?.UserId))
            {
                Publish(s => s with { State = CloudSyncState.Disabled });
                return false;
            }

            if (_status.State == CloudSyncState.Disabled) Publish(s => s with { State = CloudSyncState.Initializing });
            try
            {
                await _sync.SyncAsync(new SyncCycleRequest(force ? SyncTrigger.Forced : SyncTrigger.Regular, force), ct)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                Publish(s => s with { State = CloudSyncState.ServerUnreachable, LastAttemptUtc = DateTime.UtcNow, LastErrorMessage = ex.Message });
            }

            return true;
        }
        finally
        {
            _cycleGate.Release();
        }
    }

    private void OnSyncCompleted(object? sender, SyncCompletedEventArgs e)
    {
        if (e.CycleKind == SyncCycleKind.Skipped) return;
        var now = DateTime.UtcNow;
        // Not configured (no platform key yet) is not running, not "Syncing…".
        var state = e.NotConfigured ? CloudSyncState.Disabled
            : e.AuthenticationExpired ? CloudSyncState.AuthExpired
            : e.DeviceLinkPending ? CloudSyncState.Linking
            : !e.Success ? CloudSyncState.ServerUnreachable
            : e.EncryptionPending ? CloudSyncState.Paused
            : CloudSyncState.Active;
        Publish(s => s with
        {
            State = state,
            LastAttemptUtc = now,
            LastSuccessUtc = e.Success ? now : s.LastSuccessUtc,
            LastErrorMessage = e.ErrorMessage,
            PulledChanges = e.PulledChanges,
            PushedChanges = e.PushedChanges,
            RejectedChanges = e.RejectedChanges,
            EncryptionPendingChanges = e.EncryptionPendingChanges,
            UndecryptableChanges = e.UndecryptableChanges,
            SupersededChanges = e.SupersededChanges,
            QuarantinedChanges = e.QuarantinedChanges,
            RejectedDetails = e.RejectedDetails,
            QuarantinedDetails = e.QuarantinedDetails,
            PrivacyMode = e.PrivacyMode,
        });
    }

    // Local edits do not hammer a server that is down; the backoff timer retries.
    private void OnLocalChange(object? sender, EventArgs e)
    {
        if (_status.State != CloudSyncState.ServerUnreachable) Wake();
    }

    private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
    {
        if (e.HasChanges(SettingsChangeKind.CloudSync)) Wake();
    }

    private void OnWake(object? sender, EventArgs e) => Wake();

    private void Wake()
    {
        lock (_wake)
        {
            if (_wake.CurrentCount == 0) _wake.Release();
        }
    }

    private void Publish(Func<SyncStatusSnapshot, SyncStatusSnapshot> change)
    {
        SyncStatusSnapshot next;
        lock (_statusLock)
        {
            next = change(_status);
            if (next == _status) return;
            _status = next;
        }

        StatusChanged?.Invoke(this, next);
    }
}
