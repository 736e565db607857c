using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace BrasaVik.UI.ViewModels;

/// <summary>
/// Represents a single app entry in the usage statistics dialog's Top Apps list.
/// </summary>
public class TopAppEntry
{
    /// <summary>Display name of the application.</summary>
    public string AppName { get; init; } = "";

    /// <summary>Dictation count for this app.</summary>
    public int Count { get; init; }

    /// <summary>Fraction of the maximum app count — used for proportional bar width.</summary>
    public double BarWidthFraction { get; init; }
}

/// <summary>
/// Converts a fraction (0-1) to a pixel width within a proportional bar.
/// Max width is 150 pixels.
/// </summary>
public sealed class FractionToWidthConverter : IValueConverter
{
    /// <summary>
    /// Shared stateless instance for use from XAML.
    /// </summary>
    public static readonly FractionToWidthConverter Instance = new();

    private const double MaxBarWidth = 150.0;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-double input, including null, gives zero width; fractions are not clamped, so values
        // above 1 exceed 150 px.
        if (value is double d)
            return d * MaxBarWidth;
        return 0.0;
    }

    /// <summary>
    /// One-way conversion only.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
