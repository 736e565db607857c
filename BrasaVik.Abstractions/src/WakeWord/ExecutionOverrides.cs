/*
 * Two flags that force the text-injection path or avoid the clipboard during execution.
 */
namespace BrasaVik.Abstractions.WakeWord;

public sealed record ExecutionOverrides(bool ForceTextInjectionPath, bool ForceAvoidClipboard);
