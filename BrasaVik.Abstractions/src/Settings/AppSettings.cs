/*
 * Holds the user's application settings as one mutable object graph whose defaults come from
 * property initializers and two list factories, so a newly constructed instance is complete
 * without further setup. Nested settings objects are created eagerly, except the nullable
 * CommandModeHotkey, SmartInjectionToggleHotkey and PlatformAccount, which stay null until
 * assigned. Enum properties without an initializer start at their zero-valued member.
 */
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Each instance builds its own lists and nested objects, so two AppSettings objects never share a
/// rule list or hotkey instance through their defaults.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Optimistic-concurrency metadata.
    /// </summary>
    public SettingsMetadata Metadata { get; set; } = new();

    /// <summary>
    /// These start as empty HotkeySettings with KeyCode 0 and an empty DisplayName but Enabled
    /// true, so an unassigned hotkey still reads as enabled.
    /// </summary>
    public HotkeySettings ActivationHotkey { get; set; } = new();
    public HotkeySettings SecondaryActivationHotkey { get; set; } = new();
    public HotkeySettings AiRefinementToggleHotkey { get; set; } = new();
    public HotkeySettings HandsFreeToggleHotkey { get; set; } = new();
    /// <summary>
    /// Unlike the hotkeys above, this one has no default instance; readers must handle null.
    /// </summary>
    public HotkeySettings? CommandModeHotkey { get; set; }
    public LlmProviderSettings LlmProvider { get; set; } = new();
    public WhisperModelSize WhisperModel { get; set; } = WhisperModelSize.Small;
    public bool UseGpuForDictation { get; set; } = true;
    public string? SelectedAudioDeviceId { get; set; }
    public string Language { get; set; } = "en";
    public bool AutoDetectLanguage { get; set; } = true;
    public PrivacyTier PrivacyTier { get; set; }
    public string? SelectedAsrModelId { get; set; }
    public string? DefaultLanguage { get; set; }
    public OverlayPosition OverlayPosition { get; set; } = OverlayPosition.Center;
    public BalloonPosition BalloonPosition { get; set; }
    public OverlayStyle OverlayStyle { get; set; }
    /// <summary>
    /// Seeded with the built-in SendKeys rules, while the global TextInjectionMode below takes its
    /// enum's zero member.
    /// </summary>
    public List<InjectionRule> TextInjectionRules { get; set; } = DefaultInjectionRules();
    public TextInjectionMode TextInjectionMode { get; set; }
    public NewlineMode RdpNewlineMode { get; set; } = NewlineMode.ShiftReturn;
    public bool WhisperModeEnabled { get; set; } = false;
    public DictationMode DictationMode { get; set; }
    public bool DebugLoggingEnabled { get; set; } = false;
    public bool VerbosePromptLoggingEnabled { get; set; } = false; // explicit opt-in only - logs prompts & transcripts
    public List<TonePreset> TonePresets { get; set; } = DefaultTonePresets();
    public bool PersonalDictionaryEnabled { get; set; } = true;
    public bool TeamDictionaryEnabled { get; set; } = true;
    public bool AiRefinementEnabled { get; set; } = true;
    public bool WorkspaceDefaultRefinementEnabled { get; set; } = true;
    public bool SoundEffectsEnabled { get; set; } = true;
    public bool AutoStartEnabled { get; set; } = false;
    public bool StartMinimized { get; set; }
    public List<string> FavoriteCommandTemplateIds { get; set; } = new();
    public bool SmartSpaceInjectionEnabled { get; set; } = false;
    public HotkeySettings? SmartInjectionToggleHotkey { get; set; }
    /// <summary>
    /// Both limits are in seconds: 30 seconds of silence and 300 seconds (five minutes) of total
    /// recording by default.
    /// </summary>
    public int SilenceTimeoutSeconds { get; set; } = 30;
    public int MaxRecordingDurationSeconds { get; set; } = 300;
    public bool TerminalModeEnabled { get; set; } = true;
    public bool IdeIntegrationEnabled { get; set; } = true;
    public PlatformAccountSettings? PlatformAccount { get; set; }
    public AsrProviderSettings AsrProvider { get; set; } = new();
    public ModelMemorySettings ModelMemory { get; set; } = new();
    public WorkspacesSettings Workspaces { get; set; } = new();
    public AudioProcessingSettings AudioProcessing { get; set; } = new();
    public WakeWordSettings WakeWord { get; set; } = new();
    public StorageSettings Storage { get; set; } = new();
    public RecordingSettings Recording { get; set; } = new();
    public string? UiLanguage { get; set; }
    public AppThemePreference Theme { get; set; }
    public Guid? ActiveSpeechRecognitionModelId { get; set; }
    public Guid? ActiveTextProcessingModelId { get; set; }
    public List<PendingSyncConversionSettings> PendingSyncConversions { get; set; } = new();

    /// <summary>
    /// Enables local subnet discovery and intranet snapshot sync. Defaults to false.
    /// </summary>
    public bool IntranetSyncEnabled { get; set; }

    /// <summary>
    /// Requests Core sync startup minimized.
    /// </summary>
    public bool IntranetSyncAutoStart { get; set; }

    /// <summary>
    /// Enables cloud-sync settings surface. Defaults to false.
    /// </summary>
    public bool CloudSyncEnabled { get; set; }

    public bool HasCompletedOnboarding { get; set; }

    /// <summary>
    /// Builds a new list on each call with three presets, each pairing app name fragments with a
    /// ToneStyle; CustomPrompt is left null on all of them.
    /// </summary>
    private static List<TonePreset> DefaultTonePresets() =>
    [
        new TonePreset
        {
            Name = "Formal Email",
            AppPatterns = ["outlook", "mail", "gmail"],
            ToneStyle = "formal"
        },
        new TonePreset
        {
            Name = "Casual Chat",
            AppPatterns = ["slack", "discord", "teams"],
            ToneStyle = "casual"
        },
        new TonePreset
        {
            Name = "Technical",
            AppPatterns = ["code", "cursor", "terminal"],
            ToneStyle = "technical"
        }
    ];

    /// <summary>
    /// Public so callers can rebuild the built-in list; each call returns 22 new SendKeys rules
    /// with fresh Ids, covering terminals and editors by process name and by macOS bundle
    /// identifier (for example "Alacritty" and "io.alacritty").
    /// </summary>
    public static List<InjectionRule> DefaultInjectionRules() =>
    [
        SendKeysRule("WindowsTerminal", "Windows Terminal"),
        SendKeysRule("cmd", "Command Prompt"),
        SendKeysRule("powershell", "Windows PowerShell"),
        SendKeysRule("pwsh", "PowerShell"),
        SendKeysRule("gnome-terminal", "GNOME Terminal"),
        SendKeysRule("konsole", "Konsole"),
        SendKeysRule("xterm", "xterm"),
        SendKeysRule("hyper", "Hyper"),
        SendKeysRule("Terminal", "Terminal"),
        SendKeysRule("iTerm2", "iTerm2"),
        SendKeysRule("Alacritty", "Alacritty"),
        SendKeysRule("kitty", "kitty"),
        SendKeysRule("wezterm", "WezTerm"),
        SendKeysRule("com.apple.Terminal", "Terminal (macOS)"),
        SendKeysRule("com.googlecode.iterm2", "iTerm2 (macOS)"),
        SendKeysRule("io.alacritty", "Alacritty (macOS)"),
        SendKeysRule("net.kovidgoyal.kitty", "kitty (macOS)"),
        SendKeysRule("com.github.wez.wezterm", "WezTerm (macOS)"),
        SendKeysRule("Code", "Visual Studio Code"),
        SendKeysRule("Code - Insiders", "Visual Studio Code Insiders"),
        SendKeysRule("com.microsoft.VSCode", "Visual Studio Code (macOS)"),
        SendKeysRule("com.microsoft.VSCodeInsiders", "Visual Studio Code Insiders (macOS)")
    ];

    /// <summary>
    /// Only four fields are set here; Id, IsEnabled (true) and a null WindowTitleContains come from
    /// InjectionRule's own initializers.
    /// </summary>
    private static InjectionRule SendKeysRule(string identifier, string displayName) => new()
    {
        AppIdentifier = identifier,
        DisplayName = displayName,
        Mode = TextInjectionMode.SendKeys,
        IsBuiltIn = true
    };
}

