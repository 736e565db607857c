/*
 * Immutable records for a responses-style API exchange: a request, a response with output content
 * and token usage, streamed text deltas, and usage events.
 */
namespace BrasaVik.Shared.Api;

using System.Text.Json.Serialization;

public sealed record UsageEvent(string EventType, string UserId, double Quantity, DateTime Timestamp, Dictionary<string, string> Metadata);

/// <summary>
/// Only MaxOutputTokens carries an explicit JSON name; the other parameters serialize under
/// whatever naming policy the serializer options set.
/// </summary>
public sealed record ResponsesApiRequest(string Model, string Input, string Instructions, bool Stream = false, string? Provider = null, [property: JsonPropertyName("max_output_tokens")] int? MaxOutputTokens = null);

public sealed record ResponsesApiResponse(string Id, string Model, List<ResponseOutput> Output, ResponseUsage Usage);

public sealed record ResponseOutput(string Type, string Role, List<ResponseContent> Content);

public sealed record ResponseContent(string Type, string Text);

/// <summary>
/// Token counts map to snake_case JSON names.
/// </summary>
public sealed record ResponseUsage([property: JsonPropertyName("input_tokens")] int InputTokens, [property: JsonPropertyName("output_tokens")] int OutputTokens, [property: JsonPropertyName("total_tokens")] int TotalTokens);

public sealed record ResponseOutputTextDelta(string Type, string Delta);
