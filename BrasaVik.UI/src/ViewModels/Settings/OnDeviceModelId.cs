using BrasaVik.Abstractions.Settings;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Thin UI shim over <see cref="DeterministicModelId"/>. Re-derives a local catalog
/// model's id from its catalog identity instead of persisting the id.
/// </summary>
public static class OnDeviceModelId
{
    /// <inheritdoc cref="DeterministicModelId.ForWhisper"/>
    public static Guid ForWhisper(string sizeKey) => DeterministicModelId.ForWhisper(sizeKey);

    /// <inheritdoc cref="DeterministicModelId.ForLlm"/>
    public static Guid ForLlm(string modelId) => DeterministicModelId.ForLlm(modelId);

    /// <inheritdoc cref="DeterministicModelId.ForPlatform"/>
    public static Guid ForPlatform(string apiModelId) => DeterministicModelId.ForPlatform(apiModelId);
}
