namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Deterministic MD5-derived <see cref="Guid"/> IDs for on-device and platform
/// models. MD5 is used only to get a stable, unique ID for each key, not for
/// cryptographic security.
///
/// Key formats:
///   "ondevice:whisper:{sizeKey}"   — e.g. "ondevice:whisper:small"
///   "ondevice:llm:{modelId}"       — e.g. "ondevice:llm:gemma-3-1b-it"
///   "platform:{apiModelId}"
/// </summary>
public static class DeterministicModelId
{
    /// <summary>
    /// The prefix keeps each model kind in its own key space, so a whisper size and an LLM with the
    /// same name still get different IDs.
    /// </summary>
    public static Guid ForWhisper(string sizeKey) => Generate($"ondevice:whisper:{sizeKey}");

    public static Guid ForLlm(string modelId) => Generate($"ondevice:llm:{modelId}");

    public static Guid ForPlatform(string apiModelId) => Generate($"platform:{apiModelId}");

    /// <summary>
    /// The same key always yields the same ID on every machine, so renaming a key changes the ID
    /// and orphans anything stored under the old one.
    /// </summary>
    private static Guid Generate(string key)
    {
        // MD5's 16-byte hash fills the Guid exactly.
        return new Guid(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes(key)));
    }
}
