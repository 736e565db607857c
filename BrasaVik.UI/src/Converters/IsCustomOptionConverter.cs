using Avalonia.Data.Converters;
using System.Globalization;

namespace BrasaVik.UI.Converters;

/// <summary>True for the "custom" option of a picker list (shown with a PRO badge).</summary>
public sealed class IsCustomOptionConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value?.ToString()?.Contains("Custom", StringComparison.OrdinalIgnoreCase) == true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
