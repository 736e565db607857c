/*
 * Signup and login results share success, user id, API key, tier and error fields; login adds an
 * optional email and display name, both defaulting to null.
 */
namespace BrasaVik.Abstractions.Settings;

public record PlatformSignupResult(
    bool Success,
    string? UserId,
    string? ApiKey,
    string? Tier,
    string? ErrorMessage);

public record PlatformLoginResult(
    bool Success,
    string? UserId,
    string? ApiKey,
    string? Tier,
    string? ErrorMessage,
    string? Email = null,
    string? DisplayName = null);
