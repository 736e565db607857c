/*
 * Speaks text by having /usr/bin/say render it to a temporary WAV file and then playing that file
 * through the optional playback service, waiting until playback completes or is cancelled. Input
 * is filtered to letters and spaces, any earlier playback is stopped, and the temporary file is
 * deleted on every exit path.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Services;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS <c>say</c> command wrapper for text-to-speech.
/// Uses <c>/usr/bin/say</c> to generate WAV audio, then plays it via the supplied
/// <see cref="IAudioPlaybackService"/> implementation. When no playback service is
/// supplied, the audio is generated but not played.
/// </summary>
public partial class MacTextToSpeechService : ITextToSpeechService
{
    private readonly ILogger<MacTextToSpeechService> _logger;
    private readonly IAudioPlaybackService? _playback;

    public MacTextToSpeechService(
        ILogger<MacTextToSpeechService> logger,
        IAudioPlaybackService? playback = null)
    {
        _logger = logger;
        _playback = playback;
    }

    public async Task SpeakAsync(string text, CancellationToken ct = default)
    {
        // Removes everything except A–Z, a–z and space: "Hi, it's 5pm!" becomes "Hi its pm". Text
        // made only of digits or non-Latin script ends up blank and is skipped.
        var safe = SafeTextRegex().Replace(text, "");
        if (string.IsNullOrWhiteSpace(safe)) return;

        // Stops the previous utterance so that two playbacks do not overlap.
        Stop();

        var tmpFile = Path.Combine(
            Path.GetTempPath(),
            $"brasavik_tts_{Guid.NewGuid():N}.wav");

        try
        {
            // Generate a 16 kHz 16-bit little-endian WAV file with `say`.
            using var sayProc = Process.Start(new ProcessStartInfo
            {
                FileName = "/usr/bin/say",
                ArgumentList =
                {
                    "--file-format=WAVE",
                    "--data-format=LEI16@16000",
                    "-o", tmpFile,
                    safe
                },
                UseShellExecute = false,
                CreateNoWindow = true,
            });

            if (sayProc is null) return;
            await sayProc.WaitForExitAsync(ct);
            // A failed synthesis returns quietly; the finally still deletes any partial file.
            if (sayProc.ExitCode != 0 || !File.Exists(tmpFile)) return;

            _logger.LogDebug("TTS playing: '{Text}'", safe);

            if (_playback is not null)
            {
                // Completes when PlaybackCompleted fires; the handler is attached before
                // PlayFileAsync so an early completion is not lost.
                var tcs = new TaskCompletionSource();
                void OnCompleted() => tcs.TrySetResult();

                _playback.PlaybackCompleted += OnCompleted;
                try
                {
                    await _playback.PlayFileAsync(tmpFile);
                    // If the token is already cancelled, Register runs the callback at once, so
                    // the await throws OperationCanceledException, which is caught below.
                    using var reg = ct.Register(() =>
                    {
                        // Stop the player and cancel the wait.
                        _playback.Stop();
                        tcs.TrySetCanceled();
                    });
                    await tcs.Task;
                }
                finally
                {
                    _playback.PlaybackCompleted -= OnCompleted;
                }
                return;
            }
        }
        catch (OperationCanceledException)
        {
            Stop();
            return;
        }
        finally
        {
            // Deletion errors are ignored so that cleanup never masks the result of the call.
            try { File.Delete(tmpFile); } catch { }
        }
    }

    public void Stop()
    {
        _playback?.Stop();
    }

    [GeneratedRegex("[^a-zA-Z ]")]
    private static partial Regex SafeTextRegex();
}
