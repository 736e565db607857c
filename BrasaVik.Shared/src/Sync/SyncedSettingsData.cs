using System.Text.Json.Serialization;

namespace BrasaVik.Shared.Sync;

/// <summary>
/// Vocabulary entry synced by the cross-device sync wire.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><c>term</c> — the word the engine recognizes (for example
///     <c>"Kubernetes"</c>).</item>
///   <item><c>replacement</c> — the canonical form text should be
///     rewritten to (for example <c>"K8s"</c>). An empty string means
///     "no canonical rewrite; just keep <c>term</c>".</item>
/// </list>
/// </remarks>
public sealed class VocabEntry
{
    [JsonIgnore]
    public bool HasReplacement => !string.IsNullOrWhiteSpace(Replacement);

    [JsonIgnore]
    public string Canonical => HasReplacement ? Replacement : Term;

    /// <summary>
    /// The spoken / recognized term (for example <c>"Kubernetes"</c>).
    /// </summary>
    [JsonPropertyName("term")]
    public string Term { get; set; } = "";

    /// <summary>
    /// The canonical replacement text (for example <c>"K8s"</c>).
    /// Empty string means "keep the term as-is".
    /// </summary>
    [JsonPropertyName("replacement")]
    public string Replacement { get; set; } = "";
}

/// <summary>
/// Wire shape for the synced settings payload.
/// </summary>
/// <remarks>
/// <list type="number">
///   <item>Empty string is "unset" for <see cref="PersonalContext"/>,
///     not <c>null</c>.</item>
///   <item>All fields default to safe empty / true values so absent
///     keys read cleanly.</item>
/// </list>
/// </remarks>
public sealed class SyncedSettingsData
{
    /// <summary>
    /// "Share personal context with cloud providers" flag. Default true.
    /// </summary>
    [JsonPropertyName("personalContextCloud")]
    public bool PersonalContextCloud { get; set; } = true;

    /// <summary>
    /// Master "share settings & context across devices" gate for the global layer (personal context + vocabulary).
    /// </summary>
    [JsonPropertyName("globalLayerMaster")]
    public bool GlobalLayerMaster { get; set; }

    /// <summary>
    /// Free-text personal context. Empty string means "no context set".
    /// </summary>
    [JsonPropertyName("personalContext")]
    public string PersonalContext { get; set; } = "";

    /// <summary>
    /// "Share custom vocabulary with cloud providers" flag. Default true.
    /// </summary>
    [JsonPropertyName("customVocabularyCloud")]
    public bool CustomVocabularyCloud { get; set; } = true;

    /// <summary>
    /// Custom words and phrases added by the user. Empty list means "no
    /// vocabulary set".
    /// </summary>
    [JsonPropertyName("customVocabulary")]
    public List<VocabEntry> CustomVocabulary { get; set; } = new();

    /// <summary>
    /// ISO 8601 UTC timestamp.
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAtUtc { get; set; }
}
