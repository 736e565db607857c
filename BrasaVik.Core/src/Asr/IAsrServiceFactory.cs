using BrasaVik.Abstractions.Asr;

namespace BrasaVik.Core.Asr;

/// <summary>
/// Chooses between cloud and local speech recognition and records the choice made by the last call.
/// </summary>
public interface IAsrServiceFactory
{
    /// <param name="overrideModelId">
    /// Optional per-request model override. Pass null to use the default model resolution chain.
    /// </param>
    Task<IAsrService> GetServiceAsync(Guid? overrideModelId = null);
    /// <summary>
    /// Returns a local service for use when the cloud backend is unavailable.
    /// </summary>
    Task<IAsrService> GetLocalFallbackServiceAsync();
    /// <summary>
    /// Resolved backend string ("cloud" or "local") from the most recent
    /// <see cref="GetServiceAsync"/> call. Empty string before the first call.
    /// </summary>
    string LastResolvedBackend { get; }

    /// <summary>
    /// Display name of the model resolved by the most recent <see cref="GetServiceAsync"/> call.
    /// Empty string before the first call.
    /// </summary>
    string LastResolvedDisplayName { get; }

    /// <summary>
    /// Per-request span cap for the resolved backend; null when the audio processor
    /// should use its own default.
    /// </summary>
    int? LastResolvedMaxAudioSeconds { get; }

    /// <summary>
    /// Drops the cloud service cached in GetServiceAsync. The next GetServiceAsync
    /// call rebuilds it lazily.
    /// </summary>
    void InvalidateCloudService();
}
