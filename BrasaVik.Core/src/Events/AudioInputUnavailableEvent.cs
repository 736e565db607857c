namespace BrasaVik.Core.Events;

/// <summary>
/// Raised when audio input is unavailable, tagged with where the problem was seen.
/// </summary>
public sealed record AudioInputUnavailableEvent(AudioInputUnavailableSource Source);

/// <summary>
/// Carries the text produced by a command once its result is ready.
/// </summary>
public sealed record CommandResultReadyEvent(string Text);
