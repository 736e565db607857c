using BrasaVik.Abstractions.Settings;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>Couples a <see cref="HistoryRetention"/> value with its user-facing label.</summary>
public sealed record RetentionOption(HistoryRetention Value, string Label);
