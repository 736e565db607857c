using BrasaVik.Abstractions.Storage;

namespace BrasaVik.Core.Dictionary;

/// <summary>Default <see cref="IDictionaryFileOperations"/> backed by System.IO.</summary>
internal sealed class AtomicFileOperations : IDictionaryFileOperations
{
    public static readonly AtomicFileOperations Instance = new();

    public async Task WriteAllBytesAsync(string path, byte[] bytes)
    {
        // FileMode.Create truncates an existing file, so callers write to a temporary path and
        // then call Replace.
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await stream.WriteAsync(bytes).ConfigureAwait(false);
        // Flush to disk before the caller renames — otherwise a power loss mid-
        // write leaves an empty file sitting where the last good snapshot was.
        stream.Flush(flushToDisk: true);
    }

    public void Replace(string source, string destination)
        => AtomicRename.Replace(source, destination, null);
}
