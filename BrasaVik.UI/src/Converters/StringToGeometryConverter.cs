/*
 * Turns a bound path-data string into an Avalonia Geometry for one-way bindings; null, non-string
 * or empty input yields null, and converting back is not supported.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace BrasaVik.UI.Converters;

/// <summary>
/// Converts SVG path data string to Geometry for use in Path.Data binding.
/// </summary>
public sealed class StringToGeometryConverter : IValueConverter
{
    /// <summary>
    /// The converter holds no state, so one shared instance can serve every binding.
    /// </summary>
    public static readonly StringToGeometryConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string pathData && !string.IsNullOrEmpty(pathData))
        {
            return Geometry.Parse(pathData);
        }
        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
