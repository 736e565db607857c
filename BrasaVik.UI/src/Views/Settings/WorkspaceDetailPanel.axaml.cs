/*
 * Code-behind for a settings panel that edits one workspace through a WorkspacesSettingsViewModel
 * read from DataContext, mostly via its SelectedWorkspace. Layout code keeps the content width
 * matched to the scroll viewer and switches the AI section between one and two columns as that
 * width changes. Scroll helpers post offset changes to the UI dispatcher so they run after pending
 * layout. Click handlers open flyouts, the tag picker dialog or a file picker and pass the results
 * to view-model methods and commands; the two domain flyouts are built once and cached in fields.
 * A left press on the header drags the window unless it lands on a button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BrasaVik.UI.ViewModels.Settings;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Workspaces;
using Microsoft.Extensions.DependencyInjection;

namespace BrasaVik.UI.Views.Settings;

public partial class WorkspaceDetailPanel : UserControl
{
    /// <summary>
    /// Holds the AI layout mode last applied. It starts null, so the first width always applies a
    /// layout; after that, grid definitions are rebuilt only when the mode flips.
    /// </summary>
    private bool? _aiSingleColumn;
    /// <summary>
    /// Set from the clicked menu item before the file picker is awaited, and read again once a file
    /// has been chosen.
    /// </summary>
    private WorkspaceEntryCategory _pendingFileCategory;
    /// <summary>
    /// Created on first click and reused afterwards, so their items keep the labels and view model
    /// captured when they were built.
    /// </summary>
    private MenuFlyout? _domainContextFlyout;
    private MenuFlyout? _domainVocabFlyout;

    public WorkspaceDetailPanel()
    {
        InitializeComponent();
        // All three entry lists share one template built in code, and each
        // WorkspaceEntryItemViewModel item gets a new control from BuildWorkspaceEntry.
        foreach (var list in new[] { ToneStyleEntriesList, DomainEntriesList, CustomEntriesList })
            list.ItemTemplate = new FuncDataTemplate<WorkspaceEntryItemViewModel>((_, _) => BuildWorkspaceEntry());

        // If no grid with this name is found, the header drag handler is never attached.
        var header = this.FindControl<Grid>("DetailPanelHeader");
        if (header is not null)
        {
            header.PointerPressed += OnHeaderPointerPressed;
        }

        // Keep a Width on the wrapping StackPanel so it can't grow the
        // scrollable context beyond the viewport (would push text out of view).
        // Subtract the scroll viewer's padding so content lines up with the
        // page header and SubHeader above/below the ScrollViewer.
        DetailScrollViewer.SizeChanged += (_, _) => SyncDetailContentWidth();
        // Loaded runs the same sync, so the width is set once the viewer has real bounds.
        Loaded += (_, _) => SyncDetailContentWidth();
    }

    private void SyncDetailContentWidth()
    {
        if (DetailContentRoot is null)
        {
            return;
        }

        var padding = DetailScrollViewer.Padding;
        // Example: a viewer 600 wide with padding 16 on each side gives 600 - 16 - 16 = 568.
        var available = DetailScrollViewer.Bounds.Width - padding.Left - padding.Right;
        // Before layout, the bounds can be narrower than the padding; the clamp keeps the assigned
        // width at zero instead of negative.
        if (available < 0)
        {
            available = 0;
        }

        DetailContentRoot.Width = available;
        // The AI grid reacts to the same padded width that the content root receives.
        ApplyAiColumnLayout(available);
    }

    private void ApplyAiColumnLayout(double availableWidth)
    {
        // If any of the three named elements is missing, the grid layout is left unchanged.
        if (AiTwoColGrid is null || ToneStyleCol is null || DomainCol is null)
        {
            return;
        }

        // A width of zero counts as two-column, so an unmeasured panel is not collapsed. Example:
        // 519 gives single column, while 520 and 0 give two columns.
        var singleColumn = availableWidth > 0 && availableWidth < 520;
        if (_aiSingleColumn == singleColumn)
        {
            return;
        }

        _aiSingleColumn = singleColumn;

        if (singleColumn)
        {
            // Narrow mode stacks the tone/style column above the domain column, and an 8 px top
            // margin replaces the spacer column.
            AiTwoColGrid.ColumnDefinitions = new ColumnDefinitions("*");
            AiTwoColGrid.RowDefinitions = new RowDefinitions("Auto,Auto");
            Grid.SetColumn(ToneStyleCol, 0);
            Grid.SetRow(ToneStyleCol, 0);
            Grid.SetColumn(DomainCol, 0);
            Grid.SetRow(DomainCol, 1);
            DomainCol.Margin = new Thickness(0, 8, 0, 0);
        }
        else
        {
            // Wide mode keeps an 8 px spacer at column 1, so DomainCol moves to column 2 and loses
            // the stacked top margin.
            AiTwoColGrid.ColumnDefinitions = new ColumnDefinitions("*,8,*");
            AiTwoColGrid.RowDefinitions = new RowDefinitions("*");
            Grid.SetColumn(ToneStyleCol, 0);
            Grid.SetRow(ToneStyleCol, 0);
            Grid.SetColumn(DomainCol, 2);
            Grid.SetRow(DomainCol, 0);
            DomainCol.Margin = new Thickness(0);
        }
    }

    /// <summary>
    /// Scrolls until the detail page's extent stabilises, i.e. until newly
    /// committed layout (markdown wrapping, vocabulary chips, flyout popups)
    /// no longer grows the scrollable height.
    /// </summary>
    public void ScrollToKnowledgeEntries()
    {
        // Allows at most six passes. A lastExtent of -1 makes any first extent of 0 or more count
        // as growth.
        ScrollToBottomConverging(remaining: 6, lastExtent: -1);
    }

    private void ScrollToBottomConverging(int remaining, double lastExtent)
    {
        // Render priority lets layout queued earlier run before Extent is read, so each pass sees
        // the latest height.
        Dispatcher.UIThread.Post(
            () =>
            {
                var extent = DetailScrollViewer.Extent.Height;
                DetailScrollViewer.Offset = new Vector(0, extent);
                // Recursion stops when passes run out or when the height grew by no more than 0.5
                // px. Example: extent 1200 recurses with 5 remaining, 1350 recurses with 4, and a
                // second 1350 stops.
                if (remaining > 1 && extent > lastExtent + 0.5)
                {
                    ScrollToBottomConverging(remaining - 1, extent);
                }
            },
            DispatcherPriority.Render);
    }

    private void ScrollToBottom()
    {
        DetailScrollViewer.Offset = new Vector(0, DetailScrollViewer.Extent.Height);
    }

    public void ScrollToTop()
    {
        // Posted at render priority, so the reset applies after layout work queued before it.
        Dispatcher.UIThread.Post(
            () => DetailScrollViewer.Offset = new Vector(0, 0),
            DispatcherPriority.Render);
    }

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press starts a window drag; other buttons pass through untouched.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Presses on a button or anything inside one are left unhandled, so header buttons still
        // get their clicks.
        if (e.Source is Control source && IsButtonOrChild(source))
        {
            return;
        }

        (TopLevel.GetTopLevel(this) as Window)?.BeginMoveDrag(e);
        e.Handled = true;
    }

    private static bool IsButtonOrChild(Control source)
    {
        // Walks the Parent chain up to the root and returns true as soon as the source or any
        // ancestor is a Button.
        for (Control? current = source; current is not null; current = current.Parent as Control)
        {
            if (current is Button)
            {
                return true;
            }
        }

        return false;
    }

    public void OnSelectAiEnhanced(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WorkspacesSettingsViewModel vm && vm.SelectedWorkspace is not null)
        {
            // Only clears the disabled flag and leaves the section's expanded state as it was.
            vm.SelectedWorkspace.AiRefinementDisabled = false;
        }
    }

    public void OnSelectVoiceOnly(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WorkspacesSettingsViewModel vm && vm.SelectedWorkspace is not null)
        {
            vm.SelectedWorkspace.AiRefinementDisabled = true;
            // Unlike the AI-enhanced handler, voice-only also forces the AI section open.
            vm.IsAiExpanded = true;
        }
    }

    private void OnToggleSpeechSection(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WorkspacesSettingsViewModel vm)
        {
            vm.IsSpeechExpanded = !vm.IsSpeechExpanded;
        }
    }

    private void OnToggleAiSection(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WorkspacesSettingsViewModel vm)
        {
            vm.IsAiExpanded = !vm.IsAiExpanded;
        }
    }

    private void OnToggleGlobalLayerSection(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WorkspacesSettingsViewModel vm)
        {
            vm.IsGlobalLayerExpanded = !vm.IsGlobalLayerExpanded;
        }
    }

    private async void OnOpenTagPicker(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkspacesSettingsViewModel vm)
        {
            return;
        }

        if (vm.SelectedWorkspace is null)
        {
            return;
        }

        var ownerWindow = TopLevel.GetTopLevel(this) as Window;

        if (ownerWindow is null)
        {
            return;
        }

        var installedApp = App.Services.GetRequiredService<BrasaVik.Abstractions.SystemIntegration.IInstalledAppService>();
        var localizationService = App.Services.GetRequiredService<ILocalizationService>();

        // Existing tags split on commas, semicolons and line breaks, then are trimmed, and empty
        // pieces are dropped. Example: "a, b;;c" gives a, b, c.
        var existingTags = string.IsNullOrWhiteSpace(vm.SelectedWorkspace.TagsText)
            ? Array.Empty<string>()
            : vm.SelectedWorkspace.TagsText.Split(
                new[] { ',', ';', '\n', '\r' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var selected = await TagPickerDialog.ShowAsync(
            ownerWindow,
            localizationService,
            installedApp,
            existingTags);

        // A null result means the dialog was dismissed, so the tag text stays unchanged.
        if (selected is null)
        {
            return;
        }

        // New selections are compared case-insensitively. Example: with "Slack" already present,
        // picking "slack" and "Zoom" appends only Zoom.
        var existingSet = new HashSet<string>(existingTags, StringComparer.OrdinalIgnoreCase);
        var newTags = selected.Where(t => !existingSet.Contains(t)).ToList();

        if (newTags.Count == 0)
        {
            return;
        }

        // Appends to the trimmed text instead of rebuilding it, so the user's own separators stay.
        // Example: "a; b" plus Zoom becomes "a; b, Zoom".
        var currentText = vm.SelectedWorkspace.TagsText?.Trim() ?? string.Empty;
        var appended = string.Join(", ", newTags);
        vm.SelectedWorkspace.TagsText = string.IsNullOrEmpty(currentText)
            ? appended
            : currentText + ", " + appended;
    }

    private async void OnAddFileWithCategory(object? sender, RoutedEventArgs e)
    {
        // The menu item's Tag must parse as a WorkspaceEntryCategory name; anything else ends the
        // handler before the picker opens.
        if (sender is not MenuItem menuItem || menuItem.Tag is not string tag)
        {
            return;
        }

        if (!Enum.TryParse<WorkspaceEntryCategory>(tag, out var category))
        {
            return;
        }

        _pendingFileCategory = category;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var storage = topLevel.StorageProvider;
        // Allows one file. The first filter lists the supported extensions, and the second allows
        // any file type.
        var options = new FilePickerOpenOptions
        {
            Title = "Select a file to add to this Workspace",
            AllowMultiple = false,
            FileTypeFilter = new FilePickerFileType[]
            {
                new("Supported Files")
                {
                    Patterns = new[]
                    {
                        "*.txt", "*.md", "*.markdown", "*.csv", "*.json",
                        "*.xml", "*.yaml", "*.yml", "*.log", "*.pdf"
                    }
                },
                FilePickerFileTypes.All
            }
        };

        var files = await storage.OpenFilePickerAsync(options);
        if (files.Count == 0)
        {
            return;
        }

        // Items without a local file-system path give null and are not added.
        var local = files[0].TryGetLocalPath();
        if (local is null)
        {
            return;
        }

        if (DataContext is WorkspacesSettingsViewModel vm)
        {
            // The entry is added only if DataContext is still the settings view model after the
            // picker closes.
            await vm.AddFileEntryAsync(local, _pendingFileCategory);
        }
    }

    private void OnMoreActionsClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || DataContext is not WorkspacesSettingsViewModel vm)
        {
            return;
        }

        // The button's DataContext is the entry from its templated row, so the menu acts on that
        // entry.
        if (button.DataContext is not WorkspaceEntryItemViewModel entryVm)
        {
            return;
        }

        // A new flyout is built on every click, so the workspace lists match the current
        // OtherWorkspaces.
        var flyout = new MenuFlyout();
        var otherWorkspaces = vm.OtherWorkspaces;

        // "Copy to…" submenu
        var copyMenu = new MenuItem { Header = vm.GetLocalizedString("settings.workspaces.entry.copyTo") };
        // With no other workspaces, a disabled placeholder keeps the submenu from being empty.
        if (otherWorkspaces.Count == 0)
        {
            copyMenu.Items.Add(new MenuItem { Header = "(No other workspaces)", IsEnabled = false });
        }
        else
        {
            foreach (var ws in otherWorkspaces)
            {
                var item = new MenuItem { Header = ws.Name };
                var capturedEntry = entryVm;
                var capturedWs = ws;
                // The copy command receives a two-element object array: the entry first, then the
                // target workspace.
                item.Click += async (_, _) => await vm.CopyEntryToWorkspaceCommand.ExecuteAsync(new object[] { capturedEntry, capturedWs });
                copyMenu.Items.Add(item);
            }
        }

        flyout.Items.Add(copyMenu);

        // "Move to…" submenu
        var moveMenu = new MenuItem { Header = vm.GetLocalizedString("settings.workspaces.entry.moveTo") };
        if (otherWorkspaces.Count == 0)
        {
            moveMenu.Items.Add(new MenuItem { Header = "(No other workspaces)", IsEnabled = false });
        }
        else
        {
            foreach (var ws in otherWorkspaces)
            {
                var item = new MenuItem { Header = ws.Name };
                var capturedEntry = entryVm;
                var capturedWs = ws;
                // Move uses the same two-element argument as copy: entry, then target workspace.
                item.Click += async (_, _) => await vm.MoveEntryToWorkspaceCommand.ExecuteAsync(new object[] { capturedEntry, capturedWs });
                moveMenu.Items.Add(item);
            }
        }

        flyout.Items.Add(moveMenu);

        flyout.Items.Add(new Separator());

        // Delete
        var deleteItem = new MenuItem
        {
            Header = vm.GetLocalizedString("settings.workspaces.entry.delete"),
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E53935"))
        };
        var capturedEntryForDelete = entryVm;
        // Delete passes only the entry, not an array.
        deleteItem.Click += async (_, _) => await vm.DeleteEntryCommand.ExecuteAsync(capturedEntryForDelete);
        flyout.Items.Add(deleteItem);

        flyout.ShowAt(button);
    }

    private void OnRemoveVocabularyChip(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is null || DataContext is not WorkspacesSettingsViewModel vm)
        {
            return;
        }

        // The chip's Tag may be a chip view model or a plain string; any other type is ignored.
        var chipText = btn.Tag is BrasaVik.Core.ViewModels.VocabularyChipViewModel vc ? vc.Text
            : btn.Tag is string s ? s : null;
        if (chipText is not null)
        {
            vm.SelectedWorkspace?.RemoveVocabularyChip(chipText);
        }
    }

    private void OnAddVocabularyClick(object? sender, RoutedEventArgs e)
    {
        var input = this.FindControl<TextBox>("VocabAddInput");
        var text = input?.Text;
        // Null or empty text is ignored. The input is cleared only after a term has been passed
        // on.
        if (text is { Length: > 0 } && DataContext is WorkspacesSettingsViewModel vm)
        {
            vm.SelectedWorkspace?.AddVocabularyTerm(text);
            input!.Text = string.Empty;
        }
    }

    private void OnVocabInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter reuses the add handler and marks the key handled so it goes no further.
        if (e.Key == Key.Enter)
        {
            OnAddVocabularyClick(sender, e);
            e.Handled = true;
        }
    }

    private void OnAddDomainContextClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || DataContext is not WorkspacesSettingsViewModel vm)
        {
            return;
        }

        // The menu is built with the view model present at the first click and is not rebuilt
        // later.
        if (_domainContextFlyout is null)
        {
            _domainContextFlyout = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedLeft };
            BuildDomainContextMenu(_domainContextFlyout, vm);
        }

        _domainContextFlyout.ShowAt(button);
    }

    private void BuildDomainContextMenu(MenuFlyout flyout, WorkspacesSettingsViewModel vm)
    {
        // One item per preset in library order, then a separator, then the blank entry.
        foreach (var domain in WorkspaceDomainPresetLibrary.All)
        {
            var label = vm.GetLocalizedString(domain.DisplayNameKey);
            var capturedDomain = domain;

            var item = new MenuItem { Header = label };
            item.Click += (_, _) => vm.AddDomainPresetEntry(capturedDomain);
            flyout.Items.Add(item);
        }

        flyout.Items.Add(new Separator());

        var blankItem = new MenuItem { Header = vm.GetLocalizedString("settings.workspaces.blankDomainEntry") };
        blankItem.Click += (_, _) =>
        {
            // The command's CanExecute is checked first, so the blank item does nothing when
            // adding is not allowed.
            if (vm.AddTextEntryWithCategoryCommand.CanExecute(WorkspaceEntryCategory.DomainContext))
            {
                vm.AddTextEntryWithCategoryCommand.Execute(WorkspaceEntryCategory.DomainContext);
            }
        };
        flyout.Items.Add(blankItem);
    }

    private void OnDomainVocabClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || DataContext is not WorkspacesSettingsViewModel vm)
        {
            return;
        }

        if (_domainVocabFlyout is null)
        {
            _domainVocabFlyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            BuildDomainVocabMenu(_domainVocabFlyout, vm);
        }

        _domainVocabFlyout.ShowAt(button);
    }

    private void BuildDomainVocabMenu(MenuFlyout flyout, WorkspacesSettingsViewModel vm)
    {
        // Each domain gets a submenu with two actions: replace the vocabulary or add to it.
        foreach (var domain in WorkspaceDomainPresetLibrary.All)
        {
            var label = vm.GetLocalizedString(domain.DisplayNameKey);
            var vocabKey = domain.VocabulariesKey;

            var domainItem = new MenuItem { Header = label };

            var replaceItem = new MenuItem { Header = vm.GetLocalizedString("settings.workspaces.vocabularies.addDomain.replace") };
            var capturedVocabKey1 = vocabKey;
            replaceItem.Click += (_, _) =>
            {
                if (vm.SelectedWorkspace is not null)
                {
                    // The localized term list is read and parsed at click time, then replaces all
                    // current terms.
                    var terms = WorkspaceItemViewModel.ParseCommaSeparated(vm.GetLocalizedString(capturedVocabKey1));
                    vm.SelectedWorkspace.ReplaceVocabularyTerms(terms);
                    PromptVocabularyComposition(vm);
                }
            };

            var addItem = new MenuItem { Header = vm.GetLocalizedString("settings.workspaces.vocabularies.addDomain.add") };
            var capturedVocabKey2 = vocabKey;
            addItem.Click += (_, _) =>
            {
                if (vm.SelectedWorkspace is not null)
                {
                    // Same parsing as replace, but the terms are merged into the existing
                    // vocabulary.
                    var terms = WorkspaceItemViewModel.ParseCommaSeparated(vm.GetLocalizedString(capturedVocabKey2));
                    vm.SelectedWorkspace.AddVocabularyTerms(terms);
                    PromptVocabularyComposition(vm);
                }
            };

            domainItem.Items.Add(replaceItem);
            domainItem.Items.Add(addItem);
            flyout.Items.Add(domainItem);
        }
    }

    private static Window? OwnerWindow
    {
        get
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            {
                return null;
            }

            return desktop.Windows.OfType<SettingsWindow>().FirstOrDefault();
        }
    }
}
