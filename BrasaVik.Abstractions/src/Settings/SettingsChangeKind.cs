/*
 * Each settings area gets its own bit, from bit 0 through bit 25, so several changed areas combine
 * with bitwise OR into one value and are tested with bitwise AND.
 */
namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Flags: bit n marks one area, so Audio | Storage is 130; All sets every bit.
/// </summary>
[Flags]
public enum SettingsChangeKind
{
    None = 0,
    Hotkeys = 1 << 0,
    Audio = 1 << 1,
    General = 1 << 2,
    LlmProvider = 1 << 3,
    WhisperModel = 1 << 4,
    Workspaces = 1 << 5,
    ModelMemory = 1 << 6,
    Storage = 1 << 7,
    UiLanguage = 1 << 8,
    AiProviders = 1 << 9,
    IntranetSync = 1 << 10,
    CloudSync = 1 << 11,
    WakeWord = 1 << 12,
    AdminApplied = 1 << 13,
    AccountInfo = 1 << 14,
    AudioDevice = 1 << 15,
    Dictation = 1 << 16,
    Factory = 1 << 17,
    InjectionRules = 1 << 18,
    ModelId = 1 << 19,
    ModelLifecycle = 1 << 20,
    PersonalContext = 1 << 21,
    PreferredLanguages = 1 << 22,
    Provider = 1 << 23,
    TieredModels = 1 << 24,
    Transcription = 1 << 25,
    /// <summary>
    /// ~0 is -1, with all 32 bits set, including bits 26 to 31 that no area uses, so All differs
    /// from the OR of the named areas yet passes every single-area test.
    /// </summary>
    All = ~0
}
