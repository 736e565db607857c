namespace BrasaVik.Abstractions.IDE;

/// <summary>
/// The shape of the refined output: plain dictation, an IDE chat prompt, or prose.
/// </summary>
public enum OutputMode
{
    Standard,
    IdeChat,
    Prose
}
