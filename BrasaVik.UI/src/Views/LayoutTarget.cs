using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace BrasaVik.UI.Views;

/// <summary>
/// Service provider handed to the code-built layouts (the compiled form of their missing .axaml): it names the
/// view as the target, which DynamicResourceExtension needs to resolve resources, and gives StaticResourceExtension
/// the view and the application as the parents to look resources up in.
/// </summary>
internal sealed class LayoutTarget(object target) : IServiceProvider, IProvideValueTarget, IAvaloniaXamlIlParentStackProvider
{
    public object TargetObject => target;
    public object TargetProperty => target;
    public IEnumerable<object> Parents => Application.Current is { } app ? [target, app] : [target];
    public object? GetService(Type serviceType) =>
        serviceType == typeof(IProvideValueTarget) || serviceType == typeof(IAvaloniaXamlIlParentStackProvider) ? this : null;
}
