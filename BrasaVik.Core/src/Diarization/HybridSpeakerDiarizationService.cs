/*
 * Chooses between ML diarization and per-channel attribution for a recording. The ML diarizer runs
 * on a mix of all tracks unless the input asks for channel-only or no ML diarizer was injected. An
 * empty ML result, or any exception other than cancellation, drops through to channel attribution.
 * If that also yields nothing, a single assumed speaker covering the whole recording is returned.
 */
using BrasaVik.Abstractions.Recording;
using BrasaVik.Core.Transcription;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Diarization;

public sealed class HybridSpeakerDiarizationService : ISpeakerDiarizationService
{
    private readonly ChannelAttributionDiarizer _channel;
    private readonly IMlSpeakerDiarizer? _ml;
    private readonly ILogger<HybridSpeakerDiarizationService> _logger;

    public HybridSpeakerDiarizationService(
        ChannelAttributionDiarizer channel,
        ILogger<HybridSpeakerDiarizationService> logger,
        IMlSpeakerDiarizer? ml = null)
    {
        _channel = channel;
        _logger = logger;
        _ml = ml;
    }

    public async Task<DiarizationResult> DiarizeAsync(
        DiarizationInput input,
        IProgress<LongFormProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (input.Strategy != DiarizationStrategy.ChannelOnly && _ml is not null)
        {
            try
            {
                // All tracks' PCM is mixed into one buffer because the ML diarizer takes a single
                // stream.
                var mixed = AudioMixer.Mix(input.Tracks.Select(t => t.Pcm).ToList());
                var mlTurns = await _ml.DiarizeAsync(mixed, input.TotalDurationMs, input.SpeakerCount, progress, cancellationToken);
                if (mlTurns.Count > 0)
                {
                    return new DiarizationResult(mlTurns, MlUsed: true, Note: null);
                }

                _logger.LogInformation("ML diarizer returned no turns; falling back to channel attribution");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it stops the whole operation instead of being
                // treated as an ML failure that triggers the fallback.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ML diarization failed; falling back to channel attribution");
            }
        }

        var turns = _channel.Diarize(input.Tracks);
        if (turns.Count == 0)
        {
            // Fallback turn runs from 0 to TotalDurationMs and is marked Assumed; the note lets
            // callers tell it apart from real attribution.
            return new DiarizationResult(
                [new SpeakerTurn(0, "Speaker", 0, input.TotalDurationMs, SpeakerOrigin.Assumed)],
                MlUsed: false,
                Note: "single-speaker-fallback");
        }

        return new DiarizationResult(turns, MlUsed: false, Note: null);
    }
}
