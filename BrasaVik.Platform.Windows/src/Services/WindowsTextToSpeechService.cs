using System.Speech.Synthesis;
using BrasaVik.Abstractions.Services;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>Windows implementation of <see cref="ITextToSpeechService"/> over the system SAPI voices.</summary>
public sealed class WindowsTextToSpeechService : ITextToSpeechService, IDisposable
{
    private readonly SpeechSynthesizer _synth = new();

    public async Task SpeakAsync(string text, CancellationToken ct = default)
    {
        // Continuations run asynchronously so the awaiting code does not run on the synthesizer's
        // event thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnCompleted(object? s, SpeakCompletedEventArgs e) => done.TrySetResult();
        _synth.SpeakCompleted += OnCompleted;
        try
        {
            _synth.SetOutputToDefaultAudioDevice();
            _synth.SpeakAsync(text);
            // Cancellation cancels all queued speech. That raises SpeakCompleted and ends the
            // await.
            using (ct.Register(Stop))
                await done.Task;
        }
        finally
        {
            _synth.SpeakCompleted -= OnCompleted;
        }
    }

    public void Stop() => _synth.SpeakAsyncCancelAll();

    public void Dispose() => _synth.Dispose();
}
