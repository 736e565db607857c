namespace BrasaVik.Abstractions.WakeWord;

/// <summary>
/// Action parameters after history tokens were filled in.
/// </summary>
public sealed record SubstitutedAction(string ActionParamsJson, bool Substituted, bool SendSkipped, bool NoTranscript)
{
    public static SubstitutedAction Passthrough(string json) => new(json, false, false, false);
}
