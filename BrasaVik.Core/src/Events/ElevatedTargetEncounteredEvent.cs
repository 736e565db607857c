using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Core.Events;

/// <summary>
/// Published when our paste path targeted a window whose process runs at a higher
/// integrity level or as a different user than us (UAC-elevated admin console,
/// services.msc, Registry Editor, etc.).
/// </summary>
public sealed record ElevatedTargetEncounteredEvent(ForegroundInfo Target);
