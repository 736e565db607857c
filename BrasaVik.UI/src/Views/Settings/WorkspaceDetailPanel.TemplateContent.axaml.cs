/*
 * Creates TextBlocks whose Text is bound to the Status or ScopeFooter property of the data
 * context, returning each as a plain object for use as template content.
 */
namespace BrasaVik.UI.Views.Settings
{
    using Avalonia.Controls;
    using Avalonia.Data;

    public partial class WorkspaceDetailPanel : UserControl
    {
        private static class TemplateContent
        {
            public static object BuildStatusText()
            {
                var textBlock = new TextBlock();
                // The binding path is resolved against whatever DataContext the TextBlock inherits
                // once it is placed in a tree.
                textBlock.Bind(TextBlock.TextProperty, new Binding("Status"));
                return textBlock;
            }

            public static object BuildScopeFooterText()
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding("ScopeFooter"));
                return textBlock;
            }
        }
    }
}
