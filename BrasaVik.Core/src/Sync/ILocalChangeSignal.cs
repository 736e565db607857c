namespace BrasaVik.Core.Sync;

/// <summary>
/// Pure trigger only: raised after a successful local save. The subscriber snapshots at publish time,
/// never stores data, so a debounced publish always sends the latest settings, not a queued snapshot.
/// </summary>
public interface ILocalChangeSignal
{
    /// <summary>
    /// Carries no data; a subscriber reads the current settings when it publishes.
    /// </summary>
    event EventHandler? Changed;
    void Raise();
}
