using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Shared.Api;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Llm.Clients;

/// <summary>
/// Chat client for the platform's built-in models: one request to its Responses endpoint
/// (<c>{ApiBaseUrl}/responses</c>) on the "BrasaVikPlatform" HTTP client.
/// </summary>
public sealed class ResponsesApiChatClient : ILlmChatClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ResponsesApiChatClient> _logger;

    public ResponsesApiChatClient(IHttpClientFactory httpClientFactory, ILogger<ResponsesApiChatClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public Task<string> CompleteAsync(string systemPrompt, string userMessage, ResolvedModelConfig model, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Responses API request to {Model}", model.ModelApiId);
        // No output-token limit and no streaming for plain completions.
        return SendAsync(_httpClientFactory.CreateClient("BrasaVikPlatform"), model, systemPrompt, userMessage, null, null, cancellationToken);
    }

    /// <summary>
    /// Posts a <see cref="ResponsesApiRequest"/>. With <paramref name="onToken"/> the request streams
    /// and the callback gets the whole text so far after each <c>response.output_text.delta</c>.
    /// A 429 becomes <see cref="PlatformQuotaExceededException"/>; other failures throw
    /// <see cref="HttpRequestException"/>.
    /// </summary>
    internal static async Task<string> SendAsync(HttpClient http, ResolvedModelConfig model, string instructions, string input,
        int? maxOutputTokens, Action<string>? onToken, CancellationToken ct)
    {
        var body = new ResponsesApiRequest(model.ModelApiId, input, instructions, onToken is not null, model.UpstreamProvider, maxOutputTokens);
        using var request = new HttpRequestMessage(HttpMethod.Post, model.ApiBaseUrl.TrimEnd('/') + "/responses")
        {
            Content = JsonContent.Create(body, options: Json)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", model.ApiKey);
        // Reading only the headers lets the streaming loop start before the body ends. The status
        // is still checked before any body is consumed.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // This check must come before EnsureSuccessStatusCode, or a 429 would surface as a plain
        // HttpRequestException.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            var details = await response.Content.ReadAsStringAsync(ct);
            throw new PlatformQuotaExceededException(PlatformQuotaExceededException.ParseErrorCode(details),
                PlatformQuotaExceededException.ParseRetryAfter(response), details);
        }
        response.EnsureSuccessStatusCode();

        if (onToken is null)
        {
            var result = await response.Content.ReadFromJsonAsync<ResponsesApiResponse>(Json, ct);
            // Joins every output_text part across all output items in order. Items without content
            // are skipped, and a null response yields an empty string.
            return string.Concat(result?.Output.Where(o => o.Content is not null).SelectMany(o => o.Content)
                .Where(c => c.Type == "output_text").Select(c => c.Text) ?? []);
        }

        var text = new StringBuilder();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            // Only server-sent "data:" lines carry payloads; event names and blank separators are
            // skipped.
            if (!line.StartsWith("data:")) continue;
            // "data:" is five characters, so "data: {...}" becomes "{...}".
            var data = line[5..].Trim();
            if (data == "[DONE]") break;
            var delta = JsonSerializer.Deserialize<ResponseOutputTextDelta>(data, Json);
            // Event types other than text deltas, and empty deltas, are ignored. Malformed JSON
            // throws JsonException.
            if (delta?.Type != "response.output_text.delta" || string.IsNullOrEmpty(delta.Delta)) continue;
            // The callback gets the running total: deltas "Hel", "lo" give "Hel", then "Hello".
            onToken(text.Append(delta.Delta).ToString());
        }
        return text.ToString();
    }
}
