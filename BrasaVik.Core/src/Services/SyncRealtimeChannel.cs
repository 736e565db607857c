using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http;

namespace BrasaVik.Core.Services;

/// <summary>
/// Connects to the server-side sync orchestrator's <c>/hubs/sync</c> hub so the
/// engine is woken immediately when another device publishes a change.
///
/// The channel is a latency optimisation only. Correctness comes from the
/// version-cursor pull and the polling loop; a lost, slow or unavailable channel
/// merely delays a round until the next poll. Every failure mode is therefore
/// contained here — the hub is never allowed to throw into the engine.
///
/// <para>The channel authenticates with the same platform API key the sync
/// surface uses. WebSockets is attempted first; if it is unavailable or refused,
/// a fresh connection falls back to Server-Sent Events and then Long Polling.
/// Transport fallback never restarts the sync engine.</para>
/// </summary>
public sealed class SyncRealtimeChannel : ISyncRealtimeChannel, IAsyncDisposable
{
    /// <summary>
    /// Resolved again on every connect attempt, so sign-in, key rotation or an environment switch
    /// is picked up without restarting the channel.
    /// </summary>
    private readonly SyncEndpointResolver _resolver;
    private readonly ILogger<SyncRealtimeChannel> _logger;
    /// <summary>
    /// Handed to SignalR's own reconnect; each entry is one attempt, and after the last one SignalR
    /// gives up and raises Closed.
    /// </summary>
    private readonly IReadOnlyList<TimeSpan> _automaticReconnectDelays;
    /// <summary>
    /// Starting delay of the outer retry loop, which doubles after each failed attempt.
    /// </summary>
    private readonly TimeSpan _initialOuterRetry;
    /// <summary>
    /// Upper bound on the doubled outer retry delay: with the defaults it runs 1, 2, 4, 5, 5...
    /// minutes.
    /// </summary>
    private readonly TimeSpan _maximumOuterRetry;

    /// <summary>
    /// Guards _stopping, _connection, _retryCts and _retryTask together, so Stop cannot slip
    /// between a check and an adoption.
    /// </summary>
    private readonly object _gate = new();
    private HubConnection? _connection;
    private CancellationTokenSource? _retryCts;
    private Task? _retryTask;
    // Set by StopAsync, cleared again by StartAsync.
    private bool _stopping;
    // Last transport actually negotiated ("WebSockets" or
    // "ServerSentEvents|LongPolling").
    private string _transport = "none";

    /// <summary>The last negotiated transport.</summary>
    public string Transport => Volatile.Read(ref _transport);

    public SyncRealtimeChannel(
        SyncEndpointResolver resolver,
        ILogger<SyncRealtimeChannel> logger,
        IReadOnlyList<TimeSpan>? automaticReconnectDelays = null,
        TimeSpan? initialOuterRetry = null,
        TimeSpan? maximumOuterRetry = null)
    {
        _resolver = resolver;
        _logger = logger;
        // Five delays give five in-connection reconnect attempts spread over 47 seconds before the
        // outer retry takes over.
        _automaticReconnectDelays = automaticReconnectDelays ??
        [
            TimeSpan.Zero,
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(30),
        ];
        _initialOuterRetry = initialOuterRetry ?? TimeSpan.FromMinutes(1);
        _maximumOuterRetry = maximumOuterRetry ?? TimeSpan.FromMinutes(5);
    }

    /// <inheritdoc />
    public bool IsConnected
    {
        get
        {
            // Snapshot the field, never read it twice: StopAsync nulls
            // `_connection` concurrently with callers reading IsConnected
            // outside _gate.
            var connection = Volatile.Read(ref _connection);
            return connection == null ? false : connection.State == HubConnectionState.Connected;
        }
    }

    /// <inheritdoc />
    public event EventHandler<SyncChangedNotification>? Changed;

    /// <inheritdoc />
    public event EventHandler<bool>? ConnectionStateChanged;

