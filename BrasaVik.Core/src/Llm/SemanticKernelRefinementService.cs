/*
 * Turns a raw dictated transcription into refined text with a language model, using either an
 * on-device LlamaSharp model or an OpenAI-compatible chat endpoint reached through Semantic
 * Kernel. RefineAsync and RefineStreamingAsync each load settings and resolve the active text
 * model once, then choose a path: the local path for Local mode with no resolved model, the raw
 * text when no model resolves, and the cloud path otherwise. The cloud path builds a layered
 * system prompt, fits the transcription to the token budget, and checks LlmResponseCache before
 * calling the model under a linked timeout. Replies have leaked wrapper tags stripped and pass a
 * divergence check before they are cached. Every failure or rejected reply returns the raw
 * transcription, so dictated text always comes back.
 */
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using BrasaVik.Abstractions.IDE;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Core.Llm;

/// <summary>
/// Each public method returns a RefinementResult rather than throwing; fallback results carry the
/// untouched transcription, a true flag and, on most paths, a provider name for display.
/// </summary>
public class SemanticKernelRefinementService : ILlmRefinementService
{
    private readonly ISettingsService _settingsService;
    private readonly ISecureCredentialStore _credentialStore;
    private readonly ILogger<SemanticKernelRefinementService> _logger;
    /// <summary>
    /// Optional; when absent, every Local-mode request without a resolved model returns the raw
    /// transcription.
    /// </summary>
    private readonly LlamaSharpLocalService? _localService;
    private readonly TonePresetResolver _tonePresetResolver;
    /// <summary>
    /// Optional; when absent, no model ever resolves, so refinement requests only take the local
    /// path or return the raw text.
    /// </summary>
    private readonly IAiProviderService? _aiProviderService;
    /// <summary>
    /// Shared by the local and cloud paths; keys combine model id, system prompt and user message,
    /// so local and cloud entries never collide.
    /// </summary>
    private readonly LlmResponseCache _responseCache;
    /// <summary>
    /// HttpClients are created over this handler with disposeHandler false, so the handler outlives
    /// each per-call client and keeps its pooled connections.
    /// </summary>
    private readonly HttpMessageHandler _httpHandler;

    /// <summary>
    /// Shared HTTP handler with connection pooling for all LLM requests.
    /// Pooled connections avoid repeated TCP/TLS handshakes against the same
    /// cloud endpoint.
    /// </summary>
    internal static readonly SocketsHttpHandler SharedHttpHandler = new()
    {
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        PooledConnectionLifetime = TimeSpan.FromMinutes(15),
        MaxConnectionsPerServer = 4,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
    };

    public SemanticKernelRefinementService(
        ISettingsService settingsService,
        ISecureCredentialStore credentialStore,
        ILogger<SemanticKernelRefinementService> logger,
        TonePresetResolver tonePresetResolver,
        LlmResponseCache responseCache,
        LlamaSharpLocalService? localService = null,
        IAiProviderService? aiProviderService = null,
        HttpMessageHandler? httpHandler = null)
    {
        _settingsService = settingsService;
        _credentialStore = credentialStore;
        _logger = logger;
        _tonePresetResolver = tonePresetResolver;
        _responseCache = responseCache;
        _localService = localService;
        _aiProviderService = aiProviderService;
        // Without an injected handler, every instance shares the static pooled handler.
        _httpHandler = httpHandler ?? SharedHttpHandler;
    }

    /// <summary>
    /// Resolves the active text model config once so the user message and the request
    /// use the same selected model during one refinement operation.
    /// </summary>
    private async Task<ResolvedModelConfig?> ResolveActiveModelOnceAsync(Guid? overrideModelId = null)
    {
        // A null result sends callers to the local path or to the raw-text fallback.
        if (_aiProviderService == null) return null;
        // An explicit override id from the context wins over the active text-processing model.
        return overrideModelId.HasValue
            ? await _aiProviderService.ResolveModelAsync(overrideModelId.Value)
            : await _aiProviderService.ResolveActiveModelAsync(ModelCapability.TextProcessing);
    }

