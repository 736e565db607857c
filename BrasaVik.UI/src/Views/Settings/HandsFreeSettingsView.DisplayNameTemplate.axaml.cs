/*
 * Supplies one shared item template that shows each bound item's DisplayName text in a TextBlock.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
namespace BrasaVik.UI.Views.Settings
{
    public partial class HandsFreeSettingsView : UserControl
    {
        /// <summary>
        /// The template accepts any item type; the reflection binding finds DisplayName on whatever
        /// object becomes the TextBlock's DataContext at runtime.
        /// </summary>
        private static readonly FuncDataTemplate<object> DisplayNameItemTemplate =
            new FuncDataTemplate<object>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new ReflectionBinding("DisplayName")
            });

    }
}
