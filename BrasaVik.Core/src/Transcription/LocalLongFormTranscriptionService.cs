/*
 * Mixes the request's tracks into one stream and cuts it into chunks with absolute byte offsets.
 * Each chunk is transcribed with a prompt made of the vocabulary prompt plus the tail of the
 * previous chunk's text, and segment times are shifted onto the whole recording. Kept segments
 * then get vocabulary substitutions. They are diarized from the separate tracks, or given one
 * assumed speaker, and merged with the speaker turns into a LongFormResult. Progress moves from
 * 0.05 through the transcribe phase to 0.85 for diarization and 1.0 at the end.
 */
using System.Diagnostics;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Transcription;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Diarization;
using BrasaVik.Core.Pipeline;
using BrasaVik.Shared.Sync;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Transcription;

/// <summary>
/// Long-form transcription that runs entirely on the device: dictionary prompt → Whisper
/// (timestamped) → apply text substitutions (formatting) → batch speaker diarization → merge
/// segments with turns. Only one transcription runs at a time.
/// </summary>
public sealed class LocalLongFormTranscriptionService : ILongFormTranscriptionService, IDisposable
{
    // Segments that start inside a chunk's leading overlap were already transcribed with the
    // previous chunk and are skipped.
    private const int    BytesPerSecond   = 32000;
    private const double OverlapMs        = 500;
    /// <summary>
    /// Share of the progress range given to chunk transcription; with 4 chunks, chunk index 2
    /// reports 0.05 + 2/4 × 0.75 = 0.425, so this phase stays below 0.80 before diarization reports
    /// 0.85.
    /// </summary>
    private const double TranscribePhaseWeight = 0.75;

    private readonly ILongFormAsrProvider              _asrProvider;
    private readonly RecordingVocabularyPipeline       _vocab;
    private readonly ISpeakerDiarizationService        _diarization;
    private readonly ILogger<LocalLongFormTranscriptionService> _logger;
    /// <summary>
    /// Held for the whole of TranscribeCoreAsync, so a second caller waits, cancellably, until the
    /// first run finishes or fails.
    /// </summary>
    private readonly SemaphoreSlim _runLock = new(1, 1);

    public LocalLongFormTranscriptionService(
        ILongFormAsrProvider              asrProvider,
        RecordingVocabularyPipeline       vocab,
        ISpeakerDiarizationService        diarization,
        ILogger<LocalLongFormTranscriptionService> logger)
    {
        _asrProvider = asrProvider;
        _vocab       = vocab;
        _diarization = diarization;
        _logger      = logger;
    }

    public async Task<LongFormResult> TranscribeAsync(
        LongFormRequest             request,
        IProgress<LongFormProgress>? progress       = null,
        CancellationToken           cancellationToken = default)
    {
        if (request.Tracks.Count == 0)
            throw new ArgumentException("At least one audio track is required.", nameof(request));

        cancellationToken.ThrowIfCancellationRequested();
        // Acquired outside the try so Release runs only after a successful wait; a cancelled wait
        // throws without touching the semaphore.
        await _runLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await TranscribeCoreAsync(request, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _runLock.Release();
        }
    }

