namespace BrasaVik.Shared.Sync;

/// <summary>
/// One entity change on the cloud sync wire. <see cref="Payload"/> is the entity JSON the outbox holds,
/// or an <c>E1$</c> envelope when <see cref="Encrypted"/>; <see cref="Version"/> is the server's cursor
/// position (0 on push).
/// </summary>
public sealed record SyncChange(
    string EntityType, string EntityId, string ChangeType, string? Payload, DateTime UpdatedAtUtc,
    bool Encrypted = false, string? OriginDeviceId = null, long Version = 0);

/// <summary>Body of <c>POST api/v1/sync/push</c>; <see cref="Conversion"/> tags a privacy conversion batch.</summary>
public sealed record SyncPushRequest(IReadOnlyList<SyncChange> Changes, string? Conversion = null);

/// <summary>Per-change push result, in request order. <see cref="Status"/> is one of <see cref="SyncPushStatus"/>.</summary>
public sealed record SyncPushResult(string Status, string? Reason = null, long Version = 0);

public sealed record SyncPushResponse(IReadOnlyList<SyncPushResult> Results);

/// <summary>Body of <c>GET api/v1/sync/pull?since=&amp;limit=</c>: changes after <c>since</c> in version order.</summary>
public sealed record SyncPullResponse(IReadOnlyList<SyncChange> Changes, long Cursor, bool HasMore);

public static class SyncPushStatus
{
    public const string Accepted = "accepted";
    public const string Superseded = "superseded";
    public const string Rejected = "rejected";
}
