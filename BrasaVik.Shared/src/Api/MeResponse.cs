/*
 * Immutable record of one user's identity, tier and its source, admin and suspension flags,
 * timestamps and Usk state.
 */
namespace BrasaVik.Shared.Api;

public sealed record MeResponse(
    string Id,
    string Email,
    string? DisplayName,
    string Tier,
    string TierSource,
    string ClientType,
    bool IsAdmin,
    bool IsSuspended,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    bool HasEncryptedUsk,
    int UskVersion,
    string AuthMethod,
    string? Industry);
