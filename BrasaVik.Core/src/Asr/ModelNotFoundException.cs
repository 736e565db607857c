namespace BrasaVik.Core.Asr;

/// <summary>
/// Thrown when the user tries to transcribe with a model id that isn't in the active
/// runtime's catalog (e.g. after changing providers).
/// </summary>
public sealed class ModelNotFoundException : Exception
{
    /// <summary>
    /// The model id that was not found in the active runtime's catalog.
    /// </summary>
    public string ModelId { get; }

    /// <summary>Provider id the request was routed to (e.g. "whispercpp", "sherpa-onnx").</summary>
    public string RequestedProvider { get; }

    /// <summary>
    /// The message is passed through unchanged; the model and provider ids are kept separately for
    /// callers.
    /// </summary>
    public ModelNotFoundException(string modelId, string requestedProvider, string message)
        : base(message)
    {
        ModelId = modelId;
        RequestedProvider = requestedProvider;
    }
}

/// <summary>
/// Thrown when the user tries to transcribe with a model id that has been retired from
/// its engine. Carries the replacement model, so UI code can show a directed
/// "this model is gone — please download X" message.
/// </summary>
public sealed class ModelRetiredException : Exception
{
    /// <summary>
    /// Id of the retired model that was requested.
    /// </summary>
    public string RetiredModelId { get; }
    /// <summary>
    /// Replacement id and display name are kept separate, so UI can show the name and still act on
    /// the id.
    /// </summary>
    public string ReplacementModelId { get; }
    public string ReplacementDisplayName { get; }

    /// <summary>
    /// All three ids are stored as given; the message goes to the base exception.
    /// </summary>
    public ModelRetiredException(string retiredModelId, string replacementModelId,
                                 string replacementDisplayName, string message)
        : base(message)
    {
        RetiredModelId = retiredModelId;
        ReplacementModelId = replacementModelId;
        ReplacementDisplayName = replacementDisplayName;
    }
}
