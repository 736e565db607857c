using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Abstractions.Llm;

/// <summary>
/// One system + user exchange with a resolved model; returns the assistant's text.
/// </summary>
public interface ILlmChatClient
{
    Task<string> CompleteAsync(string systemPrompt, string userMessage, ResolvedModelConfig model, CancellationToken cancellationToken = default);
}
