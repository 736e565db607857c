/*
 * Wraps one injection rule for display. Its properties read the model on every access and raise no
 * change events of their own, so code that changes the model must call NotifyChanged for bindings
 * to pick up the new values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// 单条注入规则的视图模型——已内置规则与用户自定义规则的统一视图，
/// 通过 <see cref="IsBuiltIn"/> 区分。
/// </summary>
public class InjectionRuleItemViewModel : ObservableObject
{
    /// <summary>
    /// Turns the rule's mode into display text, and runs again on every ModeLabel read.
    /// </summary>
    private readonly Func<TextInjectionMode, string> _modeLabel;

    public InjectionRuleItemViewModel(InjectionRule model, Func<TextInjectionMode, string> modeLabel)
    {
        Model = model;
        _modeLabel = modeLabel;
    }

    public InjectionRule Model { get; }

    /// <summary>展示用名称：优先 <see cref="InjectionRule.DisplayName"/>，缺省回退到标识符。</summary>
    public string Title => string.IsNullOrWhiteSpace(Model.DisplayName) ? Model.AppIdentifier : Model.DisplayName;

    public string AppIdentifier => Model.AppIdentifier;

    /// <summary>
    /// Null becomes an empty string so bindings never see null, while HasWindowTitle treats null
    /// and empty alike as having no title filter.
    /// </summary>
    public string WindowTitleContains => Model.WindowTitleContains ?? "";

    public bool HasWindowTitle => !string.IsNullOrEmpty(Model.WindowTitleContains);

    public string ModeLabel => _modeLabel(Model.Mode);

    public bool IsBuiltIn => Model.IsBuiltIn;

    public bool IsEnabled => Model.IsEnabled;

    /// <summary>外部修改 <see cref="Model"/> 后刷新所有绑定属性。</summary>
    public void NotifyChanged()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(AppIdentifier));
        OnPropertyChanged(nameof(WindowTitleContains));
        OnPropertyChanged(nameof(HasWindowTitle));
        OnPropertyChanged(nameof(ModeLabel));
        OnPropertyChanged(nameof(IsBuiltIn));
        OnPropertyChanged(nameof(IsEnabled));
    }
}
