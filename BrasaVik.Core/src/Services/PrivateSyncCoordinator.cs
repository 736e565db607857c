using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Services;

/// <summary>
/// Drives every content-encryption transition for an account, off the UI.
/// </summary>
/// <remarks>
/// Enable writes its durable per-account marker BEFORE any cipher change, and
/// disable writes it BEFORE opening the to-standard window, so an interrupt at
/// any point leaves a marker for the resume. The resume treats "account
/// already in the target mode" as success and only cleans up the marker and
/// stale local key state; an enable interrupted before the flip is abandoned,
/// a disable interrupted before the flip is run again.
/// </remarks>
public sealed class PrivateSyncCoordinator : IPrivateSyncCoordinator, IDisposable
{
    /// <summary>
    /// Safety cap on convert-and-push rounds. The first pass re-dirties
    /// everything, so a single round normally converts the entire store.
    /// </summary>
    private const int MaxDrainAttempts = 5;

    // Markers are per-account: one abandoned for another account must not look
    // like residue when that account returns. Markers left untouched this long
    // are discarded whenever a new marker is written.
    private static readonly TimeSpan StaleMarkerAge = TimeSpan.FromDays(30);

    private readonly ISettingsService _settingsService;
    private readonly ISyncService _syncService;
    private readonly IPrivateSyncKeyService _keyService;
    private readonly IPlatformAuthService _authService;
    private readonly ILogger<PrivateSyncCoordinator> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    // 0/1 via Interlocked: the lifetime hooks hand us worker threads.
    private int _resumeScheduled;
    // Set once by Dispose; a scheduled resume is not started afterwards.
    private volatile bool _disposed;

    private SyncConversionDirection _pendingDirection;

    public PrivateSyncCoordinator(
        ISettingsService settingsService,
        ISyncService syncService,
        IPrivateSyncKeyService keyService,
        IPlatformAuthService authService,
        ILogger<PrivateSyncCoordinator> logger)
    {
        _settingsService = settingsService;
        _syncService = syncService;
        _keyService = keyService;
        _authService = authService;
        _logger = logger;

        // These handlers hold this instance until Dispose unhooks them.
        _authService.AuthStateChanged += OnAuthStateChanged;
        _syncService.SyncCompleted += OnSyncCompleted;
    }

    public SyncConversionDirection PendingDirection => _pendingDirection;

    public event EventHandler<SyncConversionDirection>? PendingDirectionChanged;

    /// <summary>
    /// Reads the on-disk marker for the signed-in account into
    /// <see cref="PendingDirection"/>. Idempotent, no side effects on the marker.
    /// </summary>
    public async Task<SyncConversionDirection> RefreshPendingDirectionAsync()
    {
        var settings = await _settingsService.LoadAsync().ConfigureAwait(false);
        SetPendingDirection(ReadMarker(settings));
        return _pendingDirection;
    }

    private static SyncConversionDirection ReadMarker(AppSettings settings)
    {
        var accountId = settings.PlatformAccount?.UserId;
        if (string.IsNullOrEmpty(accountId))
        {
            // With no signed-in account, markers held for other accounts are never reported.
            return SyncConversionDirection.None;
        }

        return settings.PendingSyncConversions
                   .FirstOrDefault(p => string.Equals(p.UserId, accountId, StringComparison.Ordinal))
                   ?.Direction
               ?? SyncConversionDirection.None;
    }

    private async Task<string?> CurrentAccountIdAsync()
    {
        var settings = await _settingsService.LoadAsync().ConfigureAwait(false);
        var id = settings.PlatformAccount?.UserId;
        // An empty id is treated as signed out, the same as null.
        return string.IsNullOrEmpty(id) ? null : id;
    }

    /// <summary>
    /// Aborts <paramref name="stage"/> when the signed-in account is no longer
    /// the one the coordinator started with.
    /// </summary>
    private async Task<bool> IsStillSignedInAsAsync(string accountId, string stage)
    {
        var current = await CurrentAccountIdAsync().ConfigureAwait(false);
        // Ordinal comparison, where null never equals a non-null account id, so signing out always
        // fails this check.
        if (string.Equals(current, accountId, StringComparison.Ordinal))
        {
            return true;
        }

        _logger.LogWarning(
            "Private sync conversion for {Expected} abandoned at {Stage}: the signed-in account is now {Actual}",
            accountId, stage, current ?? "(none)");
        return false;
    }

