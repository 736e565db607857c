/*
 * Holds the editable state of six hotkey bindings for a settings page: activation, secondary,
 * command, smart injection, AI refinement and hands-free. Each binding has modifiers, a key code,
 * a display label, an enabled flag, a recording flag and a conflict warning. The parent fills each
 * binding through its Load method and reads it back through its To method, then calls TakeSnapshot
 * so that IsDirty has a baseline to compare against. Recording runs in a fixed order: a Start
 * command saves the label and shows a prompt, the view reports keys through a Captured handler,
 * and Stop or a successful capture ends it. The conflict detector is consulted both to refuse a
 * captured combination and to re-check the stored one. Save persists the values through the parent
 * callback and takes a new snapshot, while Cancel asks for confirmation and then reverts to the
 * snapshot.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.Settings;
using BrasaVik.UI.Services;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Page-level settings for hotkey configuration.
/// Implements ISettingsPage for page-level save and cancel.
/// </summary>
public partial class HotkeySettingsViewModel : ViewModelBase, ISettingsPage
{
    /// <summary>
    /// Queried with a modifier set and a key code. It reports through its out value the name of
    /// whatever already uses that combination, and that name is put into the localized warning.
    /// </summary>
    private readonly IHotkeyConflictDetector _conflictDetector;
    /// <summary>
    /// Can hold null because the constructor parameter is optional, so every use must check it
    /// first, as PreviewOverlayAsync does.
    /// </summary>
    private readonly IOverlayService _overlayService;
    private readonly ILogger<HotkeySettingsViewModel> _logger;
    private readonly ILocalizationService _loc;

    /// <summary>Domain callbacks provided by the parent aggregate ViewModel.</summary>
    public Func<Task>? PersistAsync { get; set; }
    /// <summary>
    /// Asked before Cancel reverts anything: a false result keeps the edits. When no callback is
    /// set, Cancel reverts without asking.
    /// </summary>
    public Func<Task<bool>>? ConfirmDiscardAction { get; set; }

    /// <summary>Whether the current state differs from the last saved snapshot.</summary>
    public bool IsDirty
    {
        get
        {
            // Recomputed on every read, with no backing field. Recording flags and warnings are
            // not part of the comparison. While recording is active, a display name holds the
            // prompt text, so the page reads as dirty until Stop or a capture replaces it.
            return Modifiers != _snapshot.Modifiers
                || KeyCode != _snapshot.KeyCode
                || DisplayName != _snapshot.DisplayName
                || ActivationEnabled != _snapshot.ActivationEnabled
                || SecondaryModifiers != _snapshot.SecondaryModifiers
                || SecondaryKeyCode != _snapshot.SecondaryKeyCode
                || SecondaryDisplayName != _snapshot.SecondaryDisplayName
                || SecondaryEnabled != _snapshot.SecondaryEnabled
                || CommandModifiers != _snapshot.CommandModifiers
                || CommandKeyCode != _snapshot.CommandKeyCode
                || CommandHotkeyDisplayName != _snapshot.CommandHotkeyDisplayName
                || CommandEnabled != _snapshot.CommandEnabled
                || SmartInjectionModifiers != _snapshot.SmartInjectionModifiers
                || SmartInjectionKeyCode != _snapshot.SmartInjectionKeyCode
                || SmartInjectionDisplayName != _snapshot.SmartInjectionDisplayName
                || SmartInjectionEnabled != _snapshot.SmartInjectionEnabled
                || AiRefinementModifiers != _snapshot.AiRefinementModifiers
                || AiRefinementKeyCode != _snapshot.AiRefinementKeyCode
                || AiRefinementDisplayName != _snapshot.AiRefinementDisplayName
                || AiRefinementEnabled != _snapshot.AiRefinementEnabled
                || HandsFreeModifiers != _snapshot.HandsFreeModifiers
                || HandsFreeKeyCode != _snapshot.HandsFreeKeyCode
                || HandsFreeDisplayName != _snapshot.HandsFreeDisplayName
                || HandsFreeEnabled != _snapshot.HandsFreeEnabled;
        }
    }

    /// <summary>Captures the current values as the reset baseline.</summary>
    public void TakeSnapshot()
    {
        // Records all 24 values as one value-type copy. Later edits to the properties do not
        // change the baseline until this runs again.
        _snapshot = new HotkeySnapshot(
            Modifiers, KeyCode, DisplayName, ActivationEnabled,
            SecondaryModifiers, SecondaryKeyCode, SecondaryDisplayName, SecondaryEnabled,
            CommandModifiers, CommandKeyCode, CommandHotkeyDisplayName, CommandEnabled,
            SmartInjectionModifiers, SmartInjectionKeyCode, SmartInjectionDisplayName, SmartInjectionEnabled,
            AiRefinementModifiers, AiRefinementKeyCode, AiRefinementDisplayName, AiRefinementEnabled,
            HandsFreeModifiers, HandsFreeKeyCode, HandsFreeDisplayName, HandsFreeEnabled);
        // IsDirty is computed, so nothing raises its change event automatically; bindings to it
        // refresh only through explicit raises like this one.
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>Reverts all values to the last saved snapshot.</summary>
    public void RevertToSnapshot()
    {
        // Ends any recording before the values are restored, so no binding keeps its prompt or
        // goes on waiting for keys. These flags are not kept in the snapshot.
        IsRecording = false;
        IsSecondaryRecording = false;
        IsCommandRecording = false;
        IsSmartInjectionRecording = false;
        IsAiRefinementRecording = false;
        IsHandsFreeRecording = false;
        // Each assignment runs that property's generated change hook only when the value actually
        // differs. The Enabled setters therefore re-check conflicts only for bindings whose
        // enabled flag changed, and other warnings keep their current text.
        Modifiers = _snapshot.Modifiers;
        KeyCode = _snapshot.KeyCode;
        DisplayName = _snapshot.DisplayName;
        ActivationEnabled = _snapshot.ActivationEnabled;
        SecondaryModifiers = _snapshot.SecondaryModifiers;
        SecondaryKeyCode = _snapshot.SecondaryKeyCode;
        SecondaryDisplayName = _snapshot.SecondaryDisplayName;
        SecondaryEnabled = _snapshot.SecondaryEnabled;
        CommandModifiers = _snapshot.CommandModifiers;
        CommandKeyCode = _snapshot.CommandKeyCode;
        CommandHotkeyDisplayName = _snapshot.CommandHotkeyDisplayName;
        CommandEnabled = _snapshot.CommandEnabled;
        SmartInjectionModifiers = _snapshot.SmartInjectionModifiers;
        SmartInjectionKeyCode = _snapshot.SmartInjectionKeyCode;
        SmartInjectionDisplayName = _snapshot.SmartInjectionDisplayName;
        SmartInjectionEnabled = _snapshot.SmartInjectionEnabled;
        AiRefinementModifiers = _snapshot.AiRefinementModifiers;
        AiRefinementKeyCode = _snapshot.AiRefinementKeyCode;
        AiRefinementDisplayName = _snapshot.AiRefinementDisplayName;
        AiRefinementEnabled = _snapshot.AiRefinementEnabled;
        HandsFreeModifiers = _snapshot.HandsFreeModifiers;
        HandsFreeKeyCode = _snapshot.HandsFreeKeyCode;
        HandsFreeDisplayName = _snapshot.HandsFreeDisplayName;
        HandsFreeEnabled = _snapshot.HandsFreeEnabled;
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Generates SavePageCommand for the view.
    /// </summary>
    [RelayCommand]
    private async Task SavePageAsync()
    {
        // With no callback set, nothing is persisted, yet the snapshot and success toast still
        // happen. If the callback throws, the exception leaves this method before TakeSnapshot, so
        // the page stays dirty.
        if (PersistAsync is not null)
            await PersistAsync();
        TakeSnapshot();
        ShowSuccessToast(_loc.GetString("status.settingsSaved"));
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Generates CancelPageCommand for the view.
    /// </summary>
    [RelayCommand]
    private async Task CancelPageAsync()
    {
        // A clean page shows no prompt and no toast.
        if (!IsDirty) return;
        if (ConfirmDiscardAction is not null)
        {
            // The user declined to discard, so values and snapshot stay as they are.
            if (!await ConfirmDiscardAction())
                return;
        }
        RevertToSnapshot();
        ShowToast(_loc.GetString("status.changesReverted"), ToastSeverity.Info);
    }
    /// <summary>
    /// Each observable field below produces a public property and partial OnXChanged hooks; several
    /// hooks are implemented further down to keep IsDirty and the warnings current.
    /// </summary>
    [ObservableProperty]
    private ModifierKeys _modifiers;

    [ObservableProperty]
    private int _keyCode;

    /// <summary>
    /// Holds the prompt text instead of the combination label while IsRecording is true.
    /// </summary>
    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private bool _isRecording;

    /// <summary>
    /// When false, CheckConflict clears the warning instead of querying the detector.
    /// </summary>
    [ObservableProperty]
    private bool _activationEnabled = true;

    /// <summary>
    /// Null means no warning is shown for the activation binding.
    /// </summary>
    [ObservableProperty]
    private string? _conflictWarning;

    // Secondary hotkey
    [ObservableProperty]
    private ModifierKeys _secondaryModifiers;

    [ObservableProperty]
    private int _secondaryKeyCode;

    [ObservableProperty]
    private string _secondaryDisplayName = string.Empty;

    /// <summary>
    /// Keeps the label from before recording so that StopRecording can put it back over the prompt
    /// text. It is not observable and is not part of the snapshot.
    /// </summary>
    private string _savedDisplayName = string.Empty;

    [ObservableProperty]
    private bool _isSecondaryRecording;

    [ObservableProperty]
    private bool _secondaryEnabled = true;

    [ObservableProperty]
    private string? _secondaryConflictWarning;

    /// <summary>
    /// Same role as _savedDisplayName, for the secondary binding.
    /// </summary>
    private string _savedSecondaryDisplayName = string.Empty;

    // Command mode hotkey
    [ObservableProperty]
    private ModifierKeys _commandModifiers;

    [ObservableProperty]
    private int _commandKeyCode;

    [ObservableProperty]
    private string _commandHotkeyDisplayName = string.Empty;

    [ObservableProperty]
    private bool _isCommandRecording;

    [ObservableProperty]
    private bool _commandEnabled = true;

    [ObservableProperty]
    private string? _commandConflictWarning;

    /// <summary>
    /// Same role as _savedDisplayName, for the command binding.
    /// </summary>
    private string _savedCommandDisplayName = string.Empty;

    // Smart Injection hotkey
    [ObservableProperty]
    private ModifierKeys _smartInjectionModifiers;

    [ObservableProperty]
    private int _smartInjectionKeyCode;

    [ObservableProperty]
    private string _smartInjectionDisplayName = string.Empty;

    [ObservableProperty]
    private bool _isSmartInjectionRecording;

    [ObservableProperty]
    private bool _smartInjectionEnabled = true;

    [ObservableProperty]
    private string? _smartInjectionConflictWarning;

    /// <summary>
    /// Same role as _savedDisplayName, for the smart injection binding.
    /// </summary>
    private string _savedSmartInjectionDisplayName = string.Empty;

    // AI Refinement Toggle hotkey
    [ObservableProperty]
    private ModifierKeys _aiRefinementModifiers;

    [ObservableProperty]
    private int _aiRefinementKeyCode;

    [ObservableProperty]
    private string _aiRefinementDisplayName = string.Empty;

    [ObservableProperty]
    private bool _isAiRefinementRecording;

    [ObservableProperty]
    private bool _aiRefinementEnabled = true;

    [ObservableProperty]
    private string? _aiRefinementConflictWarning;

    /// <summary>
    /// Same role as _savedDisplayName, for the AI refinement binding.
    /// </summary>
    private string _savedAiRefinementDisplayName = string.Empty;

    // Hands-Free Toggle hotkey
    [ObservableProperty]
    private ModifierKeys _handsFreeModifiers;

    [ObservableProperty]
    private int _handsFreeKeyCode;

    [ObservableProperty]
    private string _handsFreeDisplayName = string.Empty;

    [ObservableProperty]
    private bool _isHandsFreeRecording;

    [ObservableProperty]
    private bool _handsFreeEnabled = true;

    [ObservableProperty]
    private string? _handsFreeConflictWarning;

    /// <summary>
    /// Same role as _savedDisplayName, for the hands-free binding.
    /// </summary>
    private string _savedHandsFreeDisplayName = string.Empty;

    // Page-level status
    [ObservableProperty]
    private string _pageStatusMessage = string.Empty;

    /// <summary>State captured at the last save point.</summary>
    private HotkeySnapshot _snapshot;

    /// <summary>
    /// Receives services through the constructor; the overlay service is optional and may be
    /// absent.
    /// </summary>
    public HotkeySettingsViewModel(
        IHotkeyConflictDetector conflictDetector,
        ILogger<HotkeySettingsViewModel> logger,
        ILocalizationService localizationService,
        IOverlayService? overlayService = null)
    {
        _conflictDetector = conflictDetector;
        // The null-forgiving operator only silences the compiler warning; the field still holds
        // null when no overlay service is passed.
        _overlayService = overlayService!;
        _logger = logger;
        _loc = localizationService;
    }

    /// <summary>
    /// Every edit to a tracked value re-raises IsDirty, so save and cancel controls bound to it
    /// update as the user types or records.
    /// </summary>
    partial void OnModifiersChanged(ModifierKeys value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnKeyCodeChanged(int value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnDisplayNameChanged(string value) => OnPropertyChanged(nameof(IsDirty));
    /// <summary>
    /// Besides IsDirty, toggling the flag re-runs the conflict check: turning it off clears the
    /// warning, and turning it on checks the stored combination again.
    /// </summary>
    partial void OnActivationEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDirty));
        CheckConflict();
    }

    partial void OnSecondaryModifiersChanged(ModifierKeys value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnSecondaryKeyCodeChanged(int value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnSecondaryDisplayNameChanged(string value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnSecondaryEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDirty));
        CheckSecondaryConflict();
    }

    partial void OnCommandModifiersChanged(ModifierKeys value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnCommandKeyCodeChanged(int value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnCommandHotkeyDisplayNameChanged(string value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnCommandEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDirty));
        CheckCommandConflict();
    }

    partial void OnSmartInjectionModifiersChanged(ModifierKeys value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnSmartInjectionKeyCodeChanged(int value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnSmartInjectionDisplayNameChanged(string value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnSmartInjectionEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDirty));
        CheckSmartInjectionConflict();
    }

    partial void OnAiRefinementModifiersChanged(ModifierKeys value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnAiRefinementKeyCodeChanged(int value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnAiRefinementDisplayNameChanged(string value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnAiRefinementEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDirty));
        CheckAiRefinementConflict();
    }

    partial void OnHandsFreeModifiersChanged(ModifierKeys value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnHandsFreeKeyCodeChanged(int value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnHandsFreeDisplayNameChanged(string value) => OnPropertyChanged(nameof(IsDirty));
    partial void OnHandsFreeEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDirty));
        CheckHandsFreeConflict();
    }

    /// <summary>
    /// Shows the overlay with a short simulated recording flow for visual preview.
    /// </summary>
    [RelayCommand]
    private async Task PreviewOverlayAsync()
    {
        // Without an overlay service the preview does nothing and raises no error.
        if (_overlayService is null)
            return;

        try
        {
            // Shows the overlay and fills it with localized sample text and a sample workspace
            // before the level animation starts.
            await _overlayService.ShowAsync();
            await _overlayService.UpdateLiveTranscriptionAsync(_loc.GetString("hotkey.previewFinalized"), _loc.GetString("hotkey.previewDraft"));
            await _overlayService.UpdateResolvedWorkspaceAsync(_loc.GetString("hotkey.previewWorkspace"), "preview");

            // Simulate audio levels over ~5 seconds
            for (int i = 0; i < 50; i++)
            {
                // Two sine waves at different rates give an uneven level. For i = 0 it is 0.1. For
                // i = 5 it is about 0.1 + 0.3·0.997 + 0.1·(−0.351) ≈ 0.36. The lowest possible
                // value, 0.1 − 0.3 − 0.1 = −0.3, is lifted to 0.05 by the clamp.
                float level = 0.1f + 0.3f * (float)Math.Sin(i * 0.3) + 0.1f * (float)Math.Sin(i * 0.7);
                await _overlayService.UpdateAudioLevelAsync(Math.Clamp(level, 0.05f, 0.8f));
                // 50 steps of 100 ms make about five seconds, plus the time each overlay call
                // takes.
                await Task.Delay(100);
            }

            await _overlayService.HideAsync();
        }
        catch (Exception ex)
        {
            // A failure anywhere in the sequence is logged as a warning and not passed on to the
            // command.
            _logger.LogWarning(ex, "Overlay preview failed");
            // The overlay is hidden a second time so it does not stay on screen after a failure;
            // an error from that hide is ignored.
            try { await _overlayService.HideAsync(); } catch { /* best-effort cleanup */ }
        }
    }

    /// <summary>
    /// Loads the activation binding. Afterwards call TakeSnapshot, or IsDirty will compare against
    /// whatever baseline came before.
    /// </summary>
    public void LoadFrom(HotkeySettings settings)
    {
        // A null settings object or a KeyCode of 0 or below falls back to the default activation
        // combination.
        HotkeySettings effective = settings is not null && settings.KeyCode > 0
            ? settings
            : HotkeyDefaults.GetDefaultActivationHotkey();

        Modifiers = effective.Modifiers;
        KeyCode = effective.KeyCode;
        DisplayName = effective.DisplayName;
        // The enabled flag comes from the given settings even when the keys fell back. For
        // example, KeyCode 0 with Enabled false gives the default keys, disabled. Null settings
        // give enabled.
        ActivationEnabled = settings?.Enabled ?? true;
        // Called explicitly because the Enabled hook runs the check only when the flag changes
        // value.
        CheckConflict();
    }

    /// <summary>
    /// Builds a new object from the current properties on each call. If it is called during
    /// recording, DisplayName is the prompt text.
    /// </summary>
    public HotkeySettings ToSettings()
    {
        return new HotkeySettings
        {
            Modifiers = Modifiers,
            KeyCode = KeyCode,
            DisplayName = DisplayName,
            Enabled = ActivationEnabled
        };
    }

    public void LoadSecondaryFrom(HotkeySettings settings)
    {
        HotkeySettings effective = settings is not null && settings.KeyCode > 0
            ? settings
            : HotkeyDefaults.GetDefaultSecondaryActivationHotkey();

        SecondaryModifiers = effective.Modifiers;
        SecondaryKeyCode = effective.KeyCode;
        SecondaryDisplayName = effective.DisplayName;
        SecondaryEnabled = settings?.Enabled ?? true;
        CheckSecondaryConflict();
    }

    public HotkeySettings ToSecondarySettings()
    {
        return new HotkeySettings
        {
            Modifiers = SecondaryModifiers,
            KeyCode = SecondaryKeyCode,
            DisplayName = SecondaryDisplayName,
            Enabled = SecondaryEnabled
        };
    }

    /// <summary>
    /// Saves the label before overwriting it with the prompt; the reverse order would save the
    /// prompt and lose the label.
    /// </summary>
    [RelayCommand]
    private void StartRecording()
    {
        _savedDisplayName = DisplayName;
        IsRecording = true;
        DisplayName = _loc.GetString("hotkey.pressKeys");
        ConflictWarning = null;
    }

    /// <summary>
    /// Only restores the label and re-checks. The keys are unchanged because only a successful
    /// capture writes new ones.
    /// </summary>
    [RelayCommand]
    private void StopRecording()
    {
        IsRecording = false;
        DisplayName = _savedDisplayName;
        CheckConflict();
    }

    /// <summary>
    /// A captured combination that conflicts is refused: recording stops with the previous
    /// combination kept, and the warning names what it conflicts with.
    /// </summary>
    private bool IsRefused(ModifierKeys modifiers, int keyCode, Action stopRecording, Action<string> warn)
    {
        // One helper serves all six bindings: each caller passes its own Stop command and a setter
        // for its own warning.
        if (!_conflictDetector.HasConflict(modifiers, keyCode, out var conflict))
            return false;
        // Stopping restores the previous label and re-checks the stored combination. The warning
        // set next then replaces whatever that check left, so the refusal message is what the user
        // sees.
        stopRecording();
        // The out value is nullable, and it is passed to the localization format as is.
        warn(_loc.GetString("status.conflictsWith", conflict));
        return true;
    }

    /// <summary>
    /// Called when a key combination is captured from the hotkey recorder view.
    /// </summary>
    public void OnKeyCombinationCaptured(ModifierKeys modifiers, int keyCode)
    {
        // A refused combination leaves the stored modifiers and key code untouched.
        if (IsRefused(modifiers, keyCode, StopRecording, w => ConflictWarning = w)) return;
        Modifiers = modifiers;
        KeyCode = keyCode;
        // Same text as BuildDisplayName: the modifier label, "+", then the key name. For example,
        // key 0x41 ends in "+A".
        DisplayName = HotkeyDefaults.GetModifierDisplayName(modifiers) + "+" + GetKeyName(keyCode);
        // Recording ends only after the new keys and label are in place.
        IsRecording = false;
        // Asks the detector again about the combination just stored and sets or clears
        // ConflictWarning from that answer.
        CheckConflict();
    }

    /// <summary>
    /// Restores the default keys and clears the warning without running the detector. It leaves the
    /// enabled flag and any active recording as they are.
    /// </summary>
    [RelayCommand]
    private void ResetToDefault()
    {
        HotkeySettings defaults = HotkeyDefaults.GetDefaultActivationHotkey();
        Modifiers = defaults.Modifiers;
        KeyCode = defaults.KeyCode;
        DisplayName = defaults.DisplayName;
        ConflictWarning = null;
    }

    [RelayCommand]
    private void StartSecondaryRecording()
    {
        _savedSecondaryDisplayName = SecondaryDisplayName;
        IsSecondaryRecording = true;
        SecondaryDisplayName = _loc.GetString("hotkey.pressKeys");
        SecondaryConflictWarning = null;
    }

    [RelayCommand]
    private void StopSecondaryRecording()
    {
        IsSecondaryRecording = false;
        SecondaryDisplayName = _savedSecondaryDisplayName;
        CheckSecondaryConflict();
    }

    /// <summary>
    /// Same flow as OnKeyCombinationCaptured, applied to the secondary fields.
    /// </summary>
    public void OnSecondaryKeyCombinationCaptured(ModifierKeys modifiers, int keyCode)
    {
        // A refusal stops the secondary recording and writes only the secondary warning.
        if (IsRefused(modifiers, keyCode, StopSecondaryRecording, w => SecondaryConflictWarning = w)) return;
        SecondaryModifiers = modifiers;
        SecondaryKeyCode = keyCode;
        SecondaryDisplayName = BuildDisplayName(modifiers, keyCode);
        IsSecondaryRecording = false;
        CheckSecondaryConflict();
    }

    /// <summary>
    /// Clears the warning without a detector check, like ResetToDefault.
    /// </summary>
    [RelayCommand]
    private void ResetSecondaryToDefault()
    {
        HotkeySettings defaults = HotkeyDefaults.GetDefaultSecondaryActivationHotkey();
        SecondaryModifiers = defaults.Modifiers;
        SecondaryKeyCode = defaults.KeyCode;
        SecondaryDisplayName = defaults.DisplayName;
        SecondaryConflictWarning = null;
    }

    /// <summary>
    /// A disabled binding never shows a warning, whatever keys it holds.
    /// </summary>
    private void CheckSecondaryConflict()
    {
        if (!SecondaryEnabled)
        {
            SecondaryConflictWarning = null;
            return;
        }
        if (_conflictDetector.HasConflict(SecondaryModifiers, SecondaryKeyCode, out string? conflict))
            SecondaryConflictWarning = _loc.GetString("status.conflictsWith", conflict);
        else
            SecondaryConflictWarning = null;
    }

    /// <summary>
    /// Same rule as the secondary check, for the activation binding.
    /// </summary>
    private void CheckConflict()
    {
        if (!ActivationEnabled)
        {
            ConflictWarning = null;
            return;
        }

        if (_conflictDetector.HasConflict(Modifiers, KeyCode, out string? conflict))
            ConflictWarning = _loc.GetString("status.conflictsWith", conflict);
        else
            ConflictWarning = null;
    }

    /// <summary>
    /// Unlike the other Load methods, only null falls back to the default. A stored KeyCode of 0 is
    /// kept as it is.
    /// </summary>
    public void LoadCommandFrom(HotkeySettings settings)
    {
        HotkeySettings effective = settings ?? HotkeyDefaults.GetDefaultCommandModeHotkey();
        CommandModifiers = effective.Modifiers;
        CommandKeyCode = effective.KeyCode;
        CommandHotkeyDisplayName = effective.DisplayName;
        // Null settings give enabled; otherwise the stored flag is used.
        CommandEnabled = settings?.Enabled ?? true;
        CheckCommandConflict();
    }

    public HotkeySettings ToCommandSettings()
    {
        return new HotkeySettings
        {
            Modifiers = CommandModifiers,
            KeyCode = CommandKeyCode,
            DisplayName = CommandHotkeyDisplayName,
            Enabled = CommandEnabled
        };
    }

    [RelayCommand]
    private void StartCommandRecording()
    {
        _savedCommandDisplayName = CommandHotkeyDisplayName;
        IsCommandRecording = true;
        CommandHotkeyDisplayName = _loc.GetString("hotkey.pressKeys");
        CommandConflictWarning = null;
    }

    [RelayCommand]
    private void StopCommandRecording()
    {
        IsCommandRecording = false;
        CommandHotkeyDisplayName = _savedCommandDisplayName;
        CheckCommandConflict();
    }

    /// <summary>
    /// Same flow as OnKeyCombinationCaptured, applied to the command fields.
    /// </summary>
    public void OnCommandKeyCombinationCaptured(ModifierKeys modifiers, int keyCode)
    {
        if (IsRefused(modifiers, keyCode, StopCommandRecording, w => CommandConflictWarning = w)) return;
        CommandModifiers = modifiers;
        CommandKeyCode = keyCode;
        CommandHotkeyDisplayName = HotkeyDefaults.GetModifierDisplayName(modifiers) + "+" + GetKeyName(keyCode);
        IsCommandRecording = false;
        CheckCommandConflict();
    }

    /// <summary>
    /// Clears the warning without a detector check.
    /// </summary>
    [RelayCommand]
    private void ResetCommandToDefault()
    {
        HotkeySettings defaults = HotkeyDefaults.GetDefaultCommandModeHotkey();
        CommandModifiers = defaults.Modifiers;
        CommandKeyCode = defaults.KeyCode;
        CommandHotkeyDisplayName = defaults.DisplayName;
        CommandConflictWarning = null;
    }

    private void CheckCommandConflict()
    {
        if (!CommandEnabled)
        {
            CommandConflictWarning = null;
            return;
        }
        // A null conflict name is replaced with an empty string before formatting.
        if (_conflictDetector.HasConflict(CommandModifiers, CommandKeyCode, out string? conflict))
            CommandConflictWarning = _loc.GetString("status.conflictsWith", conflict ?? string.Empty);
        else
            CommandConflictWarning = null;
    }

    /// <summary>
    /// Smart injection has no default combination: missing settings or a KeyCode of 0 or below
    /// leave it unbound, with no modifiers, key 0 and an empty label.
    /// </summary>
    public void LoadSmartInjectionFrom(HotkeySettings? settings)
    {
        // Set before the keys change, so if the flag flips, the hook checks the old keys; the
        // later check covers the new ones.
        SmartInjectionEnabled = settings?.Enabled ?? true;
        if (settings is null || settings.KeyCode <= 0)
        {
            SmartInjectionModifiers = ModifierKeys.None;
            SmartInjectionKeyCode = 0;
            SmartInjectionDisplayName = string.Empty;
            // An unbound binding skips the detector and shows no warning.
            SmartInjectionConflictWarning = null;
            return;
        }

        SmartInjectionModifiers = settings.Modifiers;
        SmartInjectionKeyCode = settings.KeyCode;
        SmartInjectionDisplayName = settings.DisplayName;
        CheckSmartInjectionConflict();
    }

    /// <summary>
    /// Returns null only for the unbound and enabled state. For example, key 0 with enabled gives
    /// null, while key 0 with disabled returns an object, so a disabled flag is still written back.
    /// </summary>
    public HotkeySettings? ToSmartInjectionSettings()
    {
        if (SmartInjectionKeyCode == 0 && SmartInjectionEnabled)
            return null;

        return new HotkeySettings
        {
            Modifiers = SmartInjectionModifiers,
            KeyCode = SmartInjectionKeyCode,
            DisplayName = SmartInjectionDisplayName,
            Enabled = SmartInjectionEnabled
        };
    }

    [RelayCommand]
    private void StartSmartInjectionRecording()
    {
        _savedSmartInjectionDisplayName = SmartInjectionDisplayName;
        IsSmartInjectionRecording = true;
        SmartInjectionDisplayName = _loc.GetString("hotkey.pressKeys");
        SmartInjectionConflictWarning = null;
    }

    [RelayCommand]
    private void StopSmartInjectionRecording()
    {
        IsSmartInjectionRecording = false;
        SmartInjectionDisplayName = _savedSmartInjectionDisplayName;
        CheckSmartInjectionConflict();
    }

    /// <summary>
    /// Same flow as OnKeyCombinationCaptured, applied to the smart injection fields.
    /// </summary>
    public void OnSmartInjectionKeyCombinationCaptured(ModifierKeys modifiers, int keyCode)
    {
        if (IsRefused(modifiers, keyCode, StopSmartInjectionRecording, w => SmartInjectionConflictWarning = w)) return;
        SmartInjectionModifiers = modifiers;
        SmartInjectionKeyCode = keyCode;
        SmartInjectionDisplayName = HotkeyDefaults.GetModifierDisplayName(modifiers) + "+" + GetKeyName(keyCode);
        IsSmartInjectionRecording = false;
        CheckSmartInjectionConflict();
    }

    /// <summary>
    /// Resets to the unbound state rather than to a combination; the enabled flag is left
    /// unchanged.
    /// </summary>
    [RelayCommand]
    private void ResetSmartInjectionToDefault()
    {
        SmartInjectionModifiers = ModifierKeys.None;
        SmartInjectionKeyCode = 0;
        SmartInjectionDisplayName = string.Empty;
        SmartInjectionConflictWarning = null;
    }

    private void CheckSmartInjectionConflict()
    {
        if (!SmartInjectionEnabled)
        {
            SmartInjectionConflictWarning = null;
            return;
        }
        // Runs whenever the binding is enabled, including when it is unbound with key code 0.
        if (_conflictDetector.HasConflict(SmartInjectionModifiers, SmartInjectionKeyCode, out var conflict))
            SmartInjectionConflictWarning = _loc.GetString("status.conflictsWith", conflict ?? string.Empty);
        else
            SmartInjectionConflictWarning = null;
    }

    /// <summary>
    /// Same fallback rule as LoadFrom, using the default AI refinement combination.
    /// </summary>
    public void LoadAiRefinementFrom(HotkeySettings settings)
    {
        HotkeySettings effective = settings is not null && settings.KeyCode > 0
            ? settings
            : HotkeyDefaults.GetDefaultAiRefinementToggleHotkey();

        AiRefinementModifiers = effective.Modifiers;
        AiRefinementKeyCode = effective.KeyCode;
        AiRefinementDisplayName = effective.DisplayName;
        // Null settings give enabled; otherwise the stored flag is used even when the keys fell
        // back.
        AiRefinementEnabled = settings?.Enabled ?? true;
        CheckAiRefinementConflict();
    }

    public HotkeySettings ToAiRefinementSettings()
    {
        return new HotkeySettings
        {
            Modifiers = AiRefinementModifiers,
            KeyCode = AiRefinementKeyCode,
            DisplayName = AiRefinementDisplayName,
            Enabled = AiRefinementEnabled
        };
    }

    [RelayCommand]
    private void StartAiRefinementRecording()
    {
        _savedAiRefinementDisplayName = AiRefinementDisplayName;
        IsAiRefinementRecording = true;
        AiRefinementDisplayName = _loc.GetString("hotkey.pressKeys");
        AiRefinementConflictWarning = null;
    }

    [RelayCommand]
    private void StopAiRefinementRecording()
    {
        IsAiRefinementRecording = false;
        AiRefinementDisplayName = _savedAiRefinementDisplayName;
        CheckAiRefinementConflict();
    }

    /// <summary>
    /// Same flow as OnKeyCombinationCaptured, applied to the AI refinement fields.
    /// </summary>
    public void OnAiRefinementKeyCombinationCaptured(ModifierKeys modifiers, int keyCode)
    {
        if (IsRefused(modifiers, keyCode, StopAiRefinementRecording, w => AiRefinementConflictWarning = w)) return;
        AiRefinementModifiers = modifiers;
        AiRefinementKeyCode = keyCode;
        AiRefinementDisplayName = BuildDisplayName(modifiers, keyCode);
        IsAiRefinementRecording = false;
        CheckAiRefinementConflict();
    }

    /// <summary>
    /// Clears the warning without a detector check and leaves the enabled flag as it is.
    /// </summary>
    [RelayCommand]
    private void ResetAiRefinementToDefault()
    {
        HotkeySettings defaults = HotkeyDefaults.GetDefaultAiRefinementToggleHotkey();
        AiRefinementModifiers = defaults.Modifiers;
        AiRefinementKeyCode = defaults.KeyCode;
        AiRefinementDisplayName = defaults.DisplayName;
        AiRefinementConflictWarning = null;
    }

    private void CheckAiRefinementConflict()
    {
        if (!AiRefinementEnabled)
        {
            AiRefinementConflictWarning = null;
            return;
        }
        if (_conflictDetector.HasConflict(AiRefinementModifiers, AiRefinementKeyCode, out string? conflict))
            AiRefinementConflictWarning = _loc.GetString("status.conflictsWith", conflict);
        else
            AiRefinementConflictWarning = null;
    }

    /// <summary>
    /// Same fallback rule as LoadFrom, using the default hands-free combination.
    /// </summary>
    public void LoadHandsFreeFrom(HotkeySettings settings)
    {
        HotkeySettings effective = settings is not null && settings.KeyCode > 0
            ? settings
            : HotkeyDefaults.GetDefaultHandsFreeToggleHotkey();

        HandsFreeModifiers = effective.Modifiers;
        HandsFreeKeyCode = effective.KeyCode;
        HandsFreeDisplayName = effective.DisplayName;
        // Null settings give enabled; otherwise the stored flag is used even when the keys fell
        // back.
        HandsFreeEnabled = settings?.Enabled ?? true;
        CheckHandsFreeConflict();
    }

    public HotkeySettings ToHandsFreeSettings()
    {
        return new HotkeySettings
        {
            Modifiers = HandsFreeModifiers,
            KeyCode = HandsFreeKeyCode,
            DisplayName = HandsFreeDisplayName,
            Enabled = HandsFreeEnabled
        };
    }

    [RelayCommand]
    private void StartHandsFreeRecording()
    {
        _savedHandsFreeDisplayName = HandsFreeDisplayName;
        IsHandsFreeRecording = true;
        HandsFreeDisplayName = _loc.GetString("hotkey.pressKeys");
        HandsFreeConflictWarning = null;
    }

    [RelayCommand]
    private void StopHandsFreeRecording()
    {
        IsHandsFreeRecording = false;
        HandsFreeDisplayName = _savedHandsFreeDisplayName;
        CheckHandsFreeConflict();
    }

    /// <summary>
    /// Same flow as OnKeyCombinationCaptured, applied to the hands-free fields.
    /// </summary>
    public void OnHandsFreeKeyCombinationCaptured(ModifierKeys modifiers, int keyCode)
    {
        if (IsRefused(modifiers, keyCode, StopHandsFreeRecording, w => HandsFreeConflictWarning = w)) return;
        HandsFreeModifiers = modifiers;
        HandsFreeKeyCode = keyCode;
        HandsFreeDisplayName = BuildDisplayName(modifiers, keyCode);
        IsHandsFreeRecording = false;
        CheckHandsFreeConflict();
    }

    /// <summary>
    /// Clears the warning without a detector check and leaves the enabled flag as it is.
    /// </summary>
    [RelayCommand]
    private void ResetHandsFreeToDefault()
    {
        HotkeySettings defaults = HotkeyDefaults.GetDefaultHandsFreeToggleHotkey();
        HandsFreeModifiers = defaults.Modifiers;
        HandsFreeKeyCode = defaults.KeyCode;
        HandsFreeDisplayName = defaults.DisplayName;
        HandsFreeConflictWarning = null;
    }

    private void CheckHandsFreeConflict()
    {
        if (!HandsFreeEnabled)
        {
            HandsFreeConflictWarning = null;
            return;
        }
        if (_conflictDetector.HasConflict(HandsFreeModifiers, HandsFreeKeyCode, out string? conflict))
            HandsFreeConflictWarning = _loc.GetString("status.conflictsWith", conflict);
        else
            HandsFreeConflictWarning = null;
    }

    /// <summary>
    /// Codes in the two ranges are cast straight to their character: 0x41 gives "A" and 0x35 gives
    /// "5". Listed codes get fixed names, such as 0x74 giving "F5". Any other code falls through to
    /// "Key" plus its decimal value, so 200 gives "Key200".
    /// </summary>
    private static string GetKeyName(int keyCode)
    {
        return keyCode switch
        {
            >= 0x41 and <= 0x5A => ((char)keyCode).ToString(),
            >= 0x30 and <= 0x39 => ((char)keyCode).ToString(),
            0x70 => "F1", 0x71 => "F2", 0x72 => "F3", 0x73 => "F4",
            0x74 => "F5", 0x75 => "F6", 0x76 => "F7", 0x77 => "F8",
            0x78 => "F9", 0x79 => "F10", 0x7A => "F11", 0x7B => "F12",
            0x20 => "Space", 0x09 => "Tab", 0x0A => "Enter",
            0x08 => "Backspace", 0x1B => "Escape", 0x7F => "Delete",
            _ => $"Key{keyCode}"
        };
    }

    /// <summary>
    /// Used by the secondary, AI refinement and hands-free capture handlers; the other handlers
    /// build the same string inline.
    /// </summary>
    private static string BuildDisplayName(ModifierKeys modifiers, int keyCode)
        => HotkeyDefaults.GetModifierDisplayName(modifiers) + "+" + GetKeyName(keyCode);

    /// <summary>
    /// A positional record struct with value equality. Its default value holds null strings, while
    /// the display-name properties start as empty strings, so IsDirty is true until the first
    /// TakeSnapshot.
    /// </summary>
    private record struct HotkeySnapshot(
        ModifierKeys Modifiers, int KeyCode, string DisplayName, bool ActivationEnabled,
        ModifierKeys SecondaryModifiers, int SecondaryKeyCode, string SecondaryDisplayName, bool SecondaryEnabled,
        ModifierKeys CommandModifiers, int CommandKeyCode, string CommandHotkeyDisplayName, bool CommandEnabled,
        ModifierKeys SmartInjectionModifiers, int SmartInjectionKeyCode, string SmartInjectionDisplayName, bool SmartInjectionEnabled,
        ModifierKeys AiRefinementModifiers, int AiRefinementKeyCode, string AiRefinementDisplayName, bool AiRefinementEnabled,
        ModifierKeys HandsFreeModifiers, int HandsFreeKeyCode, string HandsFreeDisplayName, bool HandsFreeEnabled);
}
