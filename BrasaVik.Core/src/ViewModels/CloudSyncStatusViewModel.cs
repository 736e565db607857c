using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Core.ViewModels;

/// <summary>
/// Settings → Account card's cloud-sync status pill. Bound to an
/// <see cref="ICloudSyncController"/>: exposes the pill color flags, one-line status text,
/// the relative last-success time ("Last synced 2h ago"), and a detail label with the held
/// count + detailed error.
///
/// <para>Status samples are marshalled onto the UI thread through <c>dispatch</c>, which
/// defaults to direct invocation; the clock is injectable so "synced Nm ago" is
/// deterministic under test.</para>
/// </summary>
public sealed class CloudSyncStatusViewModel : ObservableObject, IDisposable
{
    public const int FreshnessCycles = 2;

    /// <summary>
    /// How long after a successful sync the "Synced" state stays visibly fresh. Once this
    /// window elapses with no further success the pill downgrades from green <c>Synced</c>
    /// to amber <c>Pending</c>, and re-lights as soon as the next success arrives.
    /// </summary>
    public static readonly TimeSpan SyncedFreshnessWindow = TimeSpan.FromMinutes(10);

    private readonly ICloudSyncController _controller;
    private readonly ILocalizationService _loc;
    private readonly IPrivateSyncCoordinator? _conversion;
    private readonly Action<Action> _dispatch;
    private readonly Func<DateTime> _utcNow;
    private SyncStatusSnapshot _snapshot;
    private SyncConversionDirection _conversionDirection;
    private bool _disposed;

