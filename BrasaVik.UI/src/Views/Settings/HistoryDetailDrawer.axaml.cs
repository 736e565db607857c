/*
 * Code-behind for a history detail drawer that turns picks in two model selectors into ASR or LLM
 * reprocess commands on the HistorySettingsViewModel in DataContext, and forwards delete clicks to
 * its delete command. Selector handlers are attached on load, and each pick is cleared once its
 * command starts.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class HistoryDetailDrawer : UserControl
{
    public HistoryDetailDrawer()
    {
        InitializeComponent();

        // Button clicks bubbling up from child buttons in the drawer reach OnCopyIconClick.
        AddHandler(Button.ClickEvent, OnCopyIconClick, RoutingStrategies.Bubble);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        if (AsrModelSelector is not null)
        {
            AsrModelSelector.PropertyChanged += (_, args) =>
            {
                if (args.Property == BrasaVik.UI.Controls.ModelSelector.SelectedItemProperty)
                {
                    var item = AsrModelSelector.SelectedItem;
                    if (item is not null && DataContext is HistorySettingsViewModel vm)
                    {
                        _ = vm.ReprocessAsrCommand.ExecuteAsync(item);
                        // Clearing the selection lets the same model be picked again; the change
                        // event this raises sees a null item and does nothing.
                        AsrModelSelector.SelectedItem = null;
                    }
                }
            };
        }

        if (LlmModelSelector is not null)
        {
            LlmModelSelector.PropertyChanged += (_, args) =>
            {
                if (args.Property == BrasaVik.UI.Controls.ModelSelector.SelectedItemProperty)
                {
                    var item = LlmModelSelector.SelectedItem;
                    if (item is not null && DataContext is HistorySettingsViewModel vm)
                    {
                        _ = vm.ReprocessLlmCommand.ExecuteAsync(item);
                        LlmModelSelector.SelectedItem = null;
                    }
                }
            };
        }
    }

    private async void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HistorySettingsViewModel vm) return;
        // With no record selected, the delete command is not run.
        if (vm.SelectedDetailRecord is null) return;
        await vm.DeleteRecordCommand.ExecuteAsync(vm.SelectedDetailRecord);
    }
}
