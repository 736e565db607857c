/*
 * Bit flags for model abilities. Both and AudioRefine are combinations; for example, AudioRefine =
 * 1 | 4 = 5.
 */
namespace BrasaVik.Abstractions.Settings;

[Flags]
public enum ModelCapability
{
    None = 0,
    SpeechRecognition = 1,
    TextProcessing = 2,
    BuiltInRefinement = 4,
    Both = SpeechRecognition | TextProcessing,
    AudioRefine = SpeechRecognition | BuiltInRefinement
}
