using Avalonia.Controls;
using Avalonia.Data;

namespace BrasaVik.UI.Views.Settings;

public partial class GeneralSettingsView : UserControl
{
    private partial class XamlClosure_30
    {
        /// <summary>
        /// Each Build method returns a fresh control per call, so one templated item never shares a
        /// TextBlock with another. Build_7 through Build_15 are identical; changing the shown
        /// property in one leaves the others alone.
        /// </summary>
        public static object Build_7(System.IServiceProvider serviceProvider)
        {
            // Builds one item's visual: a TextBlock whose Text follows the item's DisplayName
            // property. The service provider is not used.
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object Build_8(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object Build_9(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object Build_10(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object Build_11(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object Build_12(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object Build_13(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object Build_14(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        public static object Build_15(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") };
        }
        /// <summary>
        /// Build_16 through Build_19 show the bound value itself instead of a named property.
        /// </summary>
        public static object Build_16(System.IServiceProvider serviceProvider)
        {
            // Binding() has no path, so the text is the data item itself (each list entry), shown
            // through its string form, rather than a property of it.
            return new TextBlock { [!TextBlock.TextProperty] = new Binding() };
        }
        public static object Build_17(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding() };
        }
        public static object Build_18(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding() };
        }
        public static object Build_19(System.IServiceProvider serviceProvider)
        {
            return new TextBlock { [!TextBlock.TextProperty] = new Binding() };
        }
    }
}
