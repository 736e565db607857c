namespace BrasaVik.Abstractions.WakeWord;

/// <summary>
/// Raised when a configured phrase (wake, finish, cancel, command…) is heard.
/// </summary>
public class WakeWordDetectedEventArgs : EventArgs
{
    public WakeWordTriggerType TriggerType { get; init; }

    /// <summary>The phrase that was heard.</summary>
    public string Keyword { get; init; } = string.Empty;

    /// <summary>For command triggers, the recognised command text.</summary>
    public string? CommandText { get; init; }

    public string? CommandName { get; init; }

    /// <summary>The mapped action's output for a voice command, when one matched.</summary>
    public ResolvedMapping? MappedOutput { get; init; }

    /// <summary>How long the spoken phrase took (0 when unknown), so the recording tail can be cut.</summary>
    public int EstimatedPhraseDurationMs { get; init; }
}
