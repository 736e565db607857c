namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Resolves storage locations for recordings and models.
/// </summary>
public interface IStoragePathResolver
{
    string RecordingsDirectory { get; }
    string ModelsDirectory { get; }

    /// <summary>
    /// General app-scoped files root (license material, IPC sockets outside recordings/models).
    /// Always the platform app data directory — never the recordings custom override, so user
    /// override changes cannot move access keys, service files, trust metadata or sockets.
    /// </summary>
    string AppDataDirectory { get; }

    /// <summary>
    /// Maps a stored relative recording path to a full path.
    /// </summary>
    string ResolveRecordingPath(string relativePath);
    /// <summary>
    /// Applies new storage settings to the resolved directories.
    /// </summary>
    void Reload(StorageSettings storage);
    string ValidatePath(string path);
}
