/*
 * Wraps a CommandTemplate for list display, passing its fields through as read-only properties and
 * adding selection, conflict and favorite flags whose generated properties raise change
 * notifications.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Audio;
using BrasaVik.UI.Services;
using BrasaVik.UI.Views;
using BrasaVik.Core.Localization;

namespace BrasaVik.UI.ViewModels.Settings;

public sealed partial class TemplateRow : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _hasConflict;
    [ObservableProperty] private bool _isFavorite;

    public TemplateRow(CommandTemplate template) => Template = template;

    public CommandTemplate Template { get; }
    /// <summary>
    /// These read Template on every access and raise no change notifications, so a changed template
    /// field shows only when the view reads it again.
    /// </summary>
    public string Name => Template.Name;
    public string Description => Template.Description;
    public string Icon => Template.Icon;
    public string SpokenPhrase => Template.SpokenPhrase;
    /// <summary>
    /// Shows whatever ActionType's ToString returns, not a localized label.
    /// </summary>
    public string ActionLabel => Template.ActionType.ToString();
    public bool IsProOnly => Template.IsProOnly;
    public string SuggestedGroup => Template.SuggestedGroup;
}
