namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// User-facing theme preference. System = follow OS, Light/Dark = explicit override.
/// </summary>
public enum AppThemePreference
{
    System,
    Light,
    Dark
}
