namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// The "built-in refinement" routing target for refining raw transcription. Its model ID is the
/// deterministic platform ID of the built-in refinement key; <see cref="DisplayName"/> is the label
/// shown for it.
/// </summary>
public static class BuiltInRefinement
{
    /// <summary>
    /// The label differs from the key passed to ForPlatform; changing the label leaves the ID
    /// unchanged.
    /// </summary>
    public const string DisplayName = "Off";

    /// <summary>
    /// Computed once at type load, so this ID stays the same across runs and installs.
    /// </summary>
    public static readonly Guid ModelId = DeterministicModelId.ForPlatform("__builtin_asr_refinement__");
}
