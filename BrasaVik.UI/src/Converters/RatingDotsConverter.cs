using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace BrasaVik.UI.Converters;

/// <summary>
/// Renders an int 0–10 as a 10-dot progress bar (●◦).
/// Out-of-range inputs are clamped; non-int values render as all empty dots.
/// </summary>
public sealed class RatingDotsConverter : IValueConverter
{
    /// <summary>Singleton instance for XAML resource binding.</summary>
    public static readonly RatingDotsConverter Instance = new();

    /// <inheritdoc />
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Clamping keeps both string lengths non-negative, so 12 renders as ten filled dots and -3
        // as ten empty dots.
        var rating = value is int r ? Math.Clamp(r, 0, 10) : 0;
        return new string('●', rating) + new string('◦', 10 - rating);
    }

    /// <inheritdoc />
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
