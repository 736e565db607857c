/*
 * Immutable positional records carrying data for streamed text-response events, checkout requests
 * and replies, and subscription status; they hold no logic.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

// ── OpenAI Responses API SSE Event Types ──────────────────────────

namespace BrasaVik.Shared.Api;

/// <summary>
/// Text may be null, so a done event can arrive without final text.
/// </summary>
public sealed record ResponseOutputTextDone(
    string Type,
    string? Text
);

/// <summary>response.completed event payload — contains usage tokens.</summary>
public sealed record ResponseCompletedPayload(
    string? Type,
    ResponseCompletedData? Response
);

/// <summary>
/// Id and Usage are both nullable, so readers of usage tokens must handle their absence.
/// </summary>
public sealed record ResponseCompletedData(
    string? Id,
    ResponseUsage? Usage
);

// ── Checkout contract types (OP-007) ─────────────────────────────

public sealed record CreateCheckoutRequest(
    string SuccessUrl,
    string CancelUrl,
    string? CountryCode = null,
    string? BillingPeriod = null
);

/// <summary>
/// The allowed country list is non-nullable, while the suggested code and its source may be null.
/// </summary>
public sealed record CheckoutContextResponse(
    string? SuggestedCountryCode,
    string? CountrySource,
    IReadOnlyList<string> AllowedCountryCodes,
    bool RoutingEnabled,
    string? PolicyVersion
);

public sealed record CheckoutResponse(string CheckoutUrl);
public sealed record PortalResponse(string PortalUrl);

// ── Subscription management types (OP-008) ───────────────────────

public sealed record CancelSubscriptionResponse(SubscriptionInfo? Subscription);

/// <summary>
/// Every member is nullable, so a status reply may omit any detail.
/// </summary>
public sealed record SubscriptionStatusResponse(
    string? Tier,
    string? Source,
    TrialStatusInfo? TrialStatus,
    SubscriptionInfo? Subscription
);
