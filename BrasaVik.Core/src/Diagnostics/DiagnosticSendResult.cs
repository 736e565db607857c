namespace BrasaVik.Core.Diagnostics;

/// <summary>Outcome of sending a diagnostic report.</summary>
public sealed record DiagnosticSendResult(bool Ok, string? ReferenceId = null, string? ErrorMessage = null);
