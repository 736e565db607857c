/*
 * Builds the TextBlock controls used as item templates in the general settings view. Each static
 * builder returns a new TextBlock whose Text is bound either to the current item's DisplayName
 * property or to the item itself. None of the bindings name a source, so each resolves against
 * whatever data context the hosting items control gives the new TextBlock. Nothing is shared
 * between calls.
 */
using Avalonia.Controls;
using Avalonia.Data;

namespace BrasaVik.UI.Views.Settings;

public partial class GeneralSettingsView : UserControl
{
    private partial class TextItemTemplates
    {
        /// <summary>
        /// Each Build method returns a fresh control per call, so one templated item never shares a
        /// TextBlock with another. BuildDisplayNameItem1 through BuildDisplayNameItem9 are identical; changing the shown
        /// property in one leaves the others alone.
        /// </summary>
        public static object BuildDisplayNameItem1(System.IServiceProvider serviceProvider)
        {
            // The ! prefix on TextProperty turns this indexer into a binding assignment, so Text
            // follows DisplayName on the item that becomes this TextBlock's data context; for
            // example, an item whose DisplayName is "Theme" shows Theme.
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object BuildDisplayNameItem2(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object BuildDisplayNameItem3(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object BuildDisplayNameItem4(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object BuildDisplayNameItem5(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object BuildDisplayNameItem6(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object BuildDisplayNameItem7(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object BuildDisplayNameItem8(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object BuildDisplayNameItem9(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        /// <summary>
        /// BuildValueItem1 through BuildValueItem4 show the bound value itself instead of a named property.
        /// </summary>
        public static object BuildValueItem1(System.IServiceProvider serviceProvider)
        {
            // A Binding with no path targets the data context itself, so an item that is the
            // string "Dark" is shown as Dark, instead of being read through one of its properties.
            return new TextBlock { [!TextBlock.TextProperty] = new Binding() };
        }
        public static object BuildValueItem2(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding() };
        }
        public static object BuildValueItem3(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding() };
        }
        public static object BuildValueItem4(System.IServiceProvider serviceProvider)
        {
            // No converter or string format is set here, so the shown text comes from the
            // binding's default conversion of the item.
            return new TextBlock { [!TextBlock.TextProperty] = new Binding() };
        }
    }
}
