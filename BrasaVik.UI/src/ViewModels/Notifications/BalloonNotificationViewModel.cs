/*
 * Holds the bindable state of one balloon notification: source-generated observable fields, plus
 * computed properties whose change notices are raised by hand from the generated On…Changed hooks
 * and from the action list's CollectionChanged. Dismiss and SubmitText do no work themselves; they
 * raise DismissRequested and TextSubmitted for whoever owns the balloon. SecondsRemaining is only
 * displayed here, and nothing in this file decrements it. BalloonActionViewModel pairs one button
 * label with its click callback.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Notifications;

namespace BrasaVik.UI.ViewModels.Notifications;

public partial class BalloonNotificationViewModel : ObservableObject
{
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string? _subtitle;
    [ObservableProperty] private Bitmap? _icon;
    [ObservableProperty] private BalloonSeverity _severity;
    [ObservableProperty] private bool _showTextInput;
    [ObservableProperty] private string _textInputValue = "";
    [ObservableProperty] private string? _textInputPlaceholder;
    [ObservableProperty] private TimeSpan? _countdownDuration;
    [ObservableProperty] private bool _isCollapsed;
    [ObservableProperty] private int _secondsRemaining;
    [ObservableProperty] private bool _hasLiveCounter;

    public ObservableCollection<BalloonActionViewModel> Actions { get; } = new();
    public bool HasActions => Actions.Count > 0;

    public BalloonNotificationViewModel()
    {
        // HasActions is computed, so without this relay a binding would keep its first value after
        // actions are added or removed.
        Actions.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasActions));
    }

    /// <summary>
    /// False when the duration is null or not positive: 5 s gives true, and TimeSpan.Zero gives
    /// false.
    /// </summary>
    public bool HasCountdown => CountdownDuration is { } d && d > TimeSpan.Zero;

    public string CountdownText => $"{SecondsRemaining}s";

    public bool IsExpanded => !IsCollapsed;

    /// <summary>
    /// The icon, colour and brush all derive from Severity, so each one must be re-announced here
    /// or bound views keep the old look.
    /// </summary>
    partial void OnSeverityChanged(BalloonSeverity value)
    {
        OnPropertyChanged(nameof(SeverityIcon));
        OnPropertyChanged(nameof(SeverityAccentColor));
        OnPropertyChanged(nameof(SeverityAccentBrush));
    }

    public string SeverityIcon => Severity switch
    {
        BalloonSeverity.Success => "✓",
        BalloonSeverity.Warning => "⚠",
        BalloonSeverity.Error => "✕",
        _ => "ℹ"
    };

    /// <summary>
    /// Any severity other than the three listed falls back to the info glyph above and to this
    /// blue.
    /// </summary>
    public Color SeverityAccentColor => Severity switch
    {
        BalloonSeverity.Success => Color.Parse("#4CAF50"),
        BalloonSeverity.Warning => Color.Parse("#FF9800"),
        BalloonSeverity.Error => Color.Parse("#EF5350"),
        _ => Color.Parse("#42A5F5")
    };

    /// <summary>
    /// Builds a new brush on each read from the current colour.
    /// </summary>
    public IBrush SeverityAccentBrush => new SolidColorBrush(SeverityAccentColor);

    partial void OnCountdownDurationChanged(TimeSpan? value)
    {
        OnPropertyChanged(nameof(HasCountdown));
    }

    partial void OnIsCollapsedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsExpanded));
    }

    partial void OnSecondsRemainingChanged(int value)
    {
        OnPropertyChanged(nameof(CountdownText));
    }

    [RelayCommand]
    private void Dismiss()
    {
        DismissRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void SubmitText()
    {
        // Whitespace-only input is ignored. Otherwise the raw, untrimmed text is sent and the
        // field is left as it was.
        if (!string.IsNullOrWhiteSpace(TextInputValue))
            TextSubmitted?.Invoke(this, TextInputValue);
    }

    public event EventHandler? DismissRequested;
    public event EventHandler<string>? TextSubmitted;
}

public partial class BalloonActionViewModel : ObservableObject
{
    public string Label { get; init; } = "";
    public Action? OnClick { get; init; }

    [RelayCommand]
    private void Execute() => OnClick?.Invoke();
}
