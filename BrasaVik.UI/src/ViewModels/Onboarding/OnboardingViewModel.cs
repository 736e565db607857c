using System.Collections.ObjectModel;
using BrasaVik.Abstractions.Asr;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Core.Workspaces;

namespace BrasaVik.UI.ViewModels.Onboarding;

/// <summary>
/// Catalog entry for the onboarding-step-1 industry list. Derived from
/// <see cref="WorkspaceDomainPreset"/> — see <see cref="WorkspaceDomainPresetLibrary"/>.
/// <para>
/// The display name is derived from the loc key tail (e.g. "healthcare"
/// → "Healthcare", "general" → "General").
/// </para>
/// </summary>
public record IndustryItem(string Key, string DisplayName);

/// <summary>
/// One of the "starter grid" tiles on the onboarding flow.
/// </summary>
public record SeededWorkspaceItem(string Icon, string Name);

/// <summary>
/// View-model for the 6-step onboarding ribbon.
/// </summary>
public partial class OnboardingViewModel : ObservableObject
{
    /// <summary>Total step count — used by the UI to render the 6-segment ribbon.</summary>
    public const int StepCount = 6;

    [ObservableProperty]
    private int _stepIndex;

    [ObservableProperty]
    private string? _selectedIndustry;

    /// <summary>
    /// User-typed industry label when "Other…" is the selected preset.
    /// </summary>
    [ObservableProperty]
    private string? _customIndustry;

    [ObservableProperty]
    private bool _hasMicPermission;

    [ObservableProperty]
    private bool _hasSelectedTextPermission;

    [ObservableProperty]
    private string? _selectedSpeechModelId;

    [ObservableProperty]
    private string? _selectedTextModelId;

    /// <summary>
    /// Industry catalog for the onboarding step-1 picker. The preset rows are
    /// derived from <see cref="WorkspaceDomainPresetLibrary.All"/>; the last
    /// row ("Other…") is the free-text fallback.
    /// </summary>
    public IReadOnlyList<IndustryItem> IndustryOptions { get; } =
        WorkspaceDomainPresetLibrary.All
            .Select(p => new IndustryItem(p.Key, FormatDisplayNameFromKey(p.DisplayNameKey)))
            .Append(new IndustryItem("other", "Other…"))
            .ToList()
            .AsReadOnly();

    /// <summary>
    /// Starter grid — the content tiles shown on the onboarding flow.
    /// </summary>
    public IReadOnlyList<SeededWorkspaceItem> SeededWorkspaces { get; } = new[]
    {
        new SeededWorkspaceItem("🎙", "Speech / Voice"),
        new SeededWorkspaceItem("💬", "Chat"),
        new SeededWorkspaceItem("✉",  "Email"),
        new SeededWorkspaceItem("📝", "Note Taking"),
    };

    /// <summary>
    /// Derives a short display label from a loc key tail. Takes the last
    /// '.' segment, upper-cases its first character and splits PascalCase
    /// words with spaces (e.g. <c>general</c> → "General").
    /// </summary>
    private static string FormatDisplayNameFromKey(string locKey)
    {
        // Take the last '.' segment, split on case boundaries.
        var tail = locKey.Split('.').Last();
        // An empty tail happens when the key is empty or ends with '.'; the raw key is returned
        // rather than an empty label.
        if (string.IsNullOrEmpty(tail)) return locKey;

        var words = new System.Text.StringBuilder();
        for (var i = 0; i < tail.Length; i++)
        {
            // Every uppercase letter after the first starts a new word, so "realEstate" becomes
            // "Real Estate" and "HR" becomes "H R".
            if (i > 0 && char.IsUpper(tail[i])) words.Append(' ');
            // Only the first character is upper-cased; the rest keep their case, so "general"
            // becomes "General".
            words.Append(i == 0 ? char.ToUpperInvariant(tail[i]) : tail[i]);
        }
        return words.ToString();
    }

    /// <summary>
    /// Optional permission-request seam. Onboarding's "Grant" buttons prompt
    /// the OS only when this is supplied.
    /// </summary>
    private readonly IPermissionCheckService? _perms;

    /// <summary>
    /// With no service passed, both permission commands do nothing and the permission flags stay
    /// false.
    /// </summary>
    public OnboardingViewModel(IPermissionCheckService? perms = null, IAsrModelManager? asrModels = null)
    {
        _perms = perms;
        _asrModels = asrModels;
    }

    private readonly IAsrModelManager? _asrModels;

    /// <summary>On-device speech models of the free tier offered on the model step (Pro models are picked in Settings).</summary>
    public ObservableCollection<AsrModelInfo> SpeechModels { get; } = [];

    public async Task LoadModelsAsync(string? currentId)
    {
        if (_asrModels is null) return;
        SpeechModels.Clear();
        foreach (var m in (await _asrModels.GetAllModelsAsync()).Where(m => m.Tier == "free"))
            SpeechModels.Add(m);
        SelectedSpeechModelId = SpeechModels.FirstOrDefault(m => m.Id == currentId)?.Id ?? SpeechModels.FirstOrDefault(m => m.IsDownloaded)?.Id;
    }

    /// <summary>Raised when the user clicks "Get started" on step 6.</summary>
    public event EventHandler? Completed;

    /// <summary>Raised when the user clicks "Skip for now" on any step.</summary>
    public event EventHandler? Skipped;

    // ── Commands ─────────────────────────────────────────────────────────────

    [RelayCommand]
    public void GoNext()
    {
        // Valid indices run 0 to StepCount - 1 (0 to 5); on the last step, Next raises Completed
        // instead of moving further.
        if (StepIndex < StepCount - 1)
        {
            StepIndex++;
        }
        else
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    public void GoBack()
    {
        // Back on the first step is a no-op, so StepIndex never drops below zero.
        if (StepIndex > 0)
        {
            StepIndex--;
        }
    }

    [RelayCommand]
    public void Skip() => Skipped?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Stores the key as given, including "other"; the typed label is kept separately in
    /// CustomIndustry.
    /// </summary>
    [RelayCommand]
    public void SelectIndustry(string key) => SelectedIndustry = key;

    [RelayCommand]
    public async Task RequestMicPermission()
    {
        if (_perms is null) return;
        // The request result is not used; the flag is set from a fresh check, so a denied or
        // dismissed prompt leaves it false.
        await _perms.RequestMicrophonePermissionAsync();
        HasMicPermission = await _perms.HasMicrophonePermissionAsync();
    }

    [RelayCommand]
    public async Task RequestSelectedTextPermission()
    {
        if (_perms is null) return;
        // Selected-text access is requested through the accessibility permission, and the flag
        // reflects the re-checked state afterwards.
        await _perms.RequestAccessibilityPermissionAsync();
        HasSelectedTextPermission = await _perms.HasAccessibilityPermissionAsync();
    }
}