    /// <param name="dispatch">
    /// Marshals <c>OnStatusChanged</c>'s work onto the UI thread so property notifications fire
    /// there. The default invokes directly (fine for tests).
    /// </param>
    /// <param name="utcNow">Injectable clock — <c>null</c> keeps UTC, tests can pin it.</param>
    /// <param name="conversion">
    /// Optional Private Sync conversion seam. When supplied, its <c>PendingDirection</c> drives
    /// the conversion status copy; when <c>null</c> those states simply never occur. The explicit
    /// <c>Dispose()</c> unsubscribes the conversion event.
    /// </param>
    public CloudSyncStatusViewModel(
        ICloudSyncController controller,
        ILocalizationService loc,
        Action<Action>? dispatch = null,
        Func<DateTime>? utcNow = null,
        IPrivateSyncCoordinator? conversion = null)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _loc = loc ?? throw new ArgumentNullException(nameof(loc));
        _dispatch = dispatch ?? (a => a());
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // The current status is read here so the properties are correct before the first
        // StatusChanged event arrives.
        _snapshot = controller.Status;
        _conversion = conversion;
        if (_conversion is not null)
        {
            // The direction is seeded before subscribing, so a later event can only overwrite it
            // with a newer value.
            _conversionDirection = _conversion.PendingDirection;
            _conversion.PendingDirectionChanged += OnConversionChanged;
        }
        // This subscription is removed in Dispose. Without that, the controller keeps this view
        // model alive and keeps dispatching to it.
        _controller.StatusChanged += OnStatusChanged;
    }

    // ---- pill color (single Ellipse, three flags; gray = neither amber nor green nor red) -----

    public bool IsPillGreen => IsFreshSynced && !IsConverting;

    /// <summary>
    /// Amber covers conversions, <c>Initializing</c>, <c>Paused</c>, <c>Linking</c>,
    /// and <c>Active</c> with a stale timestamp.
    /// </summary>
    public bool IsPillAmber => IsConverting
        || _snapshot.State is CloudSyncState.Initializing or CloudSyncState.Paused or CloudSyncState.Linking
        || (_snapshot.State == CloudSyncState.Active && !IsFreshSynced);

    /// <summary>
    /// Red does not consider conversion, so during a conversion red and amber can both be true at
    /// once.
    /// </summary>
    public bool IsPillRed => _snapshot.State is CloudSyncState.AuthExpired or CloudSyncState.ServerUnreachable;

    /// <summary>
    /// Gray is only for Disabled. Any state not covered by the other pill checks (for example
    /// unknown values) leaves every flag false.
    /// </summary>
    public bool IsPillGray => _snapshot.State == CloudSyncState.Disabled && !IsConverting;

    /// <summary>
    /// The sync token was revoked — the card shows a distinct, actionable error rather than
    /// the generic server-unreachable copy.
    /// </summary>
    public bool IsAuthExpired => _snapshot.State == CloudSyncState.AuthExpired;

    public bool IsConvertingToPrivate => _conversionDirection == SyncConversionDirection.ToPrivate;

    public bool IsConvertingToStandard => _conversionDirection == SyncConversionDirection.ToStandard;

    public bool IsConverting => IsConvertingToPrivate || IsConvertingToStandard;

    /// <summary>Paused Private Sync account whose local key is missing — re-link needed.</summary>
    public bool IsRecoveryKeyRequired =>
        !IsConverting
            && _snapshot.State == CloudSyncState.Paused
            && _snapshot.PrivacyMode == SyncPrivacyMode.Private;

    /// <summary>Paused account whose privacy mode is not known.</summary>
    public bool IsPrivacyModeIndeterminate =>
        !IsConverting
            && _snapshot.State == CloudSyncState.Paused
            && _snapshot.PrivacyMode == SyncPrivacyMode.Unknown;

    /// <summary>One-line status, localized.</summary>
    public string StatusText
    {
        // Conversion takes precedence over every sync state, so a conversion in progress hides
        // Active, Paused and the other states.
        get
        {
            if (IsConvertingToPrivate)
                return _loc.GetString("settings.account.sync.state.encrypting");

            if (IsConvertingToStandard)
                return _loc.GetString("settings.account.sync.state.decrypting");

            switch (_snapshot.State)
            {
                case CloudSyncState.Disabled:
                    return _loc.GetString("settings.account.sync.state.off");
                case CloudSyncState.Initializing:
                    return _loc.GetString("settings.account.sync.state.syncing");
                case CloudSyncState.Active:
                    return IsFreshSynced
                        ? _loc.GetString("settings.account.synced")
                        : _loc.GetString("settings.account.sync.state.pending");
                case CloudSyncState.Paused:
                    return IsRecoveryKeyRequired
                        ? _loc.GetString("settings.account.sync.state.locked")
                        : _loc.GetString("settings.account.sync.state.paused");
                case CloudSyncState.Linking:
                    return _loc.GetString("settings.account.sync.state.linking");
                case CloudSyncState.AuthExpired:
                    return _loc.GetString("settings.account.sync.state.signInRequired");
                // ServerUnreachable and any state not listed above read as failing.
                default:
                    return _loc.GetString("settings.account.sync.state.failing");
            }
        }
    }

    /// <summary>"Last synced 2h ago", or "Not yet synced" before the first success.</summary>
    public string LastSuccessText => _snapshot.LastSuccessUtc is { } t
        ? _loc.GetString("settings.account.sync.lastSuccess", FormatTimeAgo(t))
        : _loc.GetString("settings.account.sync.neverSynced");

    /// <summary>Secondary label: last-success time plus held detail (+ error on failures).</summary>
    public string DetailText
    {
        get
        {
            // The last-success line is always first. Every later line is conditional, so the text
            // is never empty.
            var lines = new List<string> { LastSuccessText };
            if (IsAuthExpired)
                lines.Add(_loc.GetString("settings.account.sync.authExpired"));
            if (IsConvertingToPrivate)
                lines.Add(_loc.GetString("settings.account.sync.convertingToPrivateHint"));
            if (IsConvertingToStandard)
                lines.Add(_loc.GetString("settings.account.sync.convertingToStandardHint"));
            if (IsRecoveryKeyRequired)
                lines.Add(_loc.GetString("settings.account.sync.recoveryKeyRequiredHint"));
            if (IsPrivacyModeIndeterminate)
                lines.Add(_loc.GetString("settings.account.sync.modeIndeterminateHint"));
            if (_snapshot.State == CloudSyncState.Linking)
                lines.Add(_loc.GetString("settings.account.sync.linkingHint"));
            // Each counter adds a line only when it is positive. Zero or negative counts add
            // nothing.
            if (_snapshot.EncryptionPendingChanges > 0)
                lines.Add(_loc.GetString("settings.account.sync.detail.held", _snapshot.EncryptionPendingChanges));
            if (_snapshot.SupersededChanges > 0)
                lines.Add(_loc.GetString("settings.account.sync.detail.superseded", _snapshot.SupersededChanges));
            if (_snapshot.RejectedChanges > 0)
                lines.Add(_loc.GetString("settings.account.sync.detail.rejected", _snapshot.RejectedChanges));
            if (_snapshot.QuarantinedChanges > 0)
                lines.Add(_loc.GetString("settings.account.sync.detail.quarantined", _snapshot.QuarantinedChanges));
            if (_snapshot.UndecryptableChanges > 0)
                lines.Add(_loc.GetString("settings.account.sync.detail.undecryptable", _snapshot.UndecryptableChanges));
            if (_snapshot.DestroyedOnIdentitySwitchChanges > 0)
                lines.Add(_loc.GetString("settings.account.sync.detail.identitySwitch", _snapshot.DestroyedOnIdentitySwitchChanges));

            // Per-entity detail when present: workspace names make rejections actionable.
            AppendEntityIssueLines(lines);

            // The raw error message is shown only for ServerUnreachable. Other states with an
            // error message do not display it.
            if (_snapshot.State == CloudSyncState.ServerUnreachable
                && !string.IsNullOrEmpty(_snapshot.LastErrorMessage))
            {
                lines.Add(_snapshot.LastErrorMessage);
            }
            return string.Join(Environment.NewLine, lines);
        }
    }

    private void AppendEntityIssueLines(List<string> lines)
    {
        foreach (var rejected in _snapshot.RejectedDetails)
        {
            // Only workspace rejections whose reason parses as field_too_long:name:N get a rename
            // hint. For example, "field_too_long:name:64" yields limit 64.
            if (string.Equals(rejected.EntityType, "workspace", StringComparison.OrdinalIgnoreCase)
                && TryParseNameTooLong(rejected.Reason, out var limit))
            {
                // Falls back to the entity id when the workspace name is unknown.
                lines.Add(_loc.GetString(
                    "settings.account.sync.detail.renameWorkspace",
                    rejected.WorkspaceName ?? rejected.EntityId,
                    limit));
            }
        }

        // Orphaned workspace_entry quarantine cascade: roll up per workspace.
        foreach (var group in _snapshot.QuarantinedDetails
                     .Where(q => q.ParentWorkspaceId is not null
                                 && string.Equals(q.EntityType, "workspace_entry", StringComparison.OrdinalIgnoreCase))
                     .GroupBy(q => q.ParentWorkspaceId!, StringComparer.OrdinalIgnoreCase))
        {
            // The name comes from the first quarantined entry that has one, then from a rejected
            // entry with the same id, then from the raw parent id.
            var name = group.Select(q => q.WorkspaceName).FirstOrDefault(n => n is not null)
                       ?? _snapshot.RejectedDetails.FirstOrDefault(r =>
                           string.Equals(r.EntityId, group.Key, StringComparison.OrdinalIgnoreCase))?.WorkspaceName
                       ?? group.Key;
            lines.Add(_loc.GetString(
                "settings.account.sync.detail.orphanEntries",
                group.Count(),
                name));
        }
    }

    /// <summary>
    /// The reason is split on ':' and needs at least three parts. Any extra parts after the limit
    /// are ignored.
    /// </summary>
    private static bool TryParseNameTooLong(string reason, out int limit)
    {
        limit = 0;
        // A null reason would throw here, so reasons are expected to be non-null.
        var parts = reason.Split(':');
        return parts.Length >= 3
               && string.Equals(parts[0], "field_too_long", StringComparison.OrdinalIgnoreCase)
               && string.Equals(parts[1], "name", StringComparison.OrdinalIgnoreCase)
               && int.TryParse(parts[2], out limit);
    }

    private static bool TryParseFieldTooLong(string reason, out string field, out int limit)
    {
        field = string.Empty;
        limit = 0;
        var parts = reason.Split(':');
        if (parts.Length < 3
            || !string.Equals(parts[0], "field_too_long", StringComparison.OrdinalIgnoreCase)
            || !int.TryParse(parts[2], out limit))
        {
            return false;
        }

        field = parts[1];
        return true;
    }

    /// <summary>
    /// The event may arrive on a background thread. Dispatching keeps snapshot writes and property
    /// notifications on the UI thread.
    /// </summary>
    private void OnStatusChanged(object? sender, SyncStatusSnapshot snapshot)
        => _dispatch(() => Apply(snapshot));

    private void OnConversionChanged(object? sender, SyncConversionDirection direction)
        => _dispatch(() => ApplyConversion(direction));

    private void Apply(SyncStatusSnapshot snapshot)
    {
        // A queued dispatch can run after Dispose. This check stops it from updating state or
        // raising events on a disposed instance.
        if (_disposed) return;
        _snapshot = snapshot;
        RaiseAll();
    }

    private void ApplyConversion(SyncConversionDirection direction)
    {
        if (_disposed) return;
        _conversionDirection = direction;
        RaiseAll();
    }

    /// <summary>
    /// Every property derives from _snapshot, _conversionDirection or the clock, so all of them are
    /// raised together after any change.
    /// </summary>
    private void RaiseAll()
    {
        OnPropertyChanged(nameof(IsPillGreen));
        OnPropertyChanged(nameof(IsPillAmber));
        OnPropertyChanged(nameof(IsPillRed));
        OnPropertyChanged(nameof(IsPillGray));
        OnPropertyChanged(nameof(IsAuthExpired));
        OnPropertyChanged(nameof(IsConvertingToPrivate));
        OnPropertyChanged(nameof(IsConvertingToStandard));
        OnPropertyChanged(nameof(IsConverting));
        OnPropertyChanged(nameof(IsRecoveryKeyRequired));
        OnPropertyChanged(nameof(IsPrivacyModeIndeterminate));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(LastSuccessText));
        OnPropertyChanged(nameof(DetailText));
    }

    // Active with a last success inside SyncedFreshnessWindow.
    private bool IsFreshSynced
        => _snapshot.State == CloudSyncState.Active
           && _snapshot.LastSuccessUtc is { } last
           && _utcNow() - last <= SyncedFreshnessWindow;

    /// <summary>"X min ago" relative time from whole minutes since <paramref name="utc"/>.</summary>
    private string FormatTimeAgo(DateTime utc)
    {
        // If the clock is behind utc, the delta is negative and falls into "just now".
        var delta = _utcNow() - utc;
        if (delta.TotalMinutes < 1)
            return _loc.GetString("time.justNow");
        if (delta.TotalMinutes < 60)
            return _loc.GetString("time.minutesAgo", (int)delta.TotalMinutes);
        if (delta.TotalHours < 24)
            return _loc.GetString("time.hoursAgo", (int)delta.TotalHours);

        // Anything 24 hours or older shows an absolute local date instead, for example a time 30
        // hours ago.
        return utc.ToLocalTime().ToString("MMM dd, HH:mm");
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting the flag before unsubscribing makes repeated Dispose calls no-ops and discards
        // callbacks already in flight.
        _disposed = true;
        _controller.StatusChanged -= OnStatusChanged;
        if (_conversion is not null)
            _conversion.PendingDirectionChanged -= OnConversionChanged;
    }
}
