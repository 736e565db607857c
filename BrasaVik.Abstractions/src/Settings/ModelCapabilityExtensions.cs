namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Extension helpers for <see cref="ModelCapability"/>.
/// </summary>
public static class ModelCapabilityExtensions
{
    /// <summary>Whether the built-in refinement routing target should be offered for this model.
    /// True when the capabilities include <see cref="ModelCapability.BuiltInRefinement"/> or equal
    /// <see cref="ModelCapability.Both"/>.</summary>
    public static bool SupportsBuiltInRefinement(this ModelCapability capabilities) =>
        capabilities.HasFlag(ModelCapability.BuiltInRefinement) || capabilities == ModelCapability.Both;
}
