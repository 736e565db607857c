namespace BrasaVik.UI.ViewModels;

/// <summary>An enum value with its localized label, for pickers.</summary>
public sealed record EnumDisplayItem<T>(T Value, string DisplayName)
{
    public override string ToString() => DisplayName;
}
