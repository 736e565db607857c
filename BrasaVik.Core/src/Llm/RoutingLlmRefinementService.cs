/*
 * Picks one of two refinement services for each call and forwards the call to it unchanged. Each
 * public method first resolves a model config through the provider service, using the context's
 * override id or else the active text-processing model. It then passes the transcription, context,
 * token callback and cancellation token to the chosen service. Only a config flagged built-in goes
 * to the Responses API service; a null result or any other config goes to Semantic Kernel. No
 * routing result is kept, so every call resolves again.
 */
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Llm;

/// <summary>
/// Routes LLM refinement to either a direct OpenAI Responses API service (for built-in
/// providers with known OpenAI endpoints) or Semantic Kernel (for custom/local endpoints).
/// This gives built-in providers native OpenAI integration while preserving SK's flexibility
/// for custom OpenAI-compatible and local (Foundry/Ollama) endpoints.
/// </summary>
public sealed class RoutingLlmRefinementService : ILlmRefinementService
{
    private readonly IAiProviderService _aiProviderService;
    private readonly ResponsesApiRefinementService _responsesApiService;
    private readonly SemanticKernelRefinementService _semanticKernelService;
    private readonly ILogger<RoutingLlmRefinementService> _logger;

    public RoutingLlmRefinementService(
        IAiProviderService aiProviderService,
        ResponsesApiRefinementService responsesApiService,
        SemanticKernelRefinementService semanticKernelService,
        ILogger<RoutingLlmRefinementService> logger)
    {
        _aiProviderService = aiProviderService;
        _responsesApiService = responsesApiService;
        _semanticKernelService = semanticKernelService;
        _logger = logger;
    }

    public async Task<RefinementResult> RefineAsync(
        string rawTranscription,
        RefinementContext context,
        CancellationToken cancellationToken = default)
    {
        // The routing choice is made before each call and is not cached here.
        var service = await ResolveServiceAsync(context.OverrideModelId);
        return await service.RefineAsync(rawTranscription, context, cancellationToken);
    }

    public async Task<RefinementResult> RefineStreamingAsync(
        string rawTranscription,
        RefinementContext context,
        Action<string> onToken,
        CancellationToken cancellationToken = default)
    {
        var service = await ResolveServiceAsync(context.OverrideModelId);
        return await service.RefineStreamingAsync(rawTranscription, context, onToken, cancellationToken);
    }

    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Passing null skips any override, so the test checks whichever service the active
        // text-processing model selects.
        var service = await ResolveServiceAsync(null);
        return await service.TestConnectionAsync(cancellationToken);
    }

    private async Task<ILlmRefinementService> ResolveServiceAsync(Guid? overrideModelId)
    {
        ResolvedModelConfig? resolved;

        // An override id wins over the active model; an unknown id is handled however
        // ResolveModelAsync handles it.
        if (overrideModelId.HasValue)
        {
            resolved = await _aiProviderService.ResolveModelAsync(overrideModelId.Value);
            _logger.LogDebug("Routing with model override {ModelId}", overrideModelId.Value);
        }
        else
        {
            resolved = await _aiProviderService.ResolveActiveModelAsync(ModelCapability.TextProcessing);
        }

        // The property pattern is false when resolved is null, so a missing config falls through
        // to Semantic Kernel instead of throwing.
        if (resolved is { IsBuiltIn: true })
        {
            _logger.LogDebug(
                "Routing to Responses API (built-in provider: {ProviderName})", resolved.ProviderName);
            return _responsesApiService;
        }

        _logger.LogDebug(
            "Routing to Semantic Kernel (provider: {ProviderName})",
            resolved?.ProviderName ?? "local/legacy");
        return _semanticKernelService;
    }
}
