using Avalonia.Data.Converters;
using System.Globalization;

namespace BrasaVik.UI.Converters;

/// <summary>
/// Returns <c>true</c> when the bound double width is at least the threshold
/// passed in <see cref="Convert(object?, Type, object?, CultureInfo)"/>'s
/// <c>parameter</c> argument (string form, e.g. <c>"540"</c>).
///
/// Used by SetupWindow's HamburgerNav to toggle expand↔collapse
/// at a width breakpoint. Avalonia XAML has no built-in width-trigger; this
/// is the standard converter shape.
///
/// Non-double input, or a missing / unparseable parameter, returns <c>true</c>
/// so the pane stays expanded.
/// </summary>
public sealed class WidthAtLeastConverter : IValueConverter
{
    public static readonly WidthAtLeastConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is double width)
        {
            // The invariant culture keeps "540.5" parsing the same under comma-decimal locales.
            if (double.TryParse(parameter as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var threshold))
                return width >= threshold;
        }
        // Defaulting to true keeps the pane expanded whenever width or threshold is unknown, e.g.
        // before the first layout pass.
        return true;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
