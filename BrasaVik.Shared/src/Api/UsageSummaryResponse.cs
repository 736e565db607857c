/*
 * Pairs used and limit counts for transcription seconds and refinement requests over one period.
 */
namespace BrasaVik.Shared.Api;

public sealed record UsageSummaryResponse(
    string UserId,
    string Tier,
    int TranscriptionSecondsUsed,
    int TranscriptionSecondsLimit,
    int RefinementRequestsUsed,
    int RefinementRequestsLimit,
    DateTime PeriodStart,
    DateTime PeriodEnd);
