using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Llm;

/// <summary>
/// Applies a spoken instruction to the selected text with the command-mode prompt: through the
/// chat client for a resolved model, else through the loaded local model. Any failure leaves the
/// selection as it was.
/// </summary>
public sealed class CommandModeService : ICommandModeService
{
    private readonly ILlmChatClient _chatClient;
    private readonly IAiProviderService _aiProviderService;
    private readonly ILogger<CommandModeService> _logger;
    private readonly LlamaSharpLocalService? _localService;

    public CommandModeService(ILlmChatClient chatClient, IAiProviderService aiProviderService,
        ILogger<CommandModeService> logger, LlamaSharpLocalService? localService = null)
    {
        _chatClient = chatClient;
        _aiProviderService = aiProviderService;
        _logger = logger;
        _localService = localService;
    }

    public async Task<RefinementResult> ExecuteAsync(string spokenInstruction, string selectedText, RefinementContext context, CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;
        string? modelName = null;
        try
        {
            // An override model id takes precedence over the active text-processing model. A null
            // result falls through to the local model.
            var model = context.OverrideModelId is { } id
                ? await _aiProviderService.ResolveModelAsync(id)
                : await _aiProviderService.ResolveActiveModelAsync(ModelCapability.TextProcessing);
            var systemPrompt = RefinementPrompts.CommandModePrompt;
            // The workspace prompt follows the command-mode prompt after a blank line.
            if (!string.IsNullOrWhiteSpace(context.WorkspaceSystemPrompt)) systemPrompt += "\n\n" + context.WorkspaceSystemPrompt;
            var userMessage = RefinementPrompts.BuildCommandModeUserMessage(spokenInstruction, selectedText, context.WorkspaceData);

            string reply;
            if (model is not null)
            {
                modelName = model.DisplayName ?? model.ModelApiId;
                reply = await _chatClient.CompleteAsync(systemPrompt, userMessage, model, cancellationToken);
            }
            else if (_localService is { IsInitialized: true })
            {
                modelName = "Local LLM";
                reply = await _localService.RefineTextAsync(systemPrompt, userMessage, null, cancellationToken);
            }
            else
            {
                _logger.LogWarning("Command mode: no text model resolved and no local model loaded");
                return new RefinementResult(selectedText, DateTime.UtcNow - startTime, true);
            }

            var result = SemanticKernelRefinementService.StripLeakedTags(reply);
            // A reply that is empty after tag stripping counts as a failure and returns the
            // original selection.
            if (string.IsNullOrEmpty(result))
            {
                _logger.LogWarning("Command mode: empty reply from {Model}; selection left unchanged", modelName);
                return new RefinementResult(selectedText, DateTime.UtcNow - startTime, true, modelName);
            }
            return new RefinementResult(result, DateTime.UtcNow - startTime);
        }
        catch (Exception ex) when (ex is not PlatformQuotaExceededException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(ex, "Command mode failed; selection left unchanged");
            return new RefinementResult(selectedText, DateTime.UtcNow - startTime, true, modelName);
        }
    }
}
