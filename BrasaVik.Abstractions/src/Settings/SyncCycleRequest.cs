namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// A sync cycle orchestrator request.
/// </summary>
public sealed record SyncCycleRequest
{
    public required SyncCycleKind Kind { get; init; }

    /// <summary>
    /// True when a full reconciliation should run.
    /// </summary>
    public bool ForceFullReconciliation { get; init; }

    /// <summary>
    /// The local per-entity version map.
    /// </summary>
    public IReadOnlyDictionary<string, long> EntityVersions { get; init; } =
        new Dictionary<string, long>(StringComparer.Ordinal);

    /// <summary>
    /// The observable trigger of the cycle.
    /// </summary>
    public string Reason { get; init; } = "unspecified";

    /// <summary>
    /// Builds a Full cycle that leaves EntityVersions as an empty map; forced reconciliation stays
    /// off unless the caller asks for it.
    /// </summary>
    public static SyncCycleRequest Full(string reason, bool forceFullReconciliation = false) => new()
    {
        Kind = SyncCycleKind.Full,
        ForceFullReconciliation = forceFullReconciliation,
        Reason = reason
    };
}
