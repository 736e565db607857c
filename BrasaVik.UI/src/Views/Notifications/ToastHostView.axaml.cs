/*
 * Avalonia user control whose code-behind only loads its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrasaVik.UI.Views.Notifications;

public partial class ToastHostView : UserControl
{
    public ToastHostView() => InitializeComponent();
}
