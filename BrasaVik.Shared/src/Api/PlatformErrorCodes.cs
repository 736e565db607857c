/*
 * Holds the fixed strings that identify platform error conditions, grouped by feature area, so
 * code that builds error responses and code that reads them use one spelling. Because every member
 * is const, the compiler copies each value into any assembly that uses it, so a changed value only
 * reaches a caller after that caller is rebuilt.
 */
namespace BrasaVik.Shared.Api;

/// <summary>
/// Centralised string constants for every machine-readable platform error code.
/// Import this alongside PlatformErrorResponse to avoid scattering raw string literals.
/// </summary>
public static class PlatformErrorCodes
{
    // Auth
    public const string InvalidCredentials = "invalid_credentials";
    /// <summary>
    /// Auth codes are lowercase snake case, and matching on a string is exact, so a caller must
    /// compare against these values exactly as written.
    /// </summary>
    public const string TokenExpired = "token_expired";
    public const string TokenInvalid = "token_invalid";
    public const string AccountLocked = "account_locked";
    public const string EmailAlreadyExists = "email_already_exists";
    public const string CodeExpired = "code_expired";
    public const string CodeAlreadyUsed = "code_already_used";
    public const string CodeInvalid = "code_invalid";
    public const string InvalidRedirectUri = "invalid_redirect_uri";

    // Entitlement
    public const string InsufficientTier = "insufficient_tier";

    // API Key
    public const string ApiKeyInvalid = "api_key_invalid";
    public const string ApiKeyRevoked = "api_key_revoked";

    // Quota / Rate Limiting
    public const string RateLimitExceeded = "rate_limit_exceeded";
    /// <summary>
    /// Each quota-related condition has its own code instead of sharing RateLimitExceeded, so the
    /// string alone tells a client which limit applied.
    /// </summary>
    public const string UsageQuotaExceeded = "usage_quota_exceeded";
    public const string TrialExpired = "trial_expired";
    public const string RefinementQuotaExceeded = "refinement_quota_exceeded";
    public const string InsufficientCredits = "insufficient_credits";
    public const string AccountSuspended = "account_suspended";

    // Model Catalog
    public const string ModelNotFound = "model_not_found";
    public const string ModelRetired = "model_retired";
    public const string TierUpgradeRequired = "tier_upgrade_required";

    // Billing
    public const string SubscriptionNotFound = "SUBSCRIPTION_NOT_FOUND";
    /// <summary>
    /// Billing codes, like the Sync group below, are upper snake case, unlike the other groups, so
    /// a case-sensitive comparison against a lowercase form will not match them.
    /// </summary>
    public const string SubscriptionCancellationUnavailable = "SUBSCRIPTION_CANCELLATION_UNAVAILABLE";
    public const string StripeError = "STRIPE_ERROR";
    public const string InvalidReceipt = "INVALID_RECEIPT";
    public const string ReceiptVerificationNotImplemented = "RECEIPT_VERIFICATION_NOT_IMPLEMENTED";

    // Sync
    public const string VersionConflict = "VERSION_CONFLICT";
    public const string WorkspaceNotFound = "WORKSPACE_NOT_FOUND";
    public const string WorkspaceEntryNotFound = "WORKSPACE_ENTRY_NOT_FOUND";
    public const string SettingsNotFound = "SETTINGS_NOT_FOUND";
    public const string SettingsEncrypted = "SETTINGS_ENCRYPTED";
    public const string ContentEncrypted = "CONTENT_ENCRYPTED";

    // Wake Word Builds
    public const string WakeWordBuildRateLimited = "wakeword_build_rate_limited";
    /// <summary>
    /// Wake word build codes share the wakeword_build_ prefix, which keeps the build-specific rate
    /// limit distinct from the general RateLimitExceeded value.
    /// </summary>
    public const string WakeWordBuildInvalidName = "wakeword_build_invalid_name";
    public const string WakeWordBuildNotFound = "wakeword_build_not_found";
    public const string WakeWordBuildFailed = "wakeword_build_failed";
    public const string WakeWordBuildInProgress = "wakeword_build_in_progress";
    public const string WakeWordBuildProRequired = "wakeword_build_pro_required";

    // Diagnostics
    public const string DiagnosticsRateLimited = "diagnostics_rate_limited";

    // Validation
    public const string ValidationFailed = "validation_failed";

    // Request errors
    public const string InvalidRequestBody = "invalid_request_body";
    public const string UploadTimeout = "upload_timeout";

    // Server errors
    public const string InternalError = "internal_error";
    public const string ServiceUnavailable = "service_unavailable";
}
