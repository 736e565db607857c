/*
 * Avalonia user control whose constructor only builds its layout from the matching XAML markup.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace BrasaVik.UI.Views.Settings
{
    /// <inheritdoc />
    public partial class OnDeviceModelsView : UserControl
    {
        public OnDeviceModelsView()
        {
            // Named child controls exist only after this call returns.
            InitializeComponent();
        }
    }
}
