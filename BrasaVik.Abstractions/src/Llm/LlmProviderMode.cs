namespace BrasaVik.Abstractions.Llm;

/// <summary>
/// Whether refinement runs on the local model or through an API.
/// </summary>
public enum LlmProviderMode
{
    Local,
    Api
}
