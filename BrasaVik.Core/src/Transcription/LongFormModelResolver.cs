using System.Collections.Generic;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Core.Transcription;

/// <summary>
/// Maps a long-form model selection (or the global active model) to on-device Whisper
/// sizes. Cloud (Platform) GUIDs are not resolvable locally yet - callers fall back to ResolveActive.
/// </summary>
public static class LongFormModelResolver
{
    /// <summary>
    /// Built once from every enum value; the GUID for each size is derived from its lowercase name.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, WhisperModelSize> OnDeviceWhisperGuids =
        Enum.GetValues<WhisperModelSize>()
            .ToDictionary(size => DeterministicModelId.ForWhisper(size.ToString().ToLowerInvariant()));

    public static bool TryResolveOnDeviceWhisper(Guid modelId, out WhisperModelSize size)
        => OnDeviceWhisperGuids.TryGetValue(modelId, out size);

    public static WhisperModelSize ResolveActive(AppSettings settings)
    {
        // A selected id that parses as a size (ignoring case) takes priority; anything else falls
        // back to the WhisperModel setting.
        if (!string.IsNullOrWhiteSpace(settings.SelectedAsrModelId) &&
            Enum.TryParse<WhisperModelSize>(settings.SelectedAsrModelId, ignoreCase: true, out var size))
            return size;

        return settings.WhisperModel;
    }

    public static WhisperModelSize Resolve(Guid? overrideModelId, AppSettings settings)
    {
        // An override that is not an on-device Whisper GUID falls back to the active model instead
        // of throwing.
        if (overrideModelId is Guid id && TryResolveOnDeviceWhisper(id, out var size))
            return size;

        return ResolveActive(settings);
    }
}
