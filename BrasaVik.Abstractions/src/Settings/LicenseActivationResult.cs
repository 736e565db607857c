/*
 * Reports whether a license activation succeeded, with an optional tier and error text.
 */
namespace BrasaVik.Abstractions.Settings;

public record LicenseActivationResult(
    bool Success,
    string? Tier,
    string? ErrorMessage);
