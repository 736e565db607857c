namespace BrasaVik.Abstractions.IntranetSync;

/// <summary>One piece of intranet sync activity ("push", "pull", "paired", ...) from a device.</summary>
public sealed class IntranetSyncEventArgs : EventArgs
{
    public string Action { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
}
