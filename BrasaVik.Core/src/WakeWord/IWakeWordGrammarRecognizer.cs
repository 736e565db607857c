namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Grammar-restricted recognition over a PCM range with the wake-word engine's loaded model, used by
/// the pipeline's finish-phrase scan (VoskWakeWordService implements it). Null means no shared
/// recognizer was available.
/// </summary>
public interface IWakeWordGrammarRecognizer
{
    string? RecognizeWithGrammar(byte[] pcmAudio, int offset, int count, string grammar);
    VoskModelManager? GetModelManager();
}
