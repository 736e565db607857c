namespace BrasaVik.Core.WakeWord;

public enum CaptureDecision
{
    /// <summary>Coordinator permits the operation; listener may proceed.</summary>
    Proceed,

    /// <summary>Nothing to do; listener should not start.</summary>
    NoOp,

    /// <summary>Deny; listener should not start.</summary>
    Conflict
}

/// <summary>Operation the listener is asking the coordinator about.</summary>
public enum CaptureOperation
{
    /// <summary>
    /// Operations the listener checks with the coordinator before acting on capture.
    /// </summary>
    Start,
    Stop,
    Pause,
    Resume
}