    private async Task WriteMarkerAsync(SyncConversionDirection direction, string accountId)
    {
        // Re-load immediately before the write so a stale snapshot does not
        // clobber settings changed since the last load.
        var settings = await _settingsService.LoadAsync().ConfigureAwait(false);
        // This keeps at most one marker per account. A second write replaces the direction and
        // restarts its StartedAtUtc clock.
        settings.PendingSyncConversions.RemoveAll(
            p => string.Equals(p.UserId, accountId, StringComparison.Ordinal));
        // Pruning runs after this account's own entry is removed and before the new one is added,
        // so the marker written now is never discarded in the same save. With the 30-day age, an
        // entry started 31 days ago is dropped and one started 29 days ago is kept.
        PruneStaleMarkers(settings);
        settings.PendingSyncConversions.Add(new PendingSyncConversionSettings
        {
            UserId = accountId,
            Direction = direction,
            StartedAtUtc = DateTime.UtcNow,
        });
        await _settingsService.SaveAsync(settings, "PrivateSyncCoordinator", SettingsChangeKind.CloudSync, "WriteMarkerAsync")
            .ConfigureAwait(false);
        _logger.LogInformation("Private sync conversion marker set to {Direction}", direction);
        SetPendingDirection(direction);
    }

    private void PruneStaleMarkers(AppSettings settings)
    {
        var cutoff = DateTime.UtcNow - StaleMarkerAge;
        var removed = settings.PendingSyncConversions.RemoveAll(p => p.StartedAtUtc < cutoff);
        if (removed > 0)
        {
            _logger.LogInformation(
                "Discarded {Count} private sync conversion marker(s) older than {Age}",
                removed, StaleMarkerAge);
        }
    }

    private async Task ClearMarkerAsync(string accountId)
    {
        var settings = await _settingsService.LoadAsync().ConfigureAwait(false);
        var removed = settings.PendingSyncConversions.RemoveAll(
            p => string.Equals(p.UserId, accountId, StringComparison.Ordinal));
        // This is computed from the freshly loaded settings. PendingDirection reflects only the
        // signed-in account, so clearing another account's marker must leave the shown direction
        // alone.
        var stillActive = string.Equals(settings.PlatformAccount?.UserId, accountId, StringComparison.Ordinal);
        if (removed > 0)
        {
            await _settingsService.SaveAsync(settings, "PrivateSyncCoordinator", SettingsChangeKind.CloudSync, "ClearMarkerAsync")
                .ConfigureAwait(false);
            _logger.LogInformation("Private sync conversion marker cleared");
        }

        // This runs even when no marker was removed, so a PendingDirection that is out of step
        // with disk still returns to None for the active account.
        if (stillActive)
        {
            SetPendingDirection(SyncConversionDirection.None);
        }
    }

    /// <summary>
    /// Retires an interrupted conversion: cancels an open to-standard window,
    /// re-queues every designated entity and clears the marker only once that
    /// sweep has completed for the still signed-in account.
    /// </summary>
    private async Task AbandonAsync(string accountId, SyncConversionDirection direction, CancellationToken ct)
    {
        // Only ToStandard opens a window in BeginToStandardAsync, so only that direction has one
        // to cancel.
        if (direction == SyncConversionDirection.ToStandard)
        {
            // Cancel BEFORE the re-dirty sweep so the pushes the sweep queues
            // travel under the still-private account's mode.
            await _keyService.CancelToStandardAsync(ct).ConfigureAwait(false);
        }

        // Only re-queue when this account is still the signed-in one; the
        // marker stays owed to it otherwise.
        if (!await IsStillSignedInAsAsync(accountId, "abandon re-dirty").ConfigureAwait(false))
        {
            _logger.LogWarning(
                "Keeping the conversion marker for {Account}: the repair cannot run while a different account is signed in, and it is still owed",
                accountId);
            return;
        }

        // Repair must finish BEFORE the marker clears. If the repair fails,
        // keep the marker so the next ResumePendingAsync retries it.
        if (!await TryRedirtyAsync(ct).ConfigureAwait(false))
        {
            _logger.LogWarning(
                "Could not re-queue designated entities while abandoning a conversion — keeping the marker so the next resume retries the repair");
            return;
        }

        // This point is reached only when the same account is still signed in and the sweep
        // reported Complete.
        await ClearMarkerAsync(accountId).ConfigureAwait(false);
    }

