/*
 * Two error records share Code and Message and differ only in the type of Details.
 */
namespace BrasaVik.Shared.Api;

public sealed record PlatformErrorResponse(
    string Code,
    string Message,
    Dictionary<string, string[]>? Details);

public sealed record PlatformErrorDetailResponse(
    string Code,
    string Message,
    object? Details);
