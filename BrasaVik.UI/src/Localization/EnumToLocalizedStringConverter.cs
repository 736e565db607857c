using System;
using System.Globalization;
using Avalonia.Data.Converters;
using BrasaVik.Abstractions.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.UI.Localization;

/// <summary>
/// Generic enum → localized-string converter for Avalonia bindings.
/// Maps enum members to <c>enum.{EnumName}.{MemberName}</c> keys, resolves
/// via <see cref="ILocalizationService.GetString"/>. If no entry exists,
/// falls back to the raw enum name so the UI never shows a missing-key
/// placeholder — falls back gracefully when the DI container isn't ready yet.
/// </summary>
public class EnumToLocalizedStringConverter : IValueConverter
{
    /// <summary>
    /// Shared instance for XAML {x:Static} use; the converter holds no state.
    /// </summary>
    public static readonly EnumToLocalizedStringConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Enum enumValue)
            return value?.ToString() ?? string.Empty;

        // App.Services may be null during early XAML load; the raw member name is shown then.
        var locService = App.Services?.GetService<ILocalizationService>();
        if (locService == null)
            return enumValue.ToString();

        var enumName = enumValue.GetType().Name;
        var memberName = enumValue.ToString();
        // Only the first letter of each part is lowercased: OverlayPosition.BottomRight becomes
        // enum.overlayPosition.bottomRight. Flags combinations render as "A, B" and produce a key
        // that never matches.
        var key = $"enum.{char.ToLowerInvariant(enumName[0])}{enumName[1..]}.{char.ToLowerInvariant(memberName[0])}{memberName[1..]}";
        var translated = locService.GetString(key);

        // ILocalizationService.GetString returns the key itself when no translation exists.
        return translated == key ? memberName : translated;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Dedicated converter for Settings.DefaultModelType string values
/// (<c>batch</c> / <c>streaming</c>) → localized display text via key
/// <c>enum.modelType.batch</c> / <c>enum.modelType.streaming</c>.
/// Using a separate converter (not reusing <see cref="EnumToLocalizedStringConverter"/>)
/// because this property is a raw string in Settings, not an enum.
/// </summary>
public sealed class ModelTypeToLocalizedConverter : IValueConverter
{
    public static readonly ModelTypeToLocalizedConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Empty strings are rejected here because raw[0] below would throw.
        if (value is not string raw || raw.Length == 0)
            return value?.ToString() ?? string.Empty;

        var locService = App.Services?.GetService<ILocalizationService>();
        if (locService == null)
            return raw;

        // Always lowercase first char so legacy "Batch"/"Streaming" (pre-1.0
        // settings files) still resolve to the canonical key.
        var key = $"enum.modelType.{char.ToLowerInvariant(raw[0])}{raw[1..]}";
        // Unknown values such as "hybrid" resolve to a miss and display unchanged.
        var translated = locService.GetString(key);
        // ILocalizationService.GetString returns the key itself on miss.
        return translated == key ? raw : translated;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
