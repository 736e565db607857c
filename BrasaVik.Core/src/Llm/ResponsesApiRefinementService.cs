using BrasaVik.Abstractions.IDE;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Llm.Clients;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Llm;

/// <summary>
/// Refinement through the platform's Responses API for built-in models. Same prompts, budget,
/// cache and divergence guard as the Semantic Kernel path; failures return the raw text, except a
/// quota refusal, which the caller handles.
/// </summary>
public sealed class ResponsesApiRefinementService : ILlmRefinementService
{
    private readonly IAiProviderService _aiProviderService;
    private readonly ISettingsService _settingsService;
    private readonly TonePresetResolver _tonePresetResolver;
    private readonly LlmResponseCache _responseCache;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ResponsesApiRefinementService> _logger;

    public ResponsesApiRefinementService(
        IAiProviderService aiProviderService,
        ISettingsService settingsService,
        TonePresetResolver tonePresetResolver,
        LlmResponseCache responseCache,
        IHttpClientFactory httpClientFactory,
        ILogger<ResponsesApiRefinementService> logger)
    {
        _aiProviderService = aiProviderService;
        _settingsService = settingsService;
        _tonePresetResolver = tonePresetResolver;
        _responseCache = responseCache;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public Task<RefinementResult> RefineAsync(string rawTranscription, RefinementContext context, CancellationToken cancellationToken = default)
        => RefineCoreAsync(rawTranscription, context, null, cancellationToken);

    public Task<RefinementResult> RefineStreamingAsync(string rawTranscription, RefinementContext context, Action<string> onToken, CancellationToken cancellationToken = default)
        => RefineCoreAsync(rawTranscription, context, onToken, cancellationToken);

    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var model = await _aiProviderService.ResolveActiveModelAsync(ModelCapability.TextProcessing);
            if (model is null) return false;
            // Any non-empty reply counts as success; its content is not checked.
            var reply = await ResponsesApiChatClient.SendAsync(_httpClientFactory.CreateClient("BrasaVikPlatform"), model, "Reply with OK.", "Hello", null, null, cancellationToken);
            return !string.IsNullOrEmpty(reply);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Responses API connection test failed");
            return false;
        }
    }

    private async Task<RefinementResult> RefineCoreAsync(string raw, RefinementContext context, Action<string>? onToken, CancellationToken cancellationToken)
    {
        var startTime = DateTime.UtcNow;
        var settings = await _settingsService.LoadAsync();
        // An override id takes precedence. If it does not resolve, the raw text is returned; the
        // active model is not tried.
        var model = context.OverrideModelId is { } id
            ? await _aiProviderService.ResolveModelAsync(id)
            : await _aiProviderService.ResolveActiveModelAsync(ModelCapability.TextProcessing);
        // The raw text is still pushed through onToken, so streaming callers receive output on
        // fallback too.
        RefinementResult Fallback(string? failedModel)
        {
            onToken?.Invoke(raw);
            return new RefinementResult(raw, DateTime.UtcNow - startTime, true, failedModel);
        }
        if (model is null)
        {
            _logger.LogWarning("No built-in text model resolved — skipping LLM refinement");
            return Fallback("Cloud LLM");
        }
        var providerName = model.DisplayName ?? model.ModelApiId;

        var toneInstruction = _tonePresetResolver.ResolveToneInstruction(context.ActiveAppName, settings.TonePresets);
        // In IDE chat mode the code-aware prompt follows any tone instruction, one per line.
        if (context.OutputMode == OutputMode.IdeChat)
            toneInstruction = string.IsNullOrEmpty(toneInstruction) ? RefinementPrompts.CodeAwarePrompt : toneInstruction + Environment.NewLine + RefinementPrompts.CodeAwarePrompt;
        var systemPrompt = PromptTierResolver.SelectSystemPrompt(model.ModelApiId);
        // Final order: tier prompt, tone, then the workspace prompt after a blank line.
        if (!string.IsNullOrEmpty(toneInstruction)) systemPrompt += "\n" + toneInstruction;
        if (!string.IsNullOrWhiteSpace(context.WorkspaceSystemPrompt)) systemPrompt += "\n\n" + context.WorkspaceSystemPrompt;

        // Fitting measures the full user message built around the text, so context and dictionary
        // count against the budget. Only the transcription is shortened.
        var fitted = PromptTokenBudget.FitDynamicText(raw, model, systemPrompt, text => RefinementPrompts.BuildUserMessage(text, context), _logger, "responses refinement transcription");
        var userMessage = RefinementPrompts.BuildUserMessage(fitted, context);
        var modelId = $"{model.ProviderName}/{model.ModelApiId}";
        // The key includes the system prompt and the final user message, so any change in tone,
        // workspace or context is a miss. SkipCache bypasses only the read; the result is still
        // stored below.
        if (!context.SkipCache && _responseCache.TryGet(modelId, systemPrompt, userMessage, out var cached))
        {
            onToken?.Invoke(cached);
            // A cache hit reports zero processing time.
            return new RefinementResult(cached, TimeSpan.Zero);
        }

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A non-positive TimeoutSeconds means 30 s. The source is linked, so caller cancellation
        // also ends the call.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(model.TimeoutSeconds > 0 ? model.TimeoutSeconds : 30));
        try
        {
            var maxTokens = PromptTokenBudget.CalculateOutputReserveTokens(PromptTokenBudget.NormalizeContextLimit(model));
            var reply = await ResponsesApiChatClient.SendAsync(_httpClientFactory.CreateClient("BrasaVikPlatform"), model,
                systemPrompt, userMessage, maxTokens, onToken, timeoutCts.Token);
            var refined = SemanticKernelRefinementService.StripLeakedTags(reply.Trim());
            // Any tone or non-standard output mode is passed on as the divergence check's flag.
            var hasToneOrCode = !string.IsNullOrEmpty(toneInstruction) || context.OutputMode != OutputMode.Standard;
            // Empty or diverged output is never cached.
            if (string.IsNullOrEmpty(refined) || RefinementPostProcessor.OutputDivergedFromInput(raw, refined, hasToneOrCode))
            {
                _logger.LogWarning("Responses API output empty or diverged (model={ModelId}); using raw transcription", modelId);
                return Fallback(providerName);
            }
            _responseCache.Set(modelId, systemPrompt, userMessage, refined);
            _logger.LogInformation("Responses API refinement completed in {Duration}ms", (DateTime.UtcNow - startTime).TotalMilliseconds);
            return new RefinementResult(refined, DateTime.UtcNow - startTime);
        }
        catch (Exception ex) when (ex is not PlatformQuotaExceededException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(ex, "Responses API refinement failed, returning raw transcription");
            return Fallback(providerName);
        }
    }
}
