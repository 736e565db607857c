/*
 * Carries the account profile and a PKCE authorization-code flow: a credential or SSO sign-in
 * returns a code tied to its challenge, state and redirect URI, which the client then exchanges
 * using the verifier.
 */
using System.ComponentModel.DataAnnotations;

namespace BrasaVik.Shared.Api;

public sealed record UserProfileResponse(
    string UserId,
    string Email,
    string DisplayName,
    string Tier,
    DateTime CreatedAt);

/// <summary>
/// SsoProvider, SsoCode and ClientHint carry no Required attribute, so validation accepts them
/// empty.
/// </summary>
public sealed record IssueCodeRequest(
    [Required, EmailAddress] string Email,
    [Required, MinLength(6)] string Password,
    string SsoProvider,
    string SsoCode,
    [Required] string CodeChallenge,
    [Required] string CodeChallengeMethod,
    [Required] string RedirectUri,
    [Required] string State,
    string ClientHint);

public sealed record IssueCodeResponse(
    string AuthorizationCode,
    string State,
    string RedirectUri,
    int ExpiresIn);

public sealed record ExchangeCodeRequest(
    [Required] string Code,
    [Required] string CodeVerifier,
    [Required] string RedirectUri);