/// <summary>
/// A rule pairs an AppIdentifier, optionally narrowed by WindowTitleContains, with an injection
/// mode; a rule built without a Mode uses ClipboardPaste, and only SendKeysRule sets SendKeys.
/// </summary>
public class InjectionRule
{
    /// <summary>
    /// A new Guid is generated on every construction, so a rule object created without an assigned
    /// Id gets a different Id each time.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public bool IsEnabled { get; set; } = true;
    public string AppIdentifier { get; set; } = string.Empty;
    public string? WindowTitleContains { get; set; }
    public TextInjectionMode Mode { get; set; } = TextInjectionMode.ClipboardPaste;
    public string? DisplayName { get; set; }
    public bool IsBuiltIn { get; set; }
}

/// <summary>
/// KeyCode is a plain int with no range check here, and it is 0 on a new instance.
/// </summary>
public class HotkeySettings
{
    public string DisplayName { get; set; } = string.Empty;
    public ModifierKeys Modifiers { get; set; }
    public int KeyCode { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// Timeout defaults to 10 seconds; LocalContextSize defaults to 16384, which is 16 × 1024.
/// </summary>
public class LlmProviderSettings
{
    public LlmProviderMode Mode { get; set; }
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 10;
    public string ActiveLocalModelId { get; set; } = string.Empty;
    public int LocalContextSize { get; set; } = 16384;
}

/// <summary>
/// Language here is a separate nullable value from AppSettings.Language; both timeout and
/// MaxAudioSeconds default to 30.
/// </summary>
public class AsrProviderSettings
{
    public AsrProviderMode Mode { get; set; }
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string ModelName { get; set; } = "gpt-transcribe";
    public string? Language { get; set; }
    public int TimeoutSeconds { get; set; } = 30;
    public int MaxAudioSeconds { get; set; } = 30;
}

public class WorkspacesSettings
{
    /// <summary>
    /// The user's pinned workspace. Null = no pinned workspace.
    /// </summary>
    public Guid? PinnedWorkspaceId { get; set; }

    /// <summary>
    /// This flag defaults to true, while AppSettings.SmartSpaceInjectionEnabled is a separate
    /// property that defaults to false.
    /// </summary>
    public bool SmartInjectionEnabled { get; set; } = true;
    public int MaxContentCharacters { get; set; } = 40000;
}

public class TonePreset
{
    public string Name { get; set; } = string.Empty;
    public List<string> AppPatterns { get; set; } = new();
    /// <summary>
    /// A preset built without a ToneStyle gets "neutral"; the built-in presets override it.
    /// </summary>
    public string ToneStyle { get; set; } = "neutral";
    public string? CustomPrompt { get; set; }
}
