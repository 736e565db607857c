/*
 * Verification result holding a success flag, optional message, and optional data whose only field
 * is a nullable tier.
 */
namespace BrasaVik.Shared.Api;

public sealed record VerifyReceiptResponse(
    bool Success,
    string? Message,
    VerifyReceiptData? Data);

public sealed record VerifyReceiptData(string? Tier);
