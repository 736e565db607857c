/*
 * Builds the import-choice window from a bundle preview. The private constructor localizes the
 * text and sets each category checkbox's enabled and default state from the preview counts. It
 * also hooks checkbox changes so Import stays enabled only while something is checked. ShowAsync
 * constructs the dialog, awaits the modal close, then reads Result, which only the Import handler
 * assigns.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrasaVik.UI.Localization;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.UI.Views;

/// <summary>
/// Modal dialog that asks the user what to import from an exported bundle
/// and shows how much of each kind it contains.
/// </summary>
public partial class ImportSelectionDialog : Window
{
    /// <summary>The user's selection. Set when the user clicks Import.</summary>
    public BundleImportSelection Result { get; private set; }

    /// <summary>Avalonia/XAML constructor (design-time and runtime).</summary>
    public ImportSelectionDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent creates the named controls
    /// before this body touches them.
    /// </summary>
    private ImportSelectionDialog(BundlePreview preview, string fileName)
        : this()
    {
        // Runtime-construction path: translate explicitly here.
        // Each section header carries its count inline.
        var loc = App.Services?.GetService<ILocalizationService>();
        Title = L(loc, "settings.commandMappings.import.dialogTitle", "Import Voice Commands");
        TitleText.Text = Title;
        // Without a localization service the file name is baked into the English fallback; with
        // one, it is passed as a format argument instead.
        SubtitleText.Text = L(loc, "settings.commandMappings.import.chooseWhat", $"Choose what to import from “{fileName}”.", fileName);
        CancelButton.Content = L(loc, "common.cancel", "Cancel");
        ImportButton.Content = L(loc, "settings.commandMappings.import.confirmButton", "Import");

        // Groups and mappings both count toward enabling the commands option, so 0 groups and 3
        // commands still gives 3 and enables it.
        int totalCommands = preview.GroupCount + preview.MappingCount;
        CommandsLabel.Text = L(loc, "settings.commandMappings.import.categoryCommands",
            $"Voice commands  ({preview.GroupCount} groups, {preview.MappingCount} commands)",
            preview.GroupCount, preview.MappingCount);
        FavoritesLabel.Text = L(loc, "settings.commandMappings.import.categoryFavorites",
            $"App favorites  ({preview.FavoriteCount})", preview.FavoriteCount);
        VocabularyLabel.Text = L(loc, "settings.commandMappings.import.categoryVocabulary",
            $"Custom vocabulary  ({preview.VocabularyCount} words)", preview.VocabularyCount);

        // Passing the same condition as enabled and defaultOn means a category is checked as soon
        // as it has content.
        ConfigureCheck(CommandsCheck, totalCommands > 0, defaultOn: totalCommands > 0);
        ConfigureCheck(VocabularyCheck, preview.VocabularyCount > 0, defaultOn: preview.VocabularyCount > 0);

        // Favorites are per-OS: favorites exported on another platform may not
        // match apps here, so they are off by default and carry a warning.
        var hasFavorites = preview.FavoriteCount > 0;
        // For example, 5 favorites from another platform gives enabled but unchecked, while 5 from
        // this platform gives enabled and checked.
        var favoritesDefaultOn = hasFavorites && !preview.FavoritesCrossPlatform;
        ConfigureCheck(FavoritesCheck, hasFavorites, defaultOn: favoritesDefaultOn);
        if (hasFavorites && preview.FavoritesCrossPlatform)
        {
            FavoritesWarning.IsVisible = true;
            FavoritesWarning.Text =
                L(loc, "settings.commandMappings.import.crossPlatformWarning",
                    $"⚠ Exported on {PlatformDisplayName(loc, preview.SourcePlatform)} — " +
                    $"may not match apps on this {PlatformDisplayName(loc, preview.CurrentPlatform)} machine.",
                    PlatformDisplayName(loc, preview.SourcePlatform),
                    PlatformDisplayName(loc, preview.CurrentPlatform));
        }

        CommandsCheck.IsCheckedChanged += (_, _) => UpdateImportEnabled();
        FavoritesCheck.IsCheckedChanged += (_, _) => UpdateImportEnabled();
        VocabularyCheck.IsCheckedChanged += (_, _) => UpdateImportEnabled();
        // Runs once after hooking the handlers so the button reflects the initial defaults; if
        // every count is zero, all boxes are disabled and Import starts disabled.
        UpdateImportEnabled();
    }

    /// <summary>
    /// When a service exists its string wins and the fallback is ignored; arguments are forwarded
    /// only when present, so parameterless keys use the single-argument overload.
    /// </summary>
    private static string L(ILocalizationService? loc, string key, string fallback,
        params object?[] args)
    {
        if (loc != null)
        {
            return args.Length != 0 ? loc.GetString(key, args) : loc.GetString(key);
        }
        return fallback;
    }

    /// <summary>
    /// Shows the dialog modally over <paramref name="owner"/> and returns the
    /// selection the user confirmed; it stays unset if the user cancels.
    /// </summary>
    public static async Task<BundleImportSelection> ShowAsync(
        Window owner, BundlePreview preview, string fileName)
    {
        var dialog = new ImportSelectionDialog(preview, fileName);
        await dialog.ShowDialog(owner);
        return dialog.Result;
    }

    private static void ConfigureCheck(CheckBox box, bool enabled, bool defaultOn)
    {
        box.IsEnabled = enabled;
        // A disabled box is always left unchecked, so a category with no content can never reach
        // Result.
        box.IsChecked = enabled && defaultOn;
    }

    private void UpdateImportEnabled()
    {
        // IsChecked is nullable, so comparing with true treats an indeterminate or null state as
        // unchecked.
        ImportButton.IsEnabled = CommandsCheck.IsChecked == true
            || FavoritesCheck.IsChecked == true
            || VocabularyCheck.IsChecked == true;
    }

    /// <summary>
    /// Platform identifiers match only these exact lowercase values; anything else, including null,
    /// gets the generic label.
    /// </summary>
    private static string PlatformDisplayName(ILocalizationService? loc, string? platform) => platform switch
    {
        "windows" => L(loc, "settings.commandMappings.platform.windows", "Windows"),
        "macos" => L(loc, "settings.commandMappings.platform.macos", "macOS"),
        "linux" => L(loc, "settings.commandMappings.platform.linux", "Linux"),
        _ => L(loc, "settings.commandMappings.platform.other", "another OS"),
    };

    private void OnImportClick(object? sender, RoutedEventArgs e)
    {
        // Captures the three boxes as they are at click time.
        Result = new BundleImportSelection(
            CommandsCheck.IsChecked == true,
            FavoritesCheck.IsChecked == true,
            VocabularyCheck.IsChecked == true);
        Close();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // Closes without assigning Result, so ShowAsync returns its default value.
        Close();
    }
}
