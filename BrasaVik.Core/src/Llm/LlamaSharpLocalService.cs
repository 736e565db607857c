using System.Text;
using LLama;
using LLama.Common;
using LLama.Sampling;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Llm;

/// <summary>
/// On-device refinement with a GGUF model through LLamaSharp (CPU backend): chat-templated,
/// stateless inference with streamed tokens.
/// </summary>
public sealed class LlamaSharpLocalService : IDisposable
{
    private readonly ILogger<LlamaSharpLocalService> _logger;
    private LLamaWeights? _weights;
    private ModelParams? _params;

    public LlamaSharpLocalService(ILogger<LlamaSharpLocalService> logger) => _logger = logger;

    public bool IsInitialized => _weights is not null;
    public string? LoadedModelPath { get; private set; }

    /// <summary>
    /// Loads the model, replacing any loaded one. A missing file throws FileNotFoundException and
    /// leaves the service uninitialized.
    /// </summary>
    public async Task InitializeAsync(string modelPath, int contextSize = 16384, CancellationToken cancellationToken = default)
    {
        // The check runs before the old model is released, so a missing file keeps any loaded
        // model in place. A failed load after DisposeModel leaves the service uninitialized.
        if (!File.Exists(modelPath)) throw new FileNotFoundException("GGUF model not found", modelPath);
        DisposeModel();
        // The context is at least 512 tokens (256 becomes 512). GpuLayerCount 0 keeps every layer
        // on the CPU.
        var parameters = new ModelParams(modelPath) { ContextSize = (uint)Math.Max(512, contextSize), GpuLayerCount = 0 };
        _weights = await LLamaWeights.LoadFromFileAsync(parameters, cancellationToken);
        _params = parameters;
        LoadedModelPath = modelPath;
        _logger.LogInformation("Local LLM loaded from {Path} (context {Context})", modelPath, parameters.ContextSize);
    }

    /// <summary>
    /// Runs one system + user exchange. <paramref name="onToken"/> receives the whole text so far.
    /// </summary>
    public async Task<string> RefineTextAsync(string systemPrompt, string userMessage, Action<string>? onToken = null, CancellationToken cancellationToken = default)
    {
        // _params is set and cleared together with _weights, so it is non-null here.
        var weights = _weights ?? throw new InvalidOperationException("No local LLM model is loaded");
        // AddAssistant appends the assistant turn header so the model continues as the reply.
        var template = new LLamaTemplate(weights) { AddAssistant = true };
        template.Add("system", systemPrompt);
        template.Add("user", userMessage);
        var prompt = Encoding.UTF8.GetString(template.Apply());

        // The stateless executor keeps no conversation between calls; each call starts from a
        // fresh context.
        var executor = new StatelessExecutor(weights, _params!);
        var inference = new InferenceParams
        {
            MaxTokens = Math.Max(256, userMessage.Length / 2),
            AntiPrompts = ["<|im_end|>", "<|eot_id|>", "</s>"],
            SamplingPipeline = new DefaultSamplingPipeline { Temperature = 0.1f }
        };
        var text = new StringBuilder();
        await foreach (var piece in executor.InferAsync(prompt, inference, cancellationToken))
        {
            text.Append(piece);
            onToken?.Invoke(text.ToString());
        }
        var result = text.ToString();
        // Removes any end-of-turn marker that still reached the text.
        foreach (var stop in inference.AntiPrompts) result = result.Replace(stop, string.Empty);
        return result.Trim();
    }

    public void DisposeModel()
    {
        _weights?.Dispose();
        _weights = null;
        _params = null;
        LoadedModelPath = null;
    }

    public void Dispose() => DisposeModel();
}