    /// <inheritdoc />
    /// <remarks>
    /// The initial attempt is <b>awaited before returning</b>: the orchestrator's
    /// run loop calls this once and then awaits a wake or the poll interval, so a
    /// fire-and-forget connect would leave the channel disconnected for the
    /// entire first round. Any failure here is contained — the orchestrator must
    /// not fail to start because a realtime optimisation could not attach.
    /// </remarks>
    public async Task StartAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            // Allow Start → Stop → Start.
            _stopping = false;
            // A retry loop left over from an earlier start is cancelled first, so two loops never
            // race to adopt connections.
            _retryCts?.Cancel();
            _retryCts?.Dispose();
            _retryCts = new CancellationTokenSource();
        }

        // Resolving happens outside _gate because it awaits and would otherwise hold the lock
        // across I/O.
        var resolved = await _resolver.ResolveAsync().ConfigureAwait(false);
        if (resolved == null)
        {
            // Signed out / sync not configured. Not an error — polling carries on.
            return;
        }

        try
        {
            // ConnectAsync gets the caller's token, not _retryCts, so cancelling startup stops
            // only this attempt.
            await ConnectAsync(resolved, ct).ConfigureAwait(false);
            // Runs only after a successful start, so Transport already holds the transport that
            // was negotiated.
            RaiseConnected();
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
        {
            // A cancellation caused by the caller's token is let through the filter; any other
            // cancellation, including the one TryAdopt throws after Stop, is treated as an
            // ordinary failure.
            _logger.LogInformation(
                "Sync realtime channel disconnected — falling back to polling ({Reason})",
                IsUnauthorized(ex) ? "unauthorized" : ex.GetType().Name);
            RaiseConnectionState(false);

            if (!IsUnauthorized(ex))
            {
                // StartOuterRetry refuses to start a loop once _stopping is set, so a failure
                // caused by Stop does not begin retrying.
                StartOuterRetry();
            }
        }
    }

    /// <summary>
    /// Negotiates WebSockets first, then allows SignalR to fall back to SSE and
    /// Long Polling if the WebSocket attempt fails or the deployment's edge path
    /// does not honour the Upgrade request. A user cancellation is not treated as
    /// a transport failure.
    /// </summary>
    private async Task ConnectAsync(SyncEndpoint endpoint, CancellationToken ct)
    {
        // Each connection is adopted before StartAsync, so a Stop arriving during the handshake
        // finds it and stops it.
        var webSocketConnection = BuildConnection(endpoint, HttpTransportType.WebSockets);
        if (!TryAdopt(webSocketConnection))
        {
            throw new OperationCanceledException("Sync realtime channel stopped while connecting");
        }

        try
        {
            // With a cancelled ct the exception passes the filter and escapes, and the SSE/LP
            // attempt is skipped.
            await webSocketConnection.StartAsync(ct).ConfigureAwait(false);
            Volatile.Write(ref _transport, "WebSockets");
            return;
        }
        catch (Exception ex) when (!IsUnauthorized(ex) && (!(ex is OperationCanceledException) || !ct.IsCancellationRequested))
        {
            // Keep this detail at Debug: the SSE/LP attempt follows.
            _logger.LogDebug(
                ex,
                "Sync realtime channel WebSocket attempt failed — trying server-sent events / long polling");
            // The dead WebSocket connection stays in _connection until the fallback replaces it; a
            // Stop in between only disposes it a second time.
            await webSocketConnection.DisposeAsync().ConfigureAwait(false);
        }

        var fallbackConnection = BuildConnection(
            endpoint,
            HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling);
        if (!TryAdopt(fallbackConnection))
        {
            throw new OperationCanceledException("Sync realtime channel stopped while connecting");
        }

        // A failure here is not caught and goes to the caller, which logs it and decides whether
        // to retry.
        await fallbackConnection.StartAsync(ct).ConfigureAwait(false);
        Volatile.Write(ref _transport, "ServerSentEvents|LongPolling");
    }

    /// <summary>
    /// Returns false once Stop has begun; the caller then throws OperationCanceledException and
    /// never starts the connection.
    /// </summary>
    private bool TryAdopt(HubConnection connection)
    {
        // Adopt under the same lock StopAsync uses to take the connection, so a
        // Stop racing the initial connect can never orphan an open HubConnection
        // (and with it a broadcast subscriber on the server).
        lock (_gate)
        {
            if (_stopping)
            {
                return false;
            }

            _connection = connection;
            return true;
        }
    }

    /// <inheritdoc />
    public async Task StopAsync()
    {
        HubConnection? connection;
        CancellationTokenSource? retryCts;
        lock (_gate)
        {
            // Set before the connection is taken, so the Closed handler that StopAsync triggers
            // sees it and does not start a retry.
            _stopping = true;
            connection = _connection;
            _connection = null;
            retryCts = _retryCts;
            _retryCts = null;
        }

        // Cancelled outside the lock; the retry loop leaves at its next awaited step.
        retryCts?.Cancel();
        retryCts?.Dispose();

        if (connection != null)
        {
            try
            {
                // A failure to stop is only logged; the connection is still disposed afterwards.
                await connection.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Stopping sync realtime channel failed");
            }

            await connection.DisposeAsync().ConfigureAwait(false);
        }

        // Raised even when nothing was connected, so subscribers always end in the disconnected
        // state.
        RaiseConnectionState(false);
    }

    /// <summary>
    /// Builds the authenticated hub connection, constrained to the given
    /// transports. The caller attempts WebSockets first and deliberately
    /// constructs a fresh connection for the SSE/LP fallback rather than trying
    /// to switch transports on a dead connection.
    /// </summary>
    private HubConnection BuildConnection(SyncEndpoint endpoint, HttpTransportType transports)
    {
        var hubUri = new Uri(endpoint.BaseUrl, "/hubs/sync");

        var connection = new HubConnectionBuilder()
            .WithUrl(hubUri, options =>
            {
                // The API key is sent as the access token on every transport; SSE and Long Polling
                // send it on each request.
                options.AccessTokenProvider = () => Task.FromResult<string?>(endpoint.ApiKey);
                options.Transports = transports;
            })
            // Tighter backoff than SignalR's default (0s, 2s, 10s, 30s): presence
            // and realtime sync matter more than keeping reconnect traffic tiny.
            .WithAutomaticReconnect(_automaticReconnectDelays.ToArray())
            .Build();

        // The method name must match what the server hub sends; a mismatch fails silently and only
        // polling keeps working.
        connection.On<SyncChangedNotification>("SyncChanged", changed =>
        {
            try
            {
                Changed?.Invoke(this, changed);
            }
            catch (Exception ex)
            {
                // A broken subscriber must not surface inside the SignalR callback.
                _logger.LogDebug(ex, "Sync notification subscriber failed");
            }
        });

        // The connected flag has to follow the socket, or the indicator reports
        // "live" for a connection that is currently reconnecting.
        connection.Reconnecting += error =>
        {
            _logger.LogInformation("Sync realtime channel reconnecting");
            RaiseConnectionState(false);
            return Task.CompletedTask;
        };

        connection.Reconnected += _ =>
        {
            RaiseConnected();
            return Task.CompletedTask;
        };

        connection.Closed += error =>
        {
            // Read without _gate; Stop sets it before stopping the connection, so Closed after a
            // Stop is ignored.
            if (!_stopping)
            {
                _logger.LogInformation(
                    "Sync realtime channel disconnected — falling back to polling ({Reason})",
                    error?.GetType().Name ?? "closed");
                RaiseConnectionState(false);
                // Reached once SignalR's automatic reconnect has used up its delays or the
                // connection closed with an error.
                StartOuterRetry();
            }
            return Task.CompletedTask;
        };

        return connection;
    }

    /// <summary>
    /// Outer retry for failures SignalR's own reconnect gives up on: the server
    /// unreachable at startup, the connection dropped, or the API key rotated.
    /// Runs until connected or stopped, doubling the delay up to the configured
    /// maximum — the polling loop, not this, is what keeps data moving in the
    /// meantime.
    /// </summary>
    private void StartOuterRetry()
    {
        lock (_gate)
        {
            // A loop that is still running is left alone; a null _retryCts means Stop has run, or
            // Start never has.
            if (_stopping || (_retryTask != null && !_retryTask.IsCompleted) || _retryCts == null)
            {
                return;
            }

            // Started inside the lock; RetryAsync first awaits a positive delay, so it does not
            // re-enter _gate on this thread.
            _retryTask = RetryAsync(_retryCts.Token);
        }
    }

    private async Task RetryAsync(CancellationToken ct)
    {
        var delay = _initialOuterRetry;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The first attempt waits the full initial delay, because the failure that started
                // the loop has just happened.
                await Task.Delay(delay, ct).ConfigureAwait(false);

                var resolved = await _resolver.ResolveAsync().ConfigureAwait(false);
                // The delay does not double while signed out, so sign-in is noticed within one
                // current delay.
                if (resolved == null)
                {
                    // Still signed out — keep checking at the current delay.
                    continue;
                }

                // A 401 is not singled out here; it just doubles the delay, so a rotated key is
                // picked up on the next resolve.
                await ConnectAsync(resolved, ct).ConfigureAwait(false);
                RaiseConnected();
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Sync realtime channel reconnecting ({Reason})", ex.GetType().Name);
                // Ticks are compared before the minimum is taken, so the doubling stops at the cap
                // and never grows without bound.
                delay = TimeSpan.FromTicks(Math.Min(_maximumOuterRetry.Ticks, delay.Ticks * 2));
            }
        }
    }

    private void RaiseConnected()
    {
        var transport = Transport;
        // Compared against the exact string ConnectAsync writes; any other value counts as the
        // fallback transports.
        if (transport == "WebSockets")
        {
            _logger.LogInformation("Sync realtime channel connected (transport={Transport})", transport);
        }
        else
        {
            // Connected over Server-Sent Events / Long Polling: a working state,
            // but logged distinctly so a refused WebSocket upgrade is visible.
            _logger.LogInformation(
                "Sync realtime channel connected (transport={Transport}) — WebSocket upgrade was refused; check the nginx /hubs/ upgrade block and Cloudflare WebSockets", transport);
        }

        RaiseConnectionState(true);
    }

    private void RaiseConnectionState(bool connected)
    {
        try
        {
            // Called from SignalR callbacks and the retry task as well as the caller, so
            // subscribers may run on any thread.
            ConnectionStateChanged?.Invoke(this, connected);
        }
        catch (Exception ex)
        {
            // A broken subscriber must not surface inside the SignalR callback.
            _logger.LogDebug(ex, "Sync channel state subscriber failed");
        }
    }

    /// <summary>
    /// A 401 means the platform API key is wrong or revoked. Hammering the
    /// hub cannot fix that, so the retry loop is not started.
    /// </summary>
    private static bool IsUnauthorized(Exception ex)
    {
        // Negotiation failures surface as HttpRequestException, directly or wrapped, with the
        // status code set.
        if (ex is HttpRequestException httpRequestException &&
            httpRequestException.StatusCode == HttpStatusCode.Unauthorized)
        {
            return true;
        }

        if (ex.InnerException is HttpRequestException inner &&
            inner.StatusCode == HttpStatusCode.Unauthorized)
        {
            return true;
        }

        // Last-resort text match on "401" for exceptions that carry no status code.
        return ex.Message.Contains("401", StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }
}
