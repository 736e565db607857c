/*
 * Record of a contention count and timestamp text; LastTsUtc has no default, so it stays null
 * until set.
 */
namespace BrasaVik.Abstractions.Diagnostics;

public sealed record LockContentionInfo
{
    public int Count { get; init; }

    public string LastTsUtc { get; init; }
}
