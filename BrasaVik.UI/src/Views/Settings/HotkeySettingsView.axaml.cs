/*
 * Connects six hotkey recorder controls to a settings view model: once a HotkeySettingsViewModel
 * becomes the data context, each recorder's captured combination goes to its capture handler, and
 * a cancelled recording runs its stop command.
 */
using System;
using Avalonia.Controls;
using BrasaVik.UI.Controls;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.UI.ViewModels.Settings;
namespace BrasaVik.UI.Views.Settings;
public partial class HotkeySettingsView : UserControl
{
    /// <summary>
    /// Set after the first wiring so later DataContext changes add no duplicate handlers, which
    /// leaves the recorders bound to the first view model.
    /// </summary>
    private bool _recordersWired;
    public HotkeySettingsView()
    {
        InitializeComponent();
    }
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Skips when already wired or when the context is another type or null, so wiring waits
        // for a later change.
        if (_recordersWired
            || DataContext is not HotkeySettingsViewModel vm)
            return;
        WireRecorder("ActivationRecorder", vm.OnKeyCombinationCaptured, vm.StopRecordingCommand.Execute);
        WireRecorder("SecondaryActivationRecorder", vm.OnSecondaryKeyCombinationCaptured, vm.StopSecondaryRecordingCommand.Execute);
        WireRecorder("CommandRecorder", vm.OnCommandKeyCombinationCaptured, vm.StopCommandRecordingCommand.Execute);
        WireRecorder("AiRefinementRecorder", vm.OnAiRefinementKeyCombinationCaptured, vm.StopAiRefinementRecordingCommand.Execute);
        WireRecorder("HandsFreeRecorder", vm.OnHandsFreeKeyCombinationCaptured, vm.StopHandsFreeRecordingCommand.Execute);
        WireRecorder("SmartInjectionRecorder", vm.OnSmartInjectionKeyCombinationCaptured, vm.StopSmartInjectionRecordingCommand.Execute);
        _recordersWired = true;
    }
    private void WireRecorder(
        string name,
        Action<ModifierKeys, int> captureHandler,
        Action<object?> cancelHandler)
    {
        var recorder = this.FindControl<HotkeyRecorder>(name);
        // A name missing from the markup leaves that recorder unwired instead of throwing.
        if (recorder == null)
            return;
        recorder.HotkeyCaptured += (_, args) => captureHandler(args.Modifiers, args.KeyCode);
        // Stop commands receive null as their parameter.
        recorder.RecordingCancelled += (_, _) => cancelHandler(null);
    }
}
