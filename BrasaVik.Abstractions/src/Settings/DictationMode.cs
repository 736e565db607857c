/*
 * Dictation runs in standard mode or with a live preview.
 */
namespace BrasaVik.Abstractions.Settings;

public enum DictationMode
{
    Standard,
    LivePreview
}
