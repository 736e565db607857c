/*
 * Avalonia user control whose constructor builds its content from paired XAML markup.
 */
using Avalonia.Controls;

namespace BrasaVik.UI.Views.Settings;

/// <summary>
/// 个人词汇 / 用户上下文设置视图。
/// </summary>
public partial class PersonalContextSettingsView : UserControl
{
    public PersonalContextSettingsView()
    {
        // Loading the XAML here creates the control's declared child elements.
        this.InitializeComponent(loadXaml: true);
    }
}
