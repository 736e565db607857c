/*
 * Downloads a finished custom wake word build into a fixed folder under the models directory, then
 * saves the wake word name, file path and build id to settings. Settings are saved only after the
 * file is in place.
 */
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Downloads the custom wake word graph a platform build produced and places it under the models directory,
/// recording its path and build id in the wake word settings.
/// </summary>
public sealed class CustomWakeWordModelManager(ISettingsService settings, IStoragePathResolver paths,
    IHttpClientFactory httpClientFactory, ILogger<CustomWakeWordModelManager> logger)
{
    public async Task<string?> PlaceGraphAsync(string wakeWordName, CustomBuildResult build, CancellationToken cancellationToken = default)
    {
        // Returns null without touching disk or settings when the build failed or lacks an id or
        // download URL.
        if (!build.Success || build.BuildId == null || build.DownloadUrl == null) return null;
        var dir = Directory.CreateDirectory(Path.Combine(paths.ModelsDirectory, "custom-wakeword")).FullName;
        // GetFileName keeps only the id's last path segment, so "a/b" becomes "b.graph" inside
        // this folder.
        var path = Path.Combine(dir, Path.GetFileName(build.BuildId) + ".graph");
        var bytes = await httpClientFactory.CreateClient("BrasaVikPlatform").GetByteArrayAsync(build.DownloadUrl, cancellationToken).ConfigureAwait(false);
        // Writing to a .tmp file and then moving it over the target means a partial write never
        // replaces an existing graph.
        await File.WriteAllBytesAsync(path + ".tmp", bytes, cancellationToken).ConfigureAwait(false);
        File.Move(path + ".tmp", path, true);
        var s = await settings.LoadAsync().ConfigureAwait(false);
        s.WakeWord.CustomWakeWordName = wakeWordName;
        s.WakeWord.CustomGraphPath = path;
        s.WakeWord.CustomGraphBuildId = build.BuildId;
        await settings.SaveAsync(s, nameof(CustomWakeWordModelManager)).ConfigureAwait(false);
        logger.LogInformation("Custom wake word graph {BuildId} placed at {Path}", build.BuildId, path);
        return path;
    }
}
