/*
 * Builds deterministic sync row ids so that two devices creating the same entity independently get
 * the same id. Each public method rejects null or whitespace input, lowercases ASCII letters for
 * names, phrases and words, and passes an entity-type tag plus the parts to Derive. Derive
 * length-prefixes every piece, hashes the UTF-8 text with SHA-256, and base64url-encodes the first
 * 24 digest bytes behind "nk_".
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BrasaVik.Shared.Sync;

/// <summary>
/// Deterministic, two-device-convergent IDs for user-visible sync rows.
/// </summary>
public static class SyncNaturalKey
{
    public const string Prefix = "nk_";
    /// <summary>
    /// 3 prefix characters plus 32 base64 characters for 24 bytes (24 / 3 * 4 = 32), with no
    /// padding since 24 is a multiple of 3.
    /// </summary>
    public const int IdLength = 35;
    private const int DigestBytes = 24;

    private const string CommandMappingGroupType = "command_mapping_group";
    private const string CommandMappingType = "command_mapping";
    private const string RecognitionWordType = "recognition_word";
    private const string AppFavoriteType = "app_favorite";
    private const string AiModelType = "ai_model";

    public static string ForCommandMappingGroup(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return Derive(CommandMappingGroupType, NormalizeNoCase(name));
    }

    public static string ForCommandMapping(string spokenPhrase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(spokenPhrase);
        return Derive(CommandMappingType, NormalizeNoCase(spokenPhrase));
    }

    public static string ForRecognitionWord(string word)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(word);
        return Derive(RecognitionWordType, NormalizeNoCase(word));
    }

    public static string ForAppFavorite(string appIdentifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appIdentifier);
        // App identifiers and AI model parts are hashed exactly as given, so "Foo" and "foo" yield
        // different ids.
        return Derive(AppFavoriteType, appIdentifier);
    }

    public static string ForAiModel(string providerId, string modelId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        return Derive(AiModelType, providerId, modelId);
    }

    /// <summary>
    /// Lowercases only ASCII A–Z by adding 32, so 'K' becomes 'k' while non-ASCII letters stay
    /// unchanged and the current culture never affects the result.
    /// </summary>
    private static string NormalizeNoCase(string value) => string.Create(value.Length, value, static (destination, source) =>
    {
        for (var index = 0; index < source.Length; index++)
        {
            var character = source[index];
            destination[index] = character is >= 'A' and <= 'Z'
                ? (char)(character + 32)
                : character;
        }
    });

    private static string Derive(string entityType, params string[] normalizedParts)
    {
        var canonical = new StringBuilder();
        AppendFramed(canonical, entityType);
        foreach (var part in normalizedParts)
        {
            AppendFramed(canonical, part);
        }

        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToString()));
        return Prefix + ToBase64Url(digest.AsSpan(0, DigestBytes));
    }

    /// <summary>
    /// Writes the UTF-8 byte count, a colon, then the text. Parts ("ab","c") frame as "2:ab1:c" and
    /// ("a","bc") as "1:a2:bc", so different splits never hash to the same input.
    /// </summary>
    private static void AppendFramed(StringBuilder canonical, string value)
    {
        canonical.Append(Encoding.UTF8.GetByteCount(value).ToString(CultureInfo.InvariantCulture))
            .Append(':')
            .Append(value);
    }

    private static string ToBase64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes, Base64FormattingOptions.None)
            .Replace('+', '-')
            .Replace('/', '_');
}
