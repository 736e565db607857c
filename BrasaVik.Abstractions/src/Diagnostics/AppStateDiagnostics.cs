/*
 * Immutable records that snapshot app state for diagnostics: feature toggles, the workspace count,
 * two permission states, and recent log and watchdog lines.
 */
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Abstractions.Diagnostics;

public sealed record AppStateDiagnostics
{
    /// <summary>
    /// Features defaults to a fresh instance and both lists default to empty arrays, so an
    /// initializer that omits them leaves no null members.
    /// </summary>
    public FeatureFlags Features { get; init; } = new();

    public int WorkspaceCount { get; init; }

    public PermissionStatus MicPermission { get; init; }

    public PermissionStatus AccessibilityPermission { get; init; }

    public IReadOnlyList<string> RecentLogs { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> WatchdogEvents { get; init; } = Array.Empty<string>();
}

public sealed record FeatureFlags
{
    public bool WakeWordEnabled { get; init; }

    public bool AiRefinementEnabled { get; init; }

    public bool NoiseFilterEnabled { get; init; }

    public string? CloudModelName { get; init; }
}

public sealed record DiagnosticHint(string Code);
