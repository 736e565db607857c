/*
 * Immutable record of the detected IDE or terminal state and output mode.
 */
namespace BrasaVik.Abstractions.IDE;

public record IdeContext(
    bool       IsIde,
    bool       IsTerminal,
    string?    DetectedLanguage,
    string?    ActiveFileName,
    OutputMode OutputMode);
