/*
 * When shown in a window, passes the enclosing Window to its view model and then awaits that view
 * model's loading.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class CustomVocabularySection : UserControl
{
    public CustomVocabularySection()
    {
        InitializeComponent();
    }

    protected override async void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        if (DataContext is CustomVocabularyViewModel vm)
        {
            // Assigned before LoadAsync so the window is already set while loading runs; null if
            // no Window encloses this control.
            vm.OwnerWindow = this.FindAncestorOfType<Window>();
            await vm.LoadAsync();
        }
    }
}
