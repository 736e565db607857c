/*
 * A full cycle, a push-only cycle, or a targeted pull.
 */
namespace BrasaVik.Abstractions.Settings;

/// <summary>Controller cycle classification.</summary>
public enum SyncCycleKind
{
    Full,
    PushOnly,
    PullTargeted,
}