    private void SetPendingDirection(SyncConversionDirection direction)
    {
        // No event is raised when the value is unchanged, so handlers see only real transitions.
        if (_pendingDirection == direction)
        {
            return;
        }

        _pendingDirection = direction;
        // The event is raised on whichever thread changed the direction, which can be a Task.Run
        // worker.
        PendingDirectionChanged?.Invoke(this, direction);
    }

    private async Task<bool> IsCloudSyncEnabledAsync()
    {
        var settings = await _settingsService.LoadAsync().ConfigureAwait(false);
        return settings.CloudSyncEnabled;
    }

    private void OnAuthStateChanged(object? sender, EventArgs e)
    {
        // A sign-in may bring back an account with a pending conversion.
        ScheduleResume("auth-state-changed");
    }

    private void OnSyncCompleted(object? sender, SyncCompletedEventArgs e)
    {
        // Retry an interrupted conversion after a manual cycle while a marker is pending.
        if (e.CycleKind == SyncCycleKind.Manual && _pendingDirection != SyncConversionDirection.None)
        {
            ScheduleResume("sync-cycle-completed");
        }
    }

    private void ScheduleResume(string reason)
    {
        // Only one resume runs at a time. A trigger that arrives while one is scheduled or running
        // is dropped, not queued, so its reason appears in no log entry.
        if (_disposed || Interlocked.CompareExchange(ref _resumeScheduled, 1, 0) != 0)
        {
            return;
        }

        // The task is fire-and-forget. Exceptions are logged inside it and never reach the event
        // raiser.
        _ = Task.Run(async () =>
        {
            try
            {
                _logger.LogDebug("Checking for a resumable private sync conversion ({Reason})", reason);
                await ResumePendingAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Scheduled private sync conversion resume failed ({Reason})", reason);
            }
            finally
            {
                // This reset sits in the finally block so a resume that throws still lets later
                // auth or sync events schedule another one.
                Interlocked.Exchange(ref _resumeScheduled, 0);
            }
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag only stops new schedules. A resume already running through Task.Run continues
        // to its end.
        _disposed = true;
        _authService.AuthStateChanged -= OnAuthStateChanged;
        _syncService.SyncCompleted -= OnSyncCompleted;
    }

    // ----- Operations -----

    public async Task<PrivateSyncConversionResult> EnableAsync(CancellationToken ct = default)
    {
        // The gate serialises Enable, Disable and Resume. UnlockAsync does not take it.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var accountId = await CurrentAccountIdAsync().ConfigureAwait(false);
            if (accountId is null)
            {
                return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.NoAccount);
            }

            if (!await IsCloudSyncEnabledAsync().ConfigureAwait(false))
            {
                return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.CloudSyncOff);
            }

            await WriteMarkerAsync(SyncConversionDirection.ToPrivate, accountId).ConfigureAwait(false);

            var drained = await DrainAsync(SyncConversionDirection.ToPrivate, ct).ConfigureAwait(false);
            if (drained is not null)
            {
                // A ToPrivate abandon has no window to cancel. It re-queues every designated
                // entity and clears the marker only if that sweep completes, otherwise the marker
                // stays for a later resume.
                await AbandonAsync(accountId, SyncConversionDirection.ToPrivate, ct).ConfigureAwait(false);
                return drained;
            }

            bool committed;
            try
            {
                committed = await _keyService.CommitEnableAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Private sync enable failed at the escrow step");
                await AbandonAsync(accountId, SyncConversionDirection.ToPrivate, ct).ConfigureAwait(false);
                return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Failed, Message: ex.Message);
            }

