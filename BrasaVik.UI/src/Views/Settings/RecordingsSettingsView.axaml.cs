/*
 * Avalonia user control whose constructor only loads the layout declared in its XAML markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace BrasaVik.UI.Views.Settings;

public partial class RecordingsSettingsView : UserControl
{
    public RecordingsSettingsView()
    {
        InitializeComponent();
    }
}
