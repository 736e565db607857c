namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// The application could not complete a typing operation: the injection was aborted before all characters were
/// typed. Partial typing is possible — the characters already submitted may have reached the focused application.
/// </summary>
public sealed class InjectionAbortedException : OperationCanceledException
{
    /// <summary>Characters already submitted for typing when the abort was noticed; they may already have reached the focused application.</summary>
    public int TypedChars { get; }

    /// <summary>Characters the injection was asked to type.</summary>
    public int TotalChars { get; }

    /// <summary>
    /// The message records progress, for example "after 12/40 characters". Derives from
    /// OperationCanceledException, so cancellation handlers also catch it.
    /// </summary>
    public InjectionAbortedException(int typedChars, int totalChars)
        : base($"Text injection aborted after {typedChars}/{totalChars} characters")
    {
        TypedChars = typedChars;
        TotalChars = totalChars;
    }
}
