namespace BrasaVik.Core.ViewModels.Settings;

/// <summary>
/// The per-command field set scanned for a Commands-tab search query, so the matcher
/// stays decoupled from the app-layer command registry — this record is the narrow seam between
/// the two.
/// </summary>
/// <param name="SpokenPhrase">The user-visible spoken phrase to match.</param>
/// <param name="ActionTypeLabel">Localised short type label of the command's action.</param>
/// <param name="ActionSummary">One-line configured-action summary.</param>
/// <param name="IsSecret">Whether the command is flagged as secret.</param>
public readonly record struct CommandSearchFields(
    string SpokenPhrase,
    string ActionTypeLabel,
    string ActionSummary,
    bool IsSecret);
