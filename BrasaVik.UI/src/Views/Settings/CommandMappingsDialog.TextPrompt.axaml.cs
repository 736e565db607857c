/*
 * Supplies code-built UI pieces for the command-mappings dialog: a shared path geometry, a data
 * template that renders each placeholder item as a button, and a modal text prompt. Each templated
 * button shows its item wrapped in braces. Clicking it runs the InsertPlaceholderCommand on the
 * hosting window's DataContext, passing the item. The prompt builds a small window, awaits
 * ShowDialog, and returns whatever text its handlers captured.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
#pragma warning disable CS0436

namespace BrasaVik.UI.Views.Settings
{
    public partial class CommandMappingsDialog : Window
    {
        /// <summary>
        /// Parsed once into a static field, so every use shares one geometry instance.
        /// </summary>
        private static readonly Geometry ChevronUpGeometry = StreamGeometry.Parse("M6 15l6-6 6 6");

        /// <summary>
        /// Both factory parameters are ignored; content and parameter come from bindings against
        /// the button's DataContext, which is the item being templated.
        /// </summary>
        private static readonly FuncDataTemplate<object> PlaceholderButtonTemplate = new((_, _) =>
        {
            var button = new Button
            {
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(8d, 4d, 8d, 4d),
                Margin = new Thickness(0d, 1d, 0d, 1d),
                FontSize = 12d,
            };

            // StringFormat "{{{0}}}" wraps the item in escaped braces, so an item "name" is shown as "{name}", the
            // token the button inserts.
            button.Bind(ContentControl.ContentProperty, new Binding { StringFormat = "{{{0}}}" });
            // The command is resolved on the nearest ancestor Window's DataContext, because the
            // button's own DataContext is the placeholder item and has no such command.
            button.Bind(Button.CommandProperty, new Binding("DataContext.InsertPlaceholderCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // A path-less Binding yields the DataContext itself, so the item is passed as the
            // command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // Resource observables re-apply the foreground and font if the "Ink" or "MonoFont"
            // resources change after creation.
            button.Bind(TemplatedControl.ForegroundProperty, button.GetResourceObservable("Ink"));
            button.Bind(TemplatedControl.FontFamilyProperty, button.GetResourceObservable("MonoFont"));

            return button;
        });

        /// <summary>
        /// Pops up a minimal inline text prompt and returns the typed value (or null on cancel).
        /// </summary>
        private static async Task<string?> PromptForTextAsync(string placeholder, string title, Window owner)
        {
            // Only Create or Enter assign result, so closing by Cancel, Escape or the window frame
            // leaves it null.
            string? result = null;
            var textBox = new TextBox { PlaceholderText = placeholder, MinWidth = 280d, Margin = new Thickness(0d, 8d, 0d, 0d) };

            var okButton = new Button { Content = "Create", MinWidth = 80d, HorizontalContentAlignment = HorizontalAlignment.Center };
            var cancelButton = new Button { Content = "Cancel", MinWidth = 80d, HorizontalContentAlignment = HorizontalAlignment.Center };

            var buttonRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8d, Margin = new Thickness(0d, 12d, 0d, 0d) };
            // Cancel is added first, so Create ends up rightmost in the right-aligned row.
            buttonRow.Children.Add(cancelButton);
            buttonRow.Children.Add(okButton);

            var promptWindow = new Window
            {
                Title = title,
                Content = new StackPanel { Margin = new Thickness(20d), Children = { textBox, buttonRow } },
                Width = 360d,
                SizeToContent = Avalonia.Controls.SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowDecorations = WindowDecorations.Full,
                CanResize = false,
                Background = owner.Background,
            };

            // result is assigned before Close, so it is set by the time ShowDialog completes; the
            // text is returned untrimmed and unchecked.
            okButton.Click += (_, _) => { result = textBox.Text; promptWindow.Close(); };
            cancelButton.Click += (_, _) => promptWindow.Close();
            textBox.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { result = textBox.Text; promptWindow.Close(); } if (e.Key == Avalonia.Input.Key.Escape) promptWindow.Close(); };

            // Focus is set once the window opens, so typing can start without a click.
            promptWindow.Opened += (_, _) => textBox.Focus();

            // Blocks the owner modally and resumes only after one of the handlers above closes the
            // window.
            await promptWindow.ShowDialog(owner);
            return result;
        }
    }
}