            if (!committed)
            {
                // When the key service returns false, the abandon re-queues every designated
                // entity and clears the marker only if that sweep completes.
                await AbandonAsync(accountId, SyncConversionDirection.ToPrivate, ct).ConfigureAwait(false);
                return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.KeyRejected);
            }

            await ClearMarkerAsync(accountId).ConfigureAwait(false);
            _logger.LogInformation("Private sync enabled — account flipped after content conversion");
            return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Success);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<PrivateSyncConversionResult> DisableAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var accountId = await CurrentAccountIdAsync().ConfigureAwait(false);
            if (accountId is null)
            {
                return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.NoAccount);
            }

            // DisableCoreAsync must not take _gate itself. SemaphoreSlim is not reentrant, and
            // ResumePendingAsync calls it while already holding the gate, so a second wait there
            // would never return.
            return await DisableCoreAsync(accountId, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The disable conversion for <paramref name="accountId"/>, with the
    /// coordinator gate ALREADY held by the caller (<see cref="DisableAsync"/> or
    /// the <see cref="ResumePendingAsync"/> resume path).
    /// </summary>
    private async Task<PrivateSyncConversionResult> DisableCoreAsync(string accountId, CancellationToken ct)
    {
        // A disable with cloud sync switched off would have nothing to push the
        // converted content with.
        if (!await IsCloudSyncEnabledAsync().ConfigureAwait(false))
        {
            return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.CloudSyncOff);
        }

        // A marker from another account never satisfies this identity.
        if (!await IsStillSignedInAsAsync(accountId, "disable").ConfigureAwait(false))
        {
            return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.NoAccount);
        }

        // If plaintext pushes can't reach the server, bail before converting anything.
        await WriteMarkerAsync(SyncConversionDirection.ToStandard, accountId).ConfigureAwait(false);

        bool canConvert;
        try
        {
            canConvert = await _keyService.BeginToStandardAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Could not open a to-standard conversion window");
            canConvert = false;
        }

        if (!canConvert)
        {
            _logger.LogWarning(
                "Private sync disable stopped before converting anything — the server did not authorise plaintext for this account, so the pushes would have been rejected and dropped");
            // This count must be read before AbandonAsync, because its sweep re-queues every
            // designated entity.
            var remainingBeforeConversion = await RemainingAsync().ConfigureAwait(false);
            await AbandonAsync(accountId, SyncConversionDirection.ToStandard, ct).ConfigureAwait(false);
            // Report the unconverted count read before the abandon re-queued everything.
            return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.TemporarilyBlocked, Remaining: remainingBeforeConversion);
        }

        var drained = await DrainAsync(SyncConversionDirection.ToStandard, ct).ConfigureAwait(false);
        if (drained is not null)
        {
            await AbandonAsync(accountId, SyncConversionDirection.ToStandard, ct).ConfigureAwait(false);
            return drained;
        }

        // If the identity changed since the check above, deleting the escrow
        // would strand this account for its next sign-in, so cancel and keep the
        // account private instead.
        if (!await IsStillSignedInAsAsync(accountId, "escrow deletion").ConfigureAwait(false))
        {
            await AbandonAsync(accountId, SyncConversionDirection.ToStandard, ct).ConfigureAwait(false);
            return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.NoAccount);
        }

        bool deleted;
        try
        {
            deleted = await _keyService.CommitDisableAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Private sync disable failed at the escrow-deletion step");
            await AbandonAsync(accountId, SyncConversionDirection.ToStandard, ct).ConfigureAwait(false);
            // The cancel already restored the pre-disable session, so the same
            // call retries against the still-private account.
            return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Failed, Message: ex.Message);
        }

        if (!deleted)
        {
            _logger.LogWarning("Private sync disable rejected by the server — the account stays private");
            // Cancel restores private mode, so the same call retries cleanly.
            await AbandonAsync(accountId, SyncConversionDirection.ToStandard, ct).ConfigureAwait(false);
            return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Failed);
        }

        await ClearMarkerAsync(accountId).ConfigureAwait(false);
        // The local key is cleared only after the marker is gone and the server accepted
        // CommitDisableAsync.
        await _keyService.ClearLocalKeyAsync().ConfigureAwait(false);
        _logger.LogInformation("Private sync disabled — account flipped after content conversion");
        return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Success);
    }

    public async Task<UnlockResult> UnlockAsync(string recoveryKey, CancellationToken ct = default)
    {
        // A failed unlock returns its own result, and the re-push sweep runs only after Success.
        var result = await _keyService.UnlockAsync(recoveryKey, ct).ConfigureAwait(false);
        if (result != UnlockResult.Success)
        {
            return result;
        }

        // Sweep every designated store so its content is pushed again under the
        // restored key. A failure here is not fatal to the unlock.
        try
        {
            // A sweep that returns without throwing counts as done here, whether or not its
            // outcome is Complete.
            await _syncService.RedirtyDesignatedEntitiesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Private sync unlocked, but the re-push sweep could not be queued");
        }

        return UnlockResult.Success;
    }

    // ----- Resume -----

    public async Task ResumePendingAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var settings = await _settingsService.LoadAsync().ConfigureAwait(false);
            var direction = ReadMarker(settings);
            SetPendingDirection(direction);
            // With no marker for the signed-in account, the gate is released without touching the
            // key service.
            if (direction == SyncConversionDirection.None)
            {
                return;
            }

            // ReadMarker returns a direction other than None only when PlatformAccount.UserId is
            // non-empty, so the null-forgiving access cannot fail here. The value comes from the
            // same settings snapshot the marker was read from.
            var accountId = settings.PlatformAccount!.UserId;
            // Conversions push their content, so nothing is resumed while
            // Cloud Sync is off.
            if (!settings.CloudSyncEnabled)
            {
                _logger.LogInformation(
                    "Private sync conversion {Direction} is pending but Cloud Sync is off — leaving it for later",
                    direction);
                return;
            }

            // The key state is read before the identity check, but the switch below acts only
            // after that check passes.
            var accountState = await _keyService.GetAccountKeyStateAsync(ct).ConfigureAwait(false);
            var mode = accountState.Mode;
            // Unknown mode is not treated as either target, so nothing is cleared or converted
            // until the mode can be read.
            if (mode == SyncPrivacyMode.Unknown)
            {
                _logger.LogWarning(
                    "Private sync conversion {Direction} is pending but the account mode is unknown — retrying later",
                    direction);
                return;
            }

            // Never resume against an account other than the one the marker was
            // written for.
            if (!await IsStillSignedInAsAsync(accountId, "resume").ConfigureAwait(false))
            {
                return;
            }

            switch (direction)
            {
                case SyncConversionDirection.ToPrivate:
                    // Private mode means CommitEnableAsync went through before the interruption.
                    if (mode == SyncPrivacyMode.Private)
                    {
                        // The account already flipped, so the enable finished;
                        // only the marker is left to clear.
                        var localKeyState = await _keyService.GetLocalKeyVersionAsync().ConfigureAwait(false);
                        // Without a key version the local key state cannot be
                        // trusted, so it is discarded and the recovery key
                        // installs the real one.
                        if (localKeyState is null)
                        {
                            _logger.LogWarning(
                                "Pending enable found the account already private and this device holds a key it cannot vouch for — discarding it; the recovery key installs the real one");
                            await _keyService.ClearLocalKeyAsync().ConfigureAwait(false);
                        }
                        else
                        {
                            _logger.LogInformation("Pending enable already flipped the account — clearing the marker");
                        }

                        await ClearMarkerAsync(accountId).ConfigureAwait(false);
                    }
                    else
                    {
                        // The enable was interrupted before the account flipped;
                        // it cannot be finished, so it is abandoned.
                        _logger.LogWarning(
                            "Pending enable was interrupted before the account flipped and cannot be resumed (the recovery key is session-only) — abandoning it and restoring plaintext");
                        await AbandonAsync(accountId, SyncConversionDirection.ToPrivate, ct).ConfigureAwait(false);
                    }

                    break;

                case SyncConversionDirection.ToStandard:
                    if (mode == SyncPrivacyMode.Private)
                    {
                        _logger.LogInformation("Resuming a pending disable");
                        // The resume reuses the full disable while still holding the gate. Its
                        // result is discarded, and its failure paths go through AbandonAsync,
                        // which keeps or clears the marker on its own rules.
                        await DisableCoreAsync(accountId, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        // The account is no longer Private, so the escrow step already succeeded
                        // and only the marker and local key are left.
                        _logger.LogInformation("Pending disable already flipped the account — finishing cleanup");
                        await ClearMarkerAsync(accountId).ConfigureAwait(false);
                        await _keyService.ClearLocalKeyAsync().ConfigureAwait(false);
                    }

                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Failed to resume a pending private sync conversion");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Queues a full-store re-dirty and reports whether the sweep completed,
    /// per <see cref="RedirtyOutcome.Complete"/>; failures and cancellation
    /// report false rather than throwing.
    /// </summary>
    private async Task<bool> TryRedirtyAsync(CancellationToken ct)
    {
        try
        {
            RedirtyOutcome outcome = await _syncService.RedirtyDesignatedEntitiesAsync(ct).ConfigureAwait(false);
            return outcome.Complete;
        }
        catch (OperationCanceledException)
        {
            // A cancelled sweep reports false like any other failure, so AbandonAsync keeps the
            // marker instead of clearing it.
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not re-dirty designated entities after abandoning a conversion");
            return false;
        }
    }

    // ----- Push drain -----

    /// <summary>
    /// Converts every settings-designated entity and pushes it until the local
    /// store is clean. Returns null on success, or a terminal result.
    /// </summary>
    private async Task<PrivateSyncConversionResult?> DrainAsync(SyncConversionDirection conversion, CancellationToken ct)
    {
        int remaining;

        RedirtyOutcome outcome;
        try
        {
            // Every designated store, so no content keeps the old mode server-side
            // when the account flips.
            outcome = await _syncService.RedirtyDesignatedEntitiesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Private sync conversion could not re-dirty designated entities");
            return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Failed, Message: ex.Message);
        }

        // An incomplete sweep fails before any push, so nothing from this drain has been converted
        // yet.
        if (!outcome.Complete)
        {
            // A store that could not be fanned out holds changes the server may
            // never see; draining the rest would report "Private" while its
            // content still sits server-readable.
            _logger.LogWarning(
                "Private sync conversion aborted: the re-dirty sweep could not cover every designated store, so some content would stay readable on the server");
            return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Failed, Message: "redirty_incomplete");
        }

        // Each round pushes what is dirty and then recounts. Success needs the count to reach 0
        // within MaxDrainAttempts, here 5 rounds. Five rounds that each push something yet leave
        // rows end in Failed.
        for (var attempt = 1; attempt <= MaxDrainAttempts; attempt++)
        {
            SyncPushOutcome push;
            try
            {
                push = await _syncService.PushPendingChangesAsync(conversion, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Private sync conversion push failed");
                remaining = await RemainingAsync().ConfigureAwait(false);
                return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Failed, remaining, ex.Message);
            }

            // Rejections are checked before ErrorMessage, so a push with both reports Rejected
            // with the first rejection's reason.
            if (push.Rejected > 0)
            {
                var reason = push.RejectedDetails.FirstOrDefault()?.Reason;
                _logger.LogWarning(
                    "Private sync conversion stopped: the server rejected {Rejected} converted rows ({Reason}) — the account was NOT switched and its content is only partly converted",
                    push.Rejected, reason ?? "unknown");
                remaining = await RemainingAsync().ConfigureAwait(false);
                return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Rejected, remaining, reason);
            }

            if (push.ErrorMessage is { } failure)
            {
                remaining = await RemainingAsync().ConfigureAwait(false);
                return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Failed, remaining, failure);
            }

            remaining = await RemainingAsync().ConfigureAwait(false);
            // A count of 0 is success even when this round pushed nothing, for example when the
            // earlier round already cleared the store.
            if (remaining == 0)
            {
                return null; // converted and confirmed
            }

            // A round with Pushed == 0 and rows still left would repeat identically, so it ends
            // the drain at once instead of using up the remaining attempts.
            if (push.Pushed == 0)
            {
                // Nothing moved this pass but rows remain — a stall, not progress.
                _logger.LogWarning(
                    "Private sync conversion made no progress: {Remaining} designated changes are held ({Held} this attempt)",
                    remaining, push.HeldForEncryption);
                return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Failed, remaining);
            }

            // Otherwise progress was made but more remain; loop and push again.
        }

        remaining = await RemainingAsync().ConfigureAwait(false);
        _logger.LogWarning(
            "Private sync conversion did not finish within {Attempts} push attempts — {Remaining} changes left",
            MaxDrainAttempts, remaining);
        return new PrivateSyncConversionResult(PrivateSyncConversionOutcome.Failed, remaining);
    }

    private Task<int> RemainingAsync()
        => _syncService.CountPendingDesignatedChangesAsync();
}
