/*
 * Holds saved clipboard content as raw bytes plus its format name.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public class ClipboardBackup
{
    public required byte[] Data { get; init; }
    public required string Format { get; init; }
}
