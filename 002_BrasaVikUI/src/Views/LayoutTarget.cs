using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Views;

/// <summary>
/// Service provider handed to the code-built layouts (the compiled form of their missing .axaml): it names the
/// view as the target, which DynamicResourceExtension needs to resolve resources.
/// </summary>
internal sealed class LayoutTarget(object target) : IServiceProvider, IProvideValueTarget
{
    public object TargetObject => target;
    public object TargetProperty => target;
    public object? GetService(Type serviceType) => serviceType == typeof(IProvideValueTarget) ? this : null;
}
