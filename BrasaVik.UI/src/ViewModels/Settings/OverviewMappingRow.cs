using BrasaVik.Core;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// One row on the Overview tab.
/// </summary>
/// <param name="Mapping">Command mapping shown in the row.</param>
/// <param name="FullSentenceTooltip">
/// Full sentence shown as the row's tooltip.
/// </param>
public sealed record OverviewMappingRow(
    CommandMappingItemViewModel Mapping,
    string FullSentenceTooltip);
