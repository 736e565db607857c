namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Normal sync failure (encryption, network refusal) is NOT an outcome here — it returns
/// <see cref="Ran"/> and lands in <see cref="SyncStatusSnapshot.LastError"/> via the same path
/// the schedule uses. Only an infrastructure failure ForceSyncAllAsync itself could not
/// recover from reports <see cref="Failed"/>.
/// </summary>
public enum ForceSyncOutcome
{
    Ran,
    NotRunning,
    Failed
}
