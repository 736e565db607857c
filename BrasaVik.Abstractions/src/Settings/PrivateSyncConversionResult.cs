namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Result of converting to or from private sync, with the number of changes still to send
/// and optional detail.
/// </summary>
public sealed record PrivateSyncConversionResult(PrivateSyncConversionOutcome Outcome, int Remaining = 0, string? Message = null);
