/*
 * Wraps async byte writes and file replacement from a source path to a destination.
 */
namespace BrasaVik.Core.Dictionary;

internal interface IDictionaryFileOperations
{
    Task WriteAllBytesAsync(string path, byte[] bytes);
    void Replace(string source, string destination);
}
