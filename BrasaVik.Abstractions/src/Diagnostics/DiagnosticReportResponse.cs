/*
 * Positional record that pairs a report reference identifier with a retention period in days.
 */
namespace BrasaVik.Abstractions.Diagnostics;

public sealed record DiagnosticReportResponse(string ReferenceId, int RetentionDays);
