namespace BrasaVik.Core.Events;

/// <summary>Which model failed, so consumers can dispatch.</summary>
public enum ModelErrorKind
{
    /// <summary>Speech recognition model.</summary>
    Asr,
    /// <summary>LLM refinement or file summary model.</summary>
    Llm,
}
