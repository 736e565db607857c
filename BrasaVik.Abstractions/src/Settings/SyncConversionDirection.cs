namespace BrasaVik.Abstractions.Settings;

/// <summary>Desired conversion direction; enable/disable are unambiguous toward exactly one privacy mode.</summary>
public enum SyncConversionDirection
{
    None,
    ToPrivate,
    ToStandard,
}
