/*
 * Whether models stay loaded, unload automatically, or are managed by hand.
 */
namespace BrasaVik.Abstractions.Settings;

public enum ModelMemoryStrategy
{
    AlwaysLoaded,
    AutoUnload,
    Manual
}
