using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace BrasaVik.Core;

/// <summary>
/// Thrown when the BrasaVik platform returns 429 with an BrasaVik error code indicating the
/// user has hit a quota. Caller can prompt for upgrade / wait / etc.
///
/// The 429 response carries `Retry-After` and a body of
/// `{ "error": { "code": "..." } }` shape.
/// </summary>
public sealed class PlatformQuotaExceededException : HttpRequestException
{
    public string ErrorCode { get; }
    public int RetryAfterSeconds { get; }

    /// <summary>
    /// Status is fixed to 429 so handlers checking HttpRequestException.StatusCode still match.
    /// </summary>
    public PlatformQuotaExceededException(string errorCode, int retryAfterSeconds, string details)
        : base(details, inner: null, HttpStatusCode.TooManyRequests)
    {
        ErrorCode = errorCode;
        RetryAfterSeconds = retryAfterSeconds;
    }

    /// <summary>
    /// Reads `Retry-After` from a 429 response, falling back to a 5-minute default.
    /// </summary>
    public static int ParseRetryAfter(HttpResponseMessage response)
    {
        var raw = response.Headers.RetryAfter?.Delta;
        // Prefer the typed delta form; it is clamped to at least 1 second so a zero or negative
        // value can never become an immediate retry.
        if (raw is { } delta) return Math.Max(1, (int)delta.TotalSeconds);
        // Fallback when the delta-seconds form is absent, e.g. an HTTP-date value or a raw header
        // the typed parser did not take; only a plain integer is accepted here.
        if (response.Headers.TryGetValues("Retry-After", out var vals))
            if (int.TryParse(vals.FirstOrDefault()?.Trim(), out var n))
                return Math.Max(1, n);
        // Reached when the header is missing or unparseable.
        return 300; // 5 min default
    }

    /// <summary>
    /// Extracts `error.code` from a 429 body. Returns "usage_quota_exceeded" as a defensive
    /// default when the body is unparseable, so the user still sees the upgrade prompt.
    /// </summary>
    public static string ParseErrorCode(string responseBody)
    {
        // Any failure (invalid JSON, missing "error" or "code", non-string code) falls through to
        // the same default code.
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            return doc.RootElement.GetProperty("error").GetProperty("code").GetString()
                   ?? "usage_quota_exceeded";
        }
        catch
        {
            return "usage_quota_exceeded";
        }
    }
}