    private async Task<LongFormResult> TranscribeCoreAsync(
        LongFormRequest             request,
        IProgress<LongFormProgress>? progress,
        CancellationToken           cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sw = Stopwatch.StartNew();
        // Duration comes from the longest track, and Max cannot see an empty list because empty
        // Tracks was rejected above; a 960000-byte track gives 960000 × 1000 / 32000 = 30000 ms.
        int maxTrackBytes = request.Tracks.Max(track => track.Pcm.Length);
        double audioDurationMs = maxTrackBytes * 1000.0 / BytesPerSecond;

        progress?.Report(new LongFormProgress(0.05, "prompt"));
        // Settings are loaded once here and reused for the per-segment substitutions after
        // transcription.
        var settings = await _vocab.LoadSettingsAsync(cancellationToken).ConfigureAwait(false);
        var prompt = await _vocab.BuildPromptAsync(request.Workspace, settings, cancellationToken).ConfigureAwait(false);

        var asr = await _asrProvider
            .GetAsync(request.OverrideModelId, progress, cancellationToken)
            .ConfigureAwait(false);

        // Only transcription uses the mixed stream; diarization later receives the separate tracks
        // and the duration of the longest one.
        var mixed = AudioMixer.Mix(request.Tracks.Select(track => track.Pcm).ToList());
        var chunks = BatchAudioChunker.SplitWithOffsets(mixed, 30);

        var asrSegments = new List<TimedTranscriptSegment>();
        string? currentPrompt = prompt;
        // A concrete request language is kept as the detected language; blank or "auto" leaves it
        // null so the first segment reporting a language fills it.
        string? detectedLanguage = !string.IsNullOrWhiteSpace(request.Language) &&
                                   !string.Equals(request.Language, "auto", StringComparison.OrdinalIgnoreCase)
            ? request.Language
            : null;

        try
        {
            for (int i = 0; i < chunks.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunkWithOffset = chunks[i];
                var chunk = chunkWithOffset.Chunk;

                // Chunk start in milliseconds, added to each kept segment's chunk-relative times:
                // a chunk at byte 960000 starts at 30000 ms and shifts a segment at 1200 ms to
                // 31200 ms.
                double absStartMs = chunkWithOffset.AbsoluteStartBytes * 1000.0 / BytesPerSecond;
                double fraction = 0.05 + ((double)i / Math.Max(1, chunks.Count)) * TranscribePhaseWeight;
                progress?.Report(new LongFormProgress(fraction, "transcribe"));

                // Only the first chunk.Length bytes of PcmData are passed to the engine.
                var pcmMemory = new ReadOnlyMemory<byte>(chunk.PcmData, 0, chunk.Length);
                var chunkResult = await asr
                    .TranscribeTimedAsync(pcmMemory, currentPrompt, request.Language,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                // Text of the last segment kept from this chunk, used to seed the next chunk's
                // prompt.
                string? lastText = null;
                foreach (var seg in chunkResult)
                {
                    // With a leading overlap, a segment starting at 300 ms is dropped while one
                    // starting at 600 ms is kept.
                    if (chunk.HasLeadingOverlap && seg.StartMs < OverlapMs)
                        continue;

                    // Filter likely hallucinations before they are merged into the combined transcript.
                    if (AsrOutputFilter.IsAlmostCertainlyHallucination(seg.Text, seg.EndMs - seg.StartMs,
                            seg.Probability, seg.NoSpeechProbability))
                        continue;

                    detectedLanguage ??= string.IsNullOrWhiteSpace(seg.Language) ? null : seg.Language;

                    asrSegments.Add(seg with
                    {
                        StartMs = seg.StartMs + absStartMs,
                        EndMs   = seg.EndMs   + absStartMs
                    });

                    lastText = seg.Text;
                }

                // When every segment of a chunk was skipped, the previous prompt stays in place.
                if (lastText is not null)
                {
                    // Only the last 80 characters carry over, and each chunk replaces rather than
                    // extends the context, so the prompt never grows past the base prompt plus a
                    // space and 80 characters.
                    string context = lastText.Length > 80 ? lastText[^80..] : lastText;
                    currentPrompt = prompt is null ? context : prompt + " " + context;
                }
            }
        }
        finally
        {
            // Chunks are disposed even when transcription throws or is cancelled.
            foreach (var chunkWithOffset in chunks)
                chunkWithOffset.Chunk.Dispose();
        }

        cancellationToken.ThrowIfCancellationRequested();
        var corrected = new List<TimedTranscriptSegment>(asrSegments.Count);
        string? lastCorrectedText = null;
        foreach (var segment in asrSegments)
        {
            // Substitutions run one segment at a time in timeline order, so the duplicate check
            // below compares against the previously kept corrected text.
            string text = await _vocab
                .ApplySubstitutionsAsync(segment.Text, settings, cancellationToken)
                .ConfigureAwait(false);
            // Skip consecutive duplicates left after substitutions.
            if (string.Equals(text, lastCorrectedText, StringComparison.OrdinalIgnoreCase))
            {
                // For example, "Okay." followed by "okay." keeps only the first segment and its
                // timing.
                continue;
            }

            lastCorrectedText = text;
            corrected.Add(segment with { Text = text });
        }

        progress?.Report(new LongFormProgress(0.85, "diarize"));
        IReadOnlyList<SpeakerTurn> turns;
        bool mlUsed;
        string? diarNote;
        // Without diarization, one turn with id 0, label "Speaker" and origin Assumed spans the
        // whole duration, so every segment merges onto that speaker.
        if (request.DiarizationEnabled)
        {
            var diarized = await _diarization
                .DiarizeAsync(new DiarizationInput(request.Tracks, audioDurationMs, request.Strategy,
                        request.SpeakerCount),
                    progress: progress,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            turns = diarized.Turns;
            mlUsed = diarized.MlUsed;
            diarNote = diarized.Note;
        }
        else
        {
            turns = new[]
            {
                new SpeakerTurn(0, "Speaker", 0.0, audioDurationMs, SpeakerOrigin.Assumed)
            };
            mlUsed = false;
            diarNote = null;
        }

        var merged = TranscriptDiarizationMerger.Merge(corrected, turns);
        // One Speaker per distinct SpeakerId, taking label and origin from that id's first turn,
        // ordered by id.
        var speakers = turns
            .GroupBy(turn => turn.SpeakerId)
            .Select(group => new Speaker(
                group.Key,
                group.First().Label,
                group.First().Origin))
            .OrderBy(speaker => speaker.SpeakerId)
            .ToList();

        sw.Stop();
        progress?.Report(new LongFormProgress(1.0, "done"));
        _logger.LogInformation(
            "Long-form transcription complete: {Segments} segments, duration={AudioDuration}ms, processing={Elapsed}ms",
            merged.Count,
            audioDurationMs,
            sw.ElapsedMilliseconds);

        // Audio duration is the longest track's length, while processing time is stopwatch wall
        // time that includes model loading and diarization.
        return new LongFormResult(
            merged,
            speakers,
            detectedLanguage,
            TimeSpan.FromMilliseconds(audioDurationMs),
            sw.Elapsed,
            mlUsed,
            diarNote);
    }

    public void Dispose()
    {
        _runLock.Dispose();
    }
}
