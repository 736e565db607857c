/*
 * Mirrors the picker's selected apps into a list of name strings and passes tag removals back to
 * the picker. Bind subscribes one handler to each collection and returns an action that
 * unsubscribes both. A shared flag stops each handler from reacting to changes the other causes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace BrasaVik.UI.Controls.AppPicker;

// Keeps the dialog's AppTags in lock-step with the AppPicker's SelectedApps.
// The picker owns membership; AppTags is just its string-name projection.
internal static class AppPickerTagSync
{
    public static Action Bind(AppPickerViewModel picker, ObservableCollection<string> appTags)
    {
        // Without this flag, the Clear in PickerChanged would raise a Reset on appTags, and
        // TagsChanged would then clear the whole selection.
        var syncing = false;

        void PickerChanged(object? _, NotifyCollectionChangedEventArgs __)
        {
            if (syncing) return;
            syncing = true;
            try
            {
                // Any selection change rebuilds every tag from scratch, in SelectedApps order.
                appTags.Clear();
                foreach (var app in picker.SelectedApps)
                {
                    appTags.Add(app.Name);
                }
            }
            finally
            {
                syncing = false;
            }
        }

        void TagsChanged(object? _, NotifyCollectionChangedEventArgs e)
        {
            if (syncing) return;
            syncing = true;
            try
            {
                // Added or replaced tags are ignored; only removals and resets reach the picker.
                if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems is not null)
                {
                    foreach (string name in e.OldItems)
                    {
                        // Names match case-insensitively; with duplicate names only the first
                        // selected app is used, and an unmatched name is skipped.
                        AppItemViewModel? app =
                            picker.SelectedApps.FirstOrDefault(a =>
                                string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
                        if (app is not null)
                        {
                            picker.SelectApp(app);
                        }
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    picker.ClearSelection();
                }
            }
            finally
            {
                syncing = false;
            }
        }

        picker.SelectedApps.CollectionChanged += PickerChanged;
        appTags.CollectionChanged += TagsChanged;

        // Invoking this detaches both handlers.
        return () =>
        {
            picker.SelectedApps.CollectionChanged -= PickerChanged;
            appTags.CollectionChanged -= TagsChanged;
        };
    }
}