    public async Task<RefinementResult> RefineAsync(
        string rawTranscription,
        RefinementContext context,
        CancellationToken cancellationToken = default)
    {
        // Measures the whole call, including settings load and model resolution; cache hits report
        // zero instead.
        var startTime = DateTime.UtcNow;

        // Resolve the active model before choosing the refinement path.
        var appSettings = await _settingsService.LoadAsync();
        var resolvedModel = await ResolveActiveModelOnceAsync(context.OverrideModelId);
        // The "Cloud LLM" label appears only when no model resolved, so in this method it reaches
        // only the no-model fallback.
        var providerName = resolvedModel?.DisplayName ?? "Cloud LLM";

        // Local mode without a resolved model — use LLamaSharp (no HTTP)
        if (appSettings.LlmProvider.Mode == LlmProviderMode.Local && resolvedModel == null)
        {
            return await RefineLocalAsync(rawTranscription, context, startTime, cancellationToken);
        }

        // If no resolved model and not in local mode, the text role isn't configured. Return raw
        // transcription instead of refining against an unintended provider.
        if (resolvedModel == null)
        {
            _logger.LogWarning("No active text model resolved and not in Local mode — skipping LLM refinement to avoid unintended cloud costs");
            // No request is made, so the elapsed time covers only settings load and resolution.
            return new RefinementResult(rawTranscription, DateTime.UtcNow - startTime, true, providerName);
        }

        // Cloud mode: proceed with HTTP-based refinement
        var toneInstruction = _tonePresetResolver.ResolveToneInstruction(context.ActiveAppName, appSettings.TonePresets);
        // In IdeChat mode the tone instruction is never empty afterwards, which later forces
        // hasToneOrCode to true.
        if (context.OutputMode == OutputMode.IdeChat)
        {
            // Append code-awareness guidance for IDE chat panels.
            toneInstruction = string.IsNullOrEmpty(toneInstruction)
                ? RefinementPrompts.CodeAwarePrompt
                : toneInstruction + Environment.NewLine + RefinementPrompts.CodeAwarePrompt;
        }

        // Select the tier-adapted system prompt as the base, then append the
        // tone instruction and any per-workspace prompt.
        var systemPrompt = PromptTierResolver.SelectSystemPrompt(resolvedModel?.ModelApiId);
        if (!string.IsNullOrEmpty(toneInstruction))
        {
            // Layers are separated by one newline for the tone and a blank line for the workspace
            // prompt: base "B", tone "T" and workspace "W" give "B\nT\n\nW".
            systemPrompt += "\n" + toneInstruction;
        }

        // Append per-workspace custom prompt if active
        if (!string.IsNullOrWhiteSpace(context.WorkspaceSystemPrompt))
        {
            // Whitespace-only workspace prompts are ignored, unlike the tone check, which only
            // skips null or empty.
            systemPrompt += "\n\n" + context.WorkspaceSystemPrompt;
        }

        // Trim oversized dictated text to fit the model budget.
        var fittedTranscription = PromptTokenBudget.FitDynamicText(
            rawTranscription,
            resolvedModel,
            systemPrompt,
            text => RefinementPrompts.BuildUserMessage(text, context),
            _logger,
            "refinement transcription");
        // Only the user message uses the trimmed text; the divergence check below still compares
        // against the full raw transcription.
        var userMessage = RefinementPrompts.BuildUserMessage(fittedTranscription, context);
        // Here the model always resolved, so the id is "ProviderName/ModelApiId", for example
        // provider "p1" and model "m1" give "p1/m1".
        var modelId = GetModelId(resolvedModel, appSettings);

        // Temperature prints with two decimals, so 0.7 logs as "0.70"; a missing temperature logs
        // "default".
        _logger.LogInformation("LLM refinement using {ModelId}, temperature={Temperature}",
            modelId, resolvedModel?.Temperature?.ToString("F2") ?? "default");

        // Check cache (fast path) — skipped for sensitive captures so clipboard secrets
        // are never serialized to the response cache.
        if (!context.SkipCache && _responseCache.TryGet(modelId, systemPrompt, userMessage, out var cachedResult))
        {
            _logger.LogInformation("Returning cached cloud refinement result ({Length} chars)", cachedResult.Length);
            // A cache hit reports zero duration and no provider name.
            return new RefinementResult(cachedResult!, TimeSpan.Zero, false, null);
        }

        // With a resolved model this is the model's timeout, or 30 seconds when it is zero or
        // negative.
        var effectiveTimeout = GetEffectiveTimeout(resolvedModel, appSettings.LlmProvider.TimeoutSeconds);

        // The linked source is disposed when the method exits, after the request has finished or
        // failed.
        using var timeoutCts = CreateTimeoutCts(effectiveTimeout, cancellationToken);

        try
        {
            // From here on, every awaited call observes both the caller's cancellation and the
            // timeout through this one token.
            cancellationToken = timeoutCts.Token;
            // Build kernel using OpenAI SDK with custom endpoint
            var kernel = await BuildKernelAsync(resolvedModel, appSettings);
            if (kernel is null)
            {
                _logger.LogWarning("Kernel could not be built, returning raw transcription");
                return new RefinementResult(rawTranscription, TimeSpan.Zero, true, providerName);
            }

            var chatService = kernel.GetRequiredService<IChatCompletionService>();

            // Build the chat history: system prompt, then the user message.
            var chatHistory = new ChatHistory();
            // The system prompt must precede the user message so the model reads the instructions
            // before the dictated text.
            chatHistory.AddSystemMessage(systemPrompt);
            chatHistory.AddUserMessage(userMessage);

            // Without verbose logging, prompts are cut by Truncate, so a 250-character system
            // prompt logs its first 200 characters plus "...".
            _logger.LogDebug("LLM refinement — system prompt ({SystemLen} chars): {SystemPrompt}",
                systemPrompt.Length, appSettings.VerbosePromptLoggingEnabled ? systemPrompt : Truncate(systemPrompt, 200));
            _logger.LogDebug("LLM refinement — user message ({UserLen} chars): {UserMessage}",
                userMessage.Length, appSettings.VerbosePromptLoggingEnabled ? userMessage : Truncate(userMessage, 300));

            // May be null, in which case the request carries no temperature or token limit of its
            // own.
            var executionSettings = BuildExecutionSettings(resolvedModel);

            var response = await chatService.GetChatMessageContentAsync(
                chatHistory,
                executionSettings: executionSettings,
                kernel: null,
                cancellationToken: cancellationToken);

            // The ?? only catches a null Content; an empty or whitespace reply becomes an empty
            // string and goes on to the divergence check.
            var refined = StripLeakedTags(response.Content?.Trim()) ?? rawTranscription;

            // Detect output divergence (safety net against hallucinations)
            var hasToneOrCode = !string.IsNullOrEmpty(toneInstruction) || context.OutputMode != OutputMode.Standard;
            // Compares against the raw transcription, so text trimmed by the token budget counts
            // as input the reply is judged against.
            if (RefinementPostProcessor.OutputDivergedFromInput(rawTranscription, refined, hasToneOrCode))
            {
                _logger.LogWarning(
                    "Refinement output diverged from input (model={ModelId}); falling back to raw transcription. " +
                    "Input length={InputLen}, output length={OutputLen}",
                    modelId, rawTranscription.Length, refined.Length);
                return new RefinementResult(rawTranscription, DateTime.UtcNow - startTime, true, providerName);
            }

            // Cache the result
            _responseCache.Set(modelId, systemPrompt, userMessage, refined);

            var duration = DateTime.UtcNow - startTime;
            _logger.LogInformation("Semantic Kernel refinement completed in {Duration}ms", duration.TotalMilliseconds);
            return new RefinementResult(refined, duration, false, null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            var duration = DateTime.UtcNow - startTime;
            _logger.LogWarning("LLM refinement timed out after {Duration}ms — using raw transcription", duration.TotalMilliseconds);
            return new RefinementResult(rawTranscription, duration, true, providerName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Semantic Kernel refinement failed, returning raw transcription");
            var duration = DateTime.UtcNow - startTime;
            return new RefinementResult(rawTranscription, duration, true, providerName);
        }
    }

    /// <summary>
    /// onToken receives the accumulated text so far rather than deltas, and every exit path also
    /// hands it the final text shown to the user.
    /// </summary>
    public async Task<RefinementResult> RefineStreamingAsync(
        string rawTranscription,
        RefinementContext context,
        Action<string> onToken,
        CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;

        // Resolve the active model before choosing the refinement path.
        var appSettings = await _settingsService.LoadAsync();
        var resolvedModel = await ResolveActiveModelOnceAsync(context.OverrideModelId);
        var providerName = resolvedModel?.DisplayName ?? "Cloud LLM";

        // The callback is passed through so the local model can stream its output too.
        if (appSettings.LlmProvider.Mode == LlmProviderMode.Local && resolvedModel == null)
        {
            return await RefineLocalAsync(rawTranscription, context, startTime, cancellationToken, onToken);
        }

        // If no resolved model and not in local mode, skip LLM refinement.
        if (resolvedModel == null)
        {
            _logger.LogWarning("No active text model resolved and not in Local mode — skipping LLM refinement to avoid unintended cloud costs");
            // The raw text is pushed to the callback so the display shows something even when
            // refinement is skipped.
            onToken(rawTranscription);
            return new RefinementResult(rawTranscription, DateTime.UtcNow - startTime, true, providerName);
        }

        // Cloud mode: proceed with HTTP-based streaming
        var toneInstruction = _tonePresetResolver.ResolveToneInstruction(context.ActiveAppName, appSettings.TonePresets);
        if (context.OutputMode == OutputMode.IdeChat)
        {
            // Append code-awareness guidance for IDE chat panels.
            toneInstruction = string.IsNullOrEmpty(toneInstruction)
                ? RefinementPrompts.CodeAwarePrompt
                : toneInstruction + Environment.NewLine + RefinementPrompts.CodeAwarePrompt;
        }

        // Select the tier-adapted system prompt as the base, then append the
        // tone instruction and any per-workspace prompt.
        var systemPrompt = PromptTierResolver.SelectSystemPrompt(resolvedModel?.ModelApiId);
        // Same prompt layering as RefineAsync: base prompt, then tone on a new line, then
        // workspace prompt after a blank line.
        if (!string.IsNullOrEmpty(toneInstruction))
        {
            systemPrompt += "\n" + toneInstruction;
        }

        // Append per-workspace custom prompt if active
        if (!string.IsNullOrWhiteSpace(context.WorkspaceSystemPrompt))
        {
            systemPrompt += "\n\n" + context.WorkspaceSystemPrompt;
        }

        // Trim oversized dictated text to fit the model budget.
        var fittedTranscription = PromptTokenBudget.FitDynamicText(
            rawTranscription,
            resolvedModel,
            systemPrompt,
            text => RefinementPrompts.BuildUserMessage(text, context),
            _logger,
            "streaming refinement transcription");
        var userMessage = RefinementPrompts.BuildUserMessage(fittedTranscription, context);
        var modelId = GetModelId(resolvedModel, appSettings);

        _logger.LogInformation("LLM refinement using {ModelId}, temperature={Temperature}",
            modelId, resolvedModel?.Temperature?.ToString("F2") ?? "default");

        // Check cache (fast path) — skipped for sensitive captures (clipboard secrets must never
        // be serialized to the response cache).
        if (!context.SkipCache && _responseCache.TryGet(modelId, systemPrompt, userMessage, out var cachedResult))
        {
            _logger.LogInformation("Returning cached streaming refinement result ({Length} chars)", cachedResult.Length);
            // A cached result arrives as one complete snapshot instead of a sequence of growing
            // ones.
            onToken(cachedResult!);
            return new RefinementResult(cachedResult!, TimeSpan.Zero, false, null);
        }

        var effectiveTimeout = GetEffectiveTimeout(resolvedModel, appSettings.LlmProvider.TimeoutSeconds);

        // The timeout covers the whole stream, not each chunk, so a slow but steady stream can
        // still be cut off.
        using var timeoutCts = CreateTimeoutCts(effectiveTimeout, cancellationToken);

        try
        {
            cancellationToken = timeoutCts.Token;
            // Build kernel using OpenAI SDK with custom endpoint
            var kernel = await BuildKernelAsync(resolvedModel, appSettings);
            if (kernel is null)
            {
                _logger.LogWarning("Kernel could not be built, returning raw transcription");
                onToken(rawTranscription);
                return new RefinementResult(rawTranscription, TimeSpan.Zero, true, providerName);
            }

            _logger.LogDebug("LLM refinement (streaming) — system prompt ({SystemLen} chars): {SystemPrompt}",
                systemPrompt.Length, appSettings.VerbosePromptLoggingEnabled ? systemPrompt : Truncate(systemPrompt, 200));
            _logger.LogDebug("LLM refinement (streaming) — user message ({UserLen} chars): {UserMessage}",
                userMessage.Length, appSettings.VerbosePromptLoggingEnabled ? userMessage : Truncate(userMessage, 300));

            var chatService = kernel.GetRequiredService<IChatCompletionService>();

            // Build the chat history: system prompt, then the user message.
            var chatHistory = new ChatHistory();
            chatHistory.AddSystemMessage(systemPrompt);
            chatHistory.AddUserMessage(userMessage);

            var executionSettings = BuildExecutionSettings(resolvedModel);
            // Collects chunks so each callback and the final result see the full text so far.
            var chunks = new StringBuilder();

            await foreach (var chunk in chatService.GetStreamingChatMessageContentsAsync(
                chatHistory,
                executionSettings: executionSettings,
                kernel: null,
                cancellationToken: cancellationToken))
            {
                // Chunks without content are skipped entirely and trigger no callback.
                if (chunk.Content is not null)
                {
                    chunks.Append(chunk.Content);
                    // Snapshots grow monotonically: chunks "Hel" then "lo" produce callbacks "Hel"
                    // then "Hello".
                    onToken(chunks.ToString());
                }
            }

            // Tags are stripped only from the final text; the snapshots already passed to onToken
            // were not stripped.
            var refined = StripLeakedTags(chunks.ToString()) ?? string.Empty;

            // Empty-response recovery: when the model emits nothing — or only leaked control
            // markup (stripped above) — fall back to the raw transcription so the dictation is
            // never lost.
            if (string.IsNullOrEmpty(refined))
            {
                _logger.LogWarning("Streaming LLM returned empty response — falling back to raw transcription");
                refined = rawTranscription;
                onToken(refined);
                var duration = DateTime.UtcNow - startTime;
                // This fallback reports a null provider name, unlike the other raw-text fallbacks.
                return new RefinementResult(refined, duration, true, null);
            }

            // Detect output divergence (safety net against hallucinations)
            var hasToneOrCode = !string.IsNullOrEmpty(toneInstruction) || context.OutputMode != OutputMode.Standard;
            if (RefinementPostProcessor.OutputDivergedFromInput(rawTranscription, refined, hasToneOrCode))
            {
                _logger.LogWarning(
                    "Streaming refinement output diverged from input (model={ModelId}); falling back to raw transcription.",
                    modelId);
                // Replaces whatever streamed text is on display with the raw transcription.
                onToken(rawTranscription);
                return new RefinementResult(rawTranscription, DateTime.UtcNow - startTime, true, providerName);
            }

            // Cache the result
            _responseCache.Set(modelId, systemPrompt, userMessage, refined);

            // Duration includes the whole streaming time, from the first settings load to the last
            // chunk.
            var dur = DateTime.UtcNow - startTime;
            _logger.LogDebug("LLM refinement (streaming) — response ({OutputLen} chars): {Output}", refined.Length, Truncate(refined, 300));
            _logger.LogInformation("Streaming refinement completed in {Duration}ms", dur.TotalMilliseconds);
            return new RefinementResult(refined, dur, false, null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Degrade to raw transcription so the dictation is never lost.
            var duration = DateTime.UtcNow - startTime;
            _logger.LogWarning("LLM streaming refinement timed out after {Duration}ms — using raw transcription", duration.TotalMilliseconds);
            onToken(rawTranscription);
            return new RefinementResult(rawTranscription, duration, true, providerName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Streaming refinement failed, returning raw transcription");
            onToken(rawTranscription);
            var duration = DateTime.UtcNow - startTime;
            return new RefinementResult(rawTranscription, duration, true, providerName);
        }
    }

    /// <summary>
    /// Resolves the active model without an override; when none resolves, BuildKernelAsync falls
    /// back to the settings and the stored API key. The connection counts as working only if a
    /// one-word "Hello" prompt gets non-empty content back. Failures are logged and reported as
    /// false instead of being thrown.
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var resolvedModel = await ResolveActiveModelOnceAsync();
            var kernel = await BuildKernelAsync(resolvedModel);
            // Null only when the settings-based configuration lacks a base URL, a model name or an
            // API key.
            if (kernel is null) return false;

            var chatService = kernel.GetRequiredService<IChatCompletionService>();

            var chatHistory = new ChatHistory();
            chatHistory.AddUserMessage("Hello");

            // No execution settings or linked timeout are applied here; the HttpClient timeout
            // still bounds the call.
            var result = await chatService.GetChatMessageContentAsync(
                chatHistory,
                kernel: null,
                cancellationToken: cancellationToken);

            return !string.IsNullOrEmpty(result.Content);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Semantic Kernel connection test failed");
            return false;
        }
    }

    /// <summary>
    /// Refines text using the local LlamaSharp model. No HTTP, no API key.
    /// </summary>
    private async Task<RefinementResult> RefineLocalAsync(
        string rawTranscription,
        RefinementContext context,
        DateTime startTime,
        CancellationToken cancellationToken,
        Action<string>? onToken = null)
    {
        // Returns at once with zero duration when no local model is loaded.
        if (_localService == null || !_localService.IsInitialized)
        {
            _logger.LogWarning("Local LLM mode requested but LlamaSharpLocalService is not initialized. Returning raw transcription. Load a GGUF model to enable local inference.");
            return new RefinementResult(rawTranscription, TimeSpan.Zero, true, "Local LLM");
        }

        try
        {
            // Settings are loaded again here because the method receives only the context, not the
            // caller's settings.
            var settings = await _settingsService.LoadAsync();
            var toneInstruction = _tonePresetResolver.ResolveToneInstruction(context.ActiveAppName, settings.TonePresets);
            if (context.OutputMode == OutputMode.IdeChat)
            {
                // Uses the local variant of the code-aware prompt, joined with the platform
                // newline rather than the "\n" used on the cloud path.
                toneInstruction = string.IsNullOrEmpty(toneInstruction)
                    ? RefinementPrompts.LocalCodeAwarePrompt
                    : toneInstruction + Environment.NewLine + RefinementPrompts.LocalCodeAwarePrompt;
            }

            var systemPrompt = string.IsNullOrEmpty(toneInstruction)
                ? RefinementPrompts.LocalSystemPrompt
                : RefinementPrompts.LocalSystemPrompt + Environment.NewLine + toneInstruction;

            // The full raw transcription is sent; nothing trims it to a context budget on this
            // path.
            var userMessage = RefinementPrompts.BuildLocalUserMessage(rawTranscription, context);
            // Uses only the file name, so "C:\models\x.gguf" becomes "local:x.gguf"; a null path
            // gives "local:default".
            var modelId = "local:" + (Path.GetFileName(_localService.LoadedModelPath) ?? "default");

            // Check cache (fast path) — skipped for sensitive captures so clipboard secrets
            // are never serialized to the response cache.
            if (!context.SkipCache && _responseCache.TryGet(modelId, systemPrompt, userMessage, out var cachedResult))
            {
                _logger.LogInformation("Returning cached local refinement result ({Length} chars)", cachedResult.Length);
                return new RefinementResult(cachedResult!, TimeSpan.Zero, false, null);
            }

            _logger.LogInformation("LLM refinement using {ModelId} (local on-device)", modelId);
            _logger.LogDebug("LLM refinement (local) — system prompt ({SystemLen} chars): {SystemPrompt}",
                systemPrompt.Length, settings.VerbosePromptLoggingEnabled ? systemPrompt : Truncate(systemPrompt, 200));
            _logger.LogDebug("LLM refinement (local) — user message ({UserLen} chars): {UserMessage}",
                userMessage.Length, settings.VerbosePromptLoggingEnabled ? userMessage : Truncate(userMessage, 300));

            // Tokens stream through onToken when given; otherwise only the final text is used.
            var result = await _localService.RefineTextAsync(systemPrompt, userMessage, onToken, cancellationToken);

            // Post-processing guardrail and fallback
            result = StripLeakedTags(result) ?? string.Empty;
            if (string.IsNullOrEmpty(result))
            {
                _logger.LogWarning("Local LLM produced a conversational response instead of cleaning the text. Falling back to raw transcription.");
                result = rawTranscription;
            }
            else
            {
                var hasToneOrCode = !string.IsNullOrEmpty(toneInstruction) || context.OutputMode != OutputMode.Standard;
                // Same divergence rule as the cloud path, judged against the raw transcription.
                if (RefinementPostProcessor.OutputDivergedFromInput(rawTranscription, result, hasToneOrCode))
                {
                    _logger.LogWarning(
                        "Local LLM output diverged from input — falling back to raw transcription. Input length={InputLen}, output length={OutputLen}",
                        rawTranscription.Length, result.Length);
                    result = rawTranscription;
                }
                else
                {
                    // Only a reply that passed both checks is cached, so raw-text fallbacks are
                    // never stored as refinements.
                    _responseCache.Set(modelId, systemPrompt, userMessage, result);
                }
            }

            _logger.LogDebug("LLM refinement (local) — response ({OutputLen} chars): {Output}", result.Length, Truncate(result, 300));
            var duration = DateTime.UtcNow - startTime;
            _logger.LogInformation("Local LLamaSharp refinement completed in {Duration}ms", duration.TotalMilliseconds);
            // Duration runs from the caller's start time, so it includes settings load and model
            // resolution in the public method.
            return new RefinementResult(result, duration, false, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Local LLamaSharp refinement failed, returning raw transcription");
            var duration = DateTime.UtcNow - startTime;
            // Any exception, including a cancelled token, ends here with the raw text and the
            // "Local LLM" label.
            return new RefinementResult(rawTranscription, duration, true, "Local LLM");
        }
    }

    /// <summary>
    /// The resolved form is "ProviderName/ModelApiId"; without a resolved model the legacy
    /// ModelName is used, and "unknown" only when settings are also absent.
    /// </summary>
    private static string GetModelId(ResolvedModelConfig? resolved, AppSettings? settings = null)
        => resolved != null ? $"{resolved.ProviderName}/{resolved.ModelApiId}" : settings?.LlmProvider.ModelName ?? "unknown";

    /// <summary>
    /// Zero or negative values fall back to different defaults: 30 seconds for a resolved model, 10
    /// for legacy settings, so the result is always positive.
    /// </summary>
    private static int GetEffectiveTimeout(ResolvedModelConfig? resolved, int legacyTimeoutSeconds)
        => resolved != null
            ? (resolved.TimeoutSeconds > 0 ? resolved.TimeoutSeconds : 30)
            : (legacyTimeoutSeconds > 0 ? legacyTimeoutSeconds : 10);

    /// <summary>
    /// Builds the OpenAI execution settings, including the output-token reservation
    /// and the rewrite-clamped temperature.
    /// </summary>
    private static OpenAIPromptExecutionSettings? BuildExecutionSettings(ResolvedModelConfig? resolved)
    {
        // Output tokens are reserved from the model's normalized context limit; with no model, no
        // limit is set.
        var maxTokens = resolved is null
            ? (int?)null
            : PromptTokenBudget.CalculateOutputReserveTokens(PromptTokenBudget.NormalizeContextLimit(resolved));
        // The configured temperature is clamped for rewriting and may come back null, for example
        // when none is set.
        var temperature = RefinementTemperature.ClampForRewrite(resolved?.Temperature);

        // Returning null lets the connector use its own defaults instead of an empty settings
        // object.
        if (temperature is null && maxTokens is null) return null;

        var settings = new OpenAIPromptExecutionSettings();
        if (temperature is not null) settings.Temperature = temperature.Value;
        if (maxTokens is not null) settings.MaxTokens = maxTokens.Value;
        return settings;
    }

    /// <summary>
    /// Creates a CancellationTokenSource that cancels after the given timeout,
    /// linked to the caller's cancellation token.
    /// </summary>
    private static CancellationTokenSource CreateTimeoutCts(int timeoutSeconds, CancellationToken externalToken)
    {
        // The linked token cancels when either the caller cancels or the timeout elapses,
        // whichever comes first.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        // Callers pass values from GetEffectiveTimeout, which are always positive, so the timer
        // never fires immediately.
        cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        return cts;
    }

    /// <summary>
    /// Builds a Semantic Kernel instance configured to use a custom OpenAI-compatible endpoint
    /// via the OpenAI SDK's <c>HttpClient</c>.
    /// </summary>
    private async Task<Kernel?> BuildKernelAsync(ResolvedModelConfig? resolved, AppSettings? preloadedSettings = null)
    {
        // A resolved model always yields a kernel; the settings branch below runs only when
        // nothing resolved, which among these methods happens only in TestConnectionAsync.
        if (resolved != null)
        {
            return BuildKernelFromConfig(resolved);
        }

        // Settings are loaded only when the caller did not supply them.
        var settings = preloadedSettings ?? await _settingsService.LoadAsync();
        var llmSettings = settings.LlmProvider;

        // Both the base URL and the model name are required; either missing means no kernel and a
        // raw-text fallback.
        if (string.IsNullOrEmpty(llmSettings.ApiBaseUrl) || string.IsNullOrEmpty(llmSettings.ModelName))
        {
            _logger.LogWarning("LLM API not configured (missing base URL or model name)");
            return null;
        }

        // The legacy path takes its key from the credential store, while a resolved model carries
        // its own key.
        var apiKey = await _credentialStore.GetCredentialAsync("llm_api_key");
        if (string.IsNullOrEmpty(apiKey))
        {
            _logger.LogWarning("LLM API key not found in credential store");
            return null;
        }

        // Legacy configs with a zero or negative timeout get 10 seconds on the HttpClient,
        // matching GetEffectiveTimeout.
        var timeoutSeconds = llmSettings.TimeoutSeconds > 0 ? llmSettings.TimeoutSeconds : 10;

        var httpClient = CreatePooledHttpClient(llmSettings.ApiBaseUrl, timeoutSeconds);

        // Same registration as BuildKernelFromConfig, so both paths expose identical plugin names.
        var builder = Kernel.CreateBuilder();

        // Use OpenAI SDK with custom endpoint URI
        builder.AddOpenAIChatCompletion(
            modelId: llmSettings.ModelName,
            apiKey: apiKey,
            httpClient: httpClient);

        // Register plugins
        builder.Plugins.AddFromType<Plugins.TextRefinementPlugin>("TextRefinement");
        builder.Plugins.AddFromType<Plugins.ToneAdjustmentPlugin>("ToneAdjustment");
        builder.Plugins.AddFromType<Plugins.CommandExecutionPlugin>("CommandExecution");

        return builder.Build();
    }

    /// <summary>
    /// Builds a kernel from a resolved active model configuration. Each call creates its own
    /// <c>HttpClient</c> over the shared pooled <see cref="SharedHttpHandler"/>.
    /// </summary>
    private Kernel BuildKernelFromConfig(ResolvedModelConfig config)
    {
        // A zero or negative timeout becomes 30 seconds inside CreatePooledHttpClient, matching
        // GetEffectiveTimeout for resolved models.
        var httpClient = CreatePooledHttpClient(config.ApiBaseUrl, config.TimeoutSeconds);

        var builder = Kernel.CreateBuilder();
        builder.AddOpenAIChatCompletion(
            modelId: config.ModelApiId,
            apiKey: config.ApiKey,
            httpClient: httpClient);

        builder.Plugins.AddFromType<Plugins.TextRefinementPlugin>("TextRefinement");
        builder.Plugins.AddFromType<Plugins.ToneAdjustmentPlugin>("ToneAdjustment");
        builder.Plugins.AddFromType<Plugins.CommandExecutionPlugin>("CommandExecution");

        return builder.Build();
    }

    /// <summary>
    /// Trailing slashes are removed from the base URL, so "/v1/" and "/v1" produce the same base
    /// address.
    /// </summary>
    private HttpClient CreatePooledHttpClient(string baseUrl, int timeoutSeconds)
        => new(_httpHandler, disposeHandler: false)
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/')),
            Timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 30)
        };

    /// <summary>
    /// The result can be maxLength plus three characters, because of the appended "...".
    /// </summary>
    private static string Truncate(string text, int maxLength)
        => text.Length > maxLength ? text[..maxLength] + "..." : text;

    // Models occasionally leak the user-message wrapper tags through
    // their output; those fragments must never reach the user.

    // [RAW TRANSCRIPTION anything] — leaked opening tags, possibly modified
    private static readonly Regex RawTranscriptionOpeningTag =
        new(@"\[RAW TRANSCRIPTION[^\]]*\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Null or empty input comes back unchanged; otherwise every tag is removed case-insensitively
    /// and the result is trimmed, so "[TEXT] Hello world [/TEXT]" becomes "Hello world" and
    /// whitespace-only input becomes empty.
    /// </summary>
    internal static string? StripLeakedTags(string? text) => string.IsNullOrEmpty(text) ? text : RawTranscriptionOpeningTag.Replace(text, string.Empty).Replace("[/RAW TRANSCRIPTION]", "", StringComparison.OrdinalIgnoreCase).Replace("[TEXT]", "", StringComparison.OrdinalIgnoreCase).Replace("[/TEXT]", "", StringComparison.OrdinalIgnoreCase).Replace("[DICTIONARY]", "", StringComparison.OrdinalIgnoreCase).Replace("[/DICTIONARY]", "", StringComparison.OrdinalIgnoreCase).Replace("[CONTEXT]", "", StringComparison.OrdinalIgnoreCase).Replace("[/CONTEXT]", "", StringComparison.OrdinalIgnoreCase).Trim();
}
