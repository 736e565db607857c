/*
 * Resolves the directories used for recordings and models from storage settings, falling back to a
 * default under the user's application data folder when a configured directory cannot be created.
 * Both constructors first seed the default paths and then call Reload. Reload can be called again
 * later to re-resolve the same two fields. ResolveRecordingPath builds on whatever Reload last
 * chose. ValidatePath only probes a candidate folder and never changes the resolved paths.
 */
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Settings;

/// <summary>
/// Resolves recording and model paths from AppSettings with fallback to
/// the default AppData/BrasaVik directory on inaccessibility.
/// </summary>
public sealed class StoragePathResolver : IStoragePathResolver
{
    private readonly ILogger<StoragePathResolver> _logger;
    /// <summary>
    /// Root for every fallback path; it stays fixed after construction even when settings name a
    /// different BasePath.
    /// </summary>
    private readonly string _defaultBase;

    /// <summary>
    /// Always overwritten by Reload before either constructor returns; the initial value only gives
    /// the field a non-null value first.
    /// </summary>
    private string _recordingsDir;
    private string _modelsDir;

    public string RecordingsDirectory => _recordingsDir;
    public string ModelsDirectory => _modelsDir;
    public string AppDataDirectory { get; }

    /// <summary>
    /// Creates a resolver that reads settings from the provided <see cref="ISettingsService"/>.
    /// </summary>
    public StoragePathResolver(ISettingsService settingsService, ILogger<StoragePathResolver> logger)
    {
        _logger = logger;
        AppDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVik");
        _defaultBase = AppDataDirectory;

        _recordingsDir = Path.Combine(_defaultBase, "recordings");
        _modelsDir = Path.Combine(_defaultBase, "models");

        var settings = settingsService.LoadSync();
        Reload(settings.Storage);
    }

    /// <summary>Testing constructor — allows injecting a raw default base path.</summary>
    internal StoragePathResolver(string defaultBase, StorageSettings storage, ILogger<StoragePathResolver> logger)
    {
        _logger = logger;
        AppDataDirectory = defaultBase;
        _defaultBase = defaultBase;
        _recordingsDir = Path.Combine(_defaultBase, "recordings");
        _modelsDir = Path.Combine(_defaultBase, "models");
        Reload(storage);
    }

    /// <summary>
    /// Resolves a recording relative path to an absolute path.
    /// </summary>
    public string? ResolveRecordingPath(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
            return null;
        // The result is joined to the current recordings directory and normalised, e.g. recordings
        // "C:\Data\recordings" plus "day1\a.wav" gives "C:\Data\recordings\day1\a.wav"; an empty
        // input yields null rather than the directory itself.
        return Path.GetFullPath(Path.Combine(_recordingsDir, relativePath));
    }

    public void Reload(StorageSettings storage)
    {
        // Precedence per folder is explicit path, then BasePath plus subfolder, then the default
        // base; e.g. BasePath "D:\Vik" with an empty RecordingsPath and ModelsPath "E:\m" resolves
        // to "D:\Vik\recordings" and "E:\m".
        var basePath = !string.IsNullOrWhiteSpace(storage.BasePath) ? storage.BasePath : _defaultBase;

        var recordingsCandidate = !string.IsNullOrWhiteSpace(storage.RecordingsPath)
            ? storage.RecordingsPath
            : Path.Combine(basePath, "recordings");

        var modelsCandidate = !string.IsNullOrWhiteSpace(storage.ModelsPath)
            ? storage.ModelsPath
            : Path.Combine(basePath, "models");

        // If a candidate cannot be created, the fallback is the default base, not the custom
        // BasePath.
        _recordingsDir = EnsureAccessibleDirectory(recordingsCandidate, Path.Combine(_defaultBase, "recordings"), "recordings");
        _modelsDir = EnsureAccessibleDirectory(modelsCandidate, Path.Combine(_defaultBase, "models"), "models");

        _logger.LogInformation(
            "Storage paths resolved — recordings: {Recordings}, models: {Models}",
            _recordingsDir, _modelsDir);
    }

    /// <summary>
    /// Validates that a user-provided path can be used as a storage root.
    /// Returns null on success, or an error message string on failure.
    /// </summary>
    public string? ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "Path cannot be empty.";

        try
        {
            // Creating the folder and then writing and deleting a uniquely named file proves write
            // access; the GUID keeps concurrent probes from colliding. A folder created here
            // remains even after validation.
            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(full);
            var testFile = Path.Combine(full, $".brasavik_write_test_{Guid.NewGuid():N}");
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return "Permission denied. Choose a folder you have write access to.";
        }
        catch (IOException ex)
        {
            return $"Cannot access path: {ex.Message}";
        }
        catch (Exception ex)
        {
            return $"Invalid path: {ex.Message}";
        }
    }

    private string EnsureAccessibleDirectory(string candidate, string fallback, string label)
    {
        try
        {
            Directory.CreateDirectory(candidate);
            return candidate;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Custom {Label} path '{Path}' is inaccessible, falling back to default '{Fallback}'",
                label, candidate, fallback);
            // Fallback creation is outside the try, so a failure here propagates out of Reload and
            // the constructor.
            Directory.CreateDirectory(fallback);
            return fallback;
        }
    }
}
