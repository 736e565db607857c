using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Llm.Clients;

/// <summary>
/// Sends built-in (platform) models to the Responses client and every other provider to the
/// chat-completions client.
/// </summary>
public sealed class LlmChatClientRouter : ILlmChatClient
{
    private readonly ILlmChatClient _builtin;
    private readonly ILlmChatClient _external;
    private readonly ILogger<LlmChatClientRouter> _logger;

    public LlmChatClientRouter(ILlmChatClient builtin, ILlmChatClient external, ILogger<LlmChatClientRouter> logger)
    {
        _builtin = builtin;
        _external = external;
        _logger = logger;
    }

    public Task<string> CompleteAsync(string systemPrompt, string userMessage, ResolvedModelConfig model, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Chat routed to {Client} for {Provider}", model.IsBuiltIn ? "builtin" : "external", model.ProviderName);
        // Routing depends only on IsBuiltIn; both clients get the arguments unchanged. The two
        // constructor parameters share a type, so their order at registration decides which is
        // which.
        return (model.IsBuiltIn ? _builtin : _external).CompleteAsync(systemPrompt, userMessage, model, cancellationToken);
    }
}
