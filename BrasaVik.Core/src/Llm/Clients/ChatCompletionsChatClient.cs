using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Llm.Clients;

/// <summary>
/// Chat client for custom OpenAI-compatible providers: POST <c>{ApiBaseUrl}/chat/completions</c>.
/// </summary>
public sealed class ChatCompletionsChatClient : ILlmChatClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ChatCompletionsChatClient> _logger;

    public ChatCompletionsChatClient(IHttpClientFactory httpClientFactory, ILogger<ChatCompletionsChatClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<string> CompleteAsync(string systemPrompt, string userMessage, ResolvedModelConfig model, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Chat completions request to {Provider}/{Model}", model.ProviderName, model.ModelApiId);
        // A null result leaves the temperature out of the body, and the provider's default
        // applies.
        var temperature = RefinementTemperature.ClampForRewrite(model.Temperature);
        var body = new Dictionary<string, object>
        {
            ["model"] = model.ModelApiId,
            ["messages"] = new[] { new { role = "system", content = systemPrompt }, new { role = "user", content = userMessage } }
        };
        if (temperature is not null) body["temperature"] = temperature.Value;

        // Trimming avoids a double slash. A base ending in "/v1/" still yields
        // ".../v1/chat/completions".
        using var request = new HttpRequestMessage(HttpMethod.Post, model.ApiBaseUrl.TrimEnd('/') + "/chat/completions")
        {
            Content = JsonContent.Create(body)
        };
        // No Authorization header is sent when the key is null or empty.
        if (!string.IsNullOrEmpty(model.ApiKey)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", model.ApiKey);
        var http = _httpClientFactory.CreateClient();
        // The timeout applies only to this client instance. Zero or negative keeps HttpClient's
        // default.
        if (model.TimeoutSeconds > 0) http.Timeout = TimeSpan.FromSeconds(model.TimeoutSeconds);
        using var response = await http.SendAsync(request, cancellationToken);
        // Any non-2xx status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        using var doc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
        // Only the first choice is read. Null content returns an empty string, and a missing
        // property throws.
        return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
    }
}
