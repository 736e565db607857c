namespace BrasaVik.Abstractions.Settings;

/// <summary>Where a model in the pickers comes from.</summary>
public enum ModelCategory
{
    Platform,
    Cloud,
    OnDevice,
    Byok
}
