using System.Net.NetworkInformation;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.History;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.History;

/// <summary>
/// Watches for retry triggers (window-focus or network-available) and drives the
/// <see cref="IUploadRetryService"/> on up to <see cref="MaxRetriesPerTrigger"/>
/// <see cref="TransactionStatus.FailedUpload"/> records per trigger. A trigger that
/// arrives while a run is in progress is skipped, so runs never overlap.
/// </summary>
public sealed class UploadRetryQueue : IDisposable
{
    /// <summary>
    /// Caps each trigger's run so a long failed backlog drains a few records at a time rather than
    /// in one burst.
    /// </summary>
    public const int MaxRetriesPerTrigger = 3;

    private readonly ITransactionHistoryService _history;
    private readonly IUploadRetryService _retryService;
    private readonly ILogger<UploadRetryQueue> _logger;
    /// <summary>
    /// Count of one with zero-timeout waits makes this a try-lock: a trigger arriving mid-run is
    /// dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _runLock = new(1, 1);
    private bool _started;
    private bool _disposed;

    public UploadRetryQueue(
        ITransactionHistoryService history,
        IUploadRetryService retryService,
        ILogger<UploadRetryQueue> logger)
    {
        _history = history;
        _retryService = retryService;
        _logger = logger;
    }

    public void Start()
    {
        // Guards against subscribing the static network event twice, which would fire two runs per
        // change.
        if (_started || _disposed) return;
        _started = true;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        _logger.LogInformation("UploadRetryQueue started — listening for network-availability events");
    }

    /// <summary>
    /// Retry trigger for when the application window gains focus.
    /// </summary>
    public void OnFocusGained()
    {
        if (_disposed) return;
        // Fire-and-forget so the focus handler returns at once; ProcessAsync catches per-record
        // failures itself.
        _ = ProcessAsync("focus");
    }

    private void OnNetworkChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Only the transition to available is worth a retry; losing the network would just fail
        // again.
        if (!e.IsAvailable || _disposed) return;
        _ = ProcessAsync("network-restored");
    }

    public async Task ProcessAsync(string trigger)
    {
        // Non-blocking skip — if a retry loop is already running, drop the trigger.
        if (!await _runLock.WaitAsync(0))
        {
            _logger.LogDebug("UploadRetryQueue already running, ignoring trigger {Trigger}", trigger);
            return;
        }
        try
        {
            // With more than three failed records, only the first three returned are tried; the
            // rest wait for a later trigger.
            var batch = (await _history.GetByStatusAsync(TransactionStatus.FailedUpload))
                .Take(MaxRetriesPerTrigger)
                .ToList();
            if (batch.Count == 0)
            {
                _logger.LogDebug("UploadRetryQueue {Trigger}: no failed_upload records to retry", trigger);
                return;
            }
            _logger.LogInformation("UploadRetryQueue {Trigger}: retrying {Count} record(s)", trigger, batch.Count);
            foreach (var record in batch)
            {
                // One record throwing must not stop the remaining records in the batch or skip the
                // lock release.
                try { await _retryService.RetryAsync(record); }
                catch (Exception ex) { _logger.LogWarning(ex, "Retry threw for {Id}", record.Id); }
            }
        }
        finally
        {
            _runLock.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unsubscribing matters because NetworkChange is static and would otherwise keep this
        // instance alive.
        if (_started) NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        _runLock.Dispose();
    }
}
