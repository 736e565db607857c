/*
 * Maps the stored theme preference onto the running Avalonia application's requested theme
 * variant, and any value other than Light or Dark follows the system default.
 */
using Avalonia;
using Avalonia.Styling;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.UI.Services;

public static class ThemeApplier
{
    public static void Apply(AppThemePreference pref)
    {
        // Does nothing before an Application exists.
        if (Application.Current is null) return;

        Application.Current.RequestedThemeVariant = pref switch
        {
            AppThemePreference.Light => ThemeVariant.Light,
            AppThemePreference.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }
}
