using BrasaVik.Abstractions.Settings;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Unified item shown in pipeline model pickers (Transcription Model, Refinement Model).
///
/// Two categories share this type:
/// <list type="bullet">
///   <item><description><see cref="ModelCategory.Platform"/> — an API-backed model registered on
///     a provider (OpenAI / Anthropic / Google); <see cref="ModelId"/> is the platform model GUID
///     and <see cref="IsLocal"/> is <c>false</c>.</description></item>
///   <item><description><see cref="ModelCategory.Local"/> — an on-device model from the shipped
///     catalog (downloaded via the model manager or the Ollama manager) OR a custom Ollama tag
///     the user has pulled; <see cref="ModelId"/> is a LOCAL id (never collides with a platform
///     GUID) and <see cref="IsLocal"/> is <c>true</c>.</description></item>
/// </list>
/// </summary>
/// <param name="ModelId">
/// Platform GUID, or a local model id for on-device / Ollama entries. Nullable only for
/// "Use global default" picker entries that persist no explicit id.
/// </param>
/// <param name="DisplayName">
/// Primary display label shown in the ComboBox: short model family name (e.g. "Whisper V3 Turbo",
/// "Google: Gemini Flash", "Llama 3.1 8B").
/// </param>
/// <param name="GroupName">
/// Secondary label: provider for Platform entries ("OpenAI", "Anthropic", "Google") or "Local"
/// for on-device entries.
/// </param>
/// <param name="IsLocal">
/// True for on-device (shipped catalog) and Ollama custom-tag entries. False for Platform entries.
/// </param>
/// <param name="Category">What kind of model this entry represents (Platform / Local).</param>
/// <param name="IsDownloaded">
/// Whether the on-device model is downloaded (catalog entries) OR the Ollama tag is pulled
/// (custom tags are always true since they only exist pulled). Platform entries default true.
/// </param>
/// <param name="SizeDisplay">Human-readable size for local rows (e.g. "1.50 GB"); null for Platform.</param>
/// <param name="HintText">Hoverable "what it's best for" hint; null when no metadata.</param>
/// <param name="SpeedRating">0..3; 0 = unrated (suppresses the row's speed gauge).</param>
/// <param name="AccuracyRating">0..3; 0 = unrated (suppresses the row's accuracy gauge).</param>
/// <param name="Creator">Row creator, e.g. "OpenAI"; null hides the creator line.</param>
/// <param name="SupportsRefinement">False hides the Refine badge.</param>
/// <param name="Tier">"Flagship" / "Fast" / "Fastest"; null hides the tier chip.</param>
/// <param name="IsAvailable">False marks a retired/deprecated model (muted + badge).</param>
public record ModelPickerItem(
    Guid? ModelId,
    string DisplayName,
    string GroupName,
    bool IsLocal,
    ModelCategory Category = ModelCategory.Platform,
    bool IsDownloaded = true,
    string? SizeDisplay = null,
    string? HintText = null,
    int SpeedRating = 0,
    int AccuracyRating = 0,
    string? Creator = null,
    bool SupportsRefinement = false,
    string? Tier = null,
    bool IsAvailable = true,
    int? MaxContextTokens = null)
{
    /// <summary>Combined label used by the ComboBox display template.</summary>
    public string Label => $"{DisplayName}  ({GroupName})";
}
