/*
 * Runs the ML side of diarization on a single 16 kHz mono PCM16 buffer. It returns no turns
 * whenever models, samples, speech or embeddings are missing, so the caller can fall back. Models
 * are fetched on first use through the model manager. Segmenter and embedder engines are then
 * built for the run, used under a one-at-a-time gate and disposed in the finally block. Without a
 * speaker-count hint, tiny clusters are merged away afterwards.
 */
using BrasaVik.Abstractions.Recording;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Diarization;

/// <summary>
/// Offline speaker diarization layered on ONNX Runtime: sherpa-onnx's pyannote segmentation
/// ONNX model finds speech activity, per-speaker subsegments are extracted, a 3D-Speaker
/// ERes2Net ONNX model embeds each subsegment, and agglomerative clustering groups the
/// embeddings into speakers.
/// </summary>
public sealed class OnnxRuntimeSpeakerDiarizer : IMlSpeakerDiarizer, IDisposable
{
    /// <summary>
    /// Thresholds passed to MergeTinyClusters, used only when no speaker count was hinted.
    /// </summary>
    private const double MinSpeakerTotalMs = 3000;
    private const int MinSpeakerSegments = 2;

    private readonly IDiarizationModelManager _models;
    private readonly ILogger<OnnxRuntimeSpeakerDiarizer> _logger;
    private PyannoteSegmenter? _segmenter;
    private OnnxSpeakerEmbedder? _embedder;
    private string? _segPath;
    private string? _embPath;
    /// <summary>
    /// Read without the lock at the start of DiarizeAsync, and re-checked under _sync before
    /// engines are built.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// _sync guards the engine and path fields. _runGate lets one diarization run proceed at a
    /// time, and Dispose probes it to see whether a run is active.
    /// </summary>
    private readonly object _sync = new();
    private readonly SemaphoreSlim _runGate = new(1, 1);

    public OnnxRuntimeSpeakerDiarizer(
        IDiarizationModelManager models,
        ILogger<OnnxRuntimeSpeakerDiarizer> logger)
    {
        _models = models;
        _logger = logger;
    }

    public async Task<IReadOnlyList<SpeakerTurn>> DiarizeAsync(
        byte[] pcm16kMono,
        double totalDurationMs,
        int? speakerCount = null,
        IProgress<LongFormProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Model lookup, and any first-use download, happen before the run gate is taken.
        var (segmentationPath, embeddingPath) = await EnsureModelsAsync(progress, cancellationToken)
            .ConfigureAwait(false);
        if (segmentationPath is null || embeddingPath is null)
        {
            return Array.Empty<SpeakerTurn>();
        }

        // Fewer than two bytes cannot hold a single 16-bit sample.
        if (pcm16kMono.Length < 2)
        {
            return Array.Empty<SpeakerTurn>();
        }

        var samples = ConvertPcm16ToFloat(pcm16kMono);
        if (samples.Length == 0)
        {
            return Array.Empty<SpeakerTurn>();
        }

        await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (segmenter, embedder) = GetOrCreateEngines(segmentationPath, embeddingPath);

            progress?.Report(new LongFormProgress(0, "diarize"));
            // Segmentation occupies the 0..0.7 part of the "diarize" progress scale.
            var segProgress = progress is null
                ? null
                : new Progress<float>(f => progress.Report(new LongFormProgress(f * 0.7, "diarize")));

            // Segmentation runs on the thread pool; the token goes both to Task.Run and into
            // ExtractNodes.
            var nodes = await Task.Run(
                    () => segmenter.ExtractNodes(samples, segProgress, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);
            if (nodes.Count == 0)
            {
                _logger.LogInformation("ONNX diarizer found no speaker activity; falling back to channel attribution");
                return Array.Empty<SpeakerTurn>();
            }

            var vectors = new List<float[]>(nodes.Count);
            var kept = new List<SpeakerNode>(nodes.Count);
            var minutes = new List<double>(nodes.Count);
            // kept and minutes stay index-aligned with vectors. A node with an empty embedding is
            // dropped from all three lists, which Reconstruct relies on when it pairs labels[i]
            // with kept[i].
            for (var i = 0; i < nodes.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var embedding = embedder.Embed(nodes[i].Clip);
                if (embedding.Length == 0)
                {
                    continue;
                }

                vectors.Add(embedding);
                kept.Add(nodes[i]);
                // Despite the list name, this holds each node's speech duration in seconds.
                minutes.Add(nodes[i].Intervals.Sum(iv => iv.EndSec - iv.StartSec));
                // Embedding fills 0.7..0.95; for example, finishing node 2 of 4 reports 0.7 + 0.25
                // * 2 / 4 = 0.825.
                progress?.Report(new LongFormProgress(0.7 + (0.25 * (i + 1) / nodes.Count), "diarize"));
            }

            if (vectors.Count == 0)
            {
                return Array.Empty<SpeakerTurn>();
            }

            if (vectors.Count > 1500)
            {
                _logger.LogWarning(
                    "ONNX diarizer clustering {NodeCount} nodes (very long recording); this may take several seconds",
                    vectors.Count);
            }

            // A zero or negative count is treated the same as no hint.
            var hintedSpeakerCount = speakerCount is > 0 ? speakerCount : (int?)null;
            var labels = AgglomerativeClusterer.Cluster(
                vectors,
                distanceThreshold: 0.55,
                speakerCount: hintedSpeakerCount,
                minutes: minutes,
                cancellationToken: cancellationToken);

            progress?.Report(new LongFormProgress(0.97, "diarize"));

            var turns = Reconstruct(kept, labels);
            progress?.Report(new LongFormProgress(1.0, "diarize"));
            // With a hint, the clustered turns are returned unchanged.
            return hintedSpeakerCount is null
                ? SpeakerTurnPostProcessor.MergeTinyClusters(turns, MinSpeakerTotalMs, MinSpeakerSegments)
                : turns;
        }
        finally
        {
            ReleaseEngines();
            _runGate.Release();
        }
    }

    /// <summary>
    /// Returns (null, null) when a download fails for any reason other than cancellation. After a
    /// download either path may still be null, which DiarizeAsync treats as models being
    /// unavailable.
    /// </summary>
    private async Task<(string? Segmentation, string? Embedding)> EnsureModelsAsync(
        IProgress<LongFormProgress>? progress,
        CancellationToken cancellationToken)
    {
        var segmentationPath = _models.GetSegmentationModelPath();
        var embeddingPath = _models.GetEmbeddingModelPath();
        if (segmentationPath is not null && embeddingPath is not null)
        {
            return (segmentationPath, embeddingPath);
        }

        try
        {
            var downloadProgress = progress is null
                ? null
                : new Progress<float>(f => progress.Report(new LongFormProgress(f, "download-speaker-models")));
            _logger.LogInformation("Speaker diarization models missing; downloading on first use");
            await _models.DownloadModelAsync(downloadProgress, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to download speaker diarization models; falling back to channel attribution");
            return (null, null);
        }

        segmentationPath = _models.GetSegmentationModelPath();
        embeddingPath = _models.GetEmbeddingModelPath();
        if (segmentationPath is null || embeddingPath is null)
        {
            _logger.LogInformation("Speaker diarization models still unavailable after download; skipping ML diarization");
        }

        return (segmentationPath, embeddingPath);
    }

    private (PyannoteSegmenter Segmenter, OnnxSpeakerEmbedder Embedder) GetOrCreateEngines(
        string segmentationPath,
        string embeddingPath)
    {
        // Runs are serialized and each one ends in ReleaseEngines, so fresh engines are normally
        // built here on every run. The disposed check under the lock ensures no engines are
        // created once Dispose has set the flag.
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_segmenter is not null &&
                _embedder is not null &&
                _segPath == segmentationPath &&
                _embPath == embeddingPath)
            {
                return (_segmenter, _embedder);
            }

            _segmenter?.Dispose();
            _embedder?.Dispose();
            _segmenter = new PyannoteSegmenter(segmentationPath);
            _embedder = new OnnxSpeakerEmbedder(embeddingPath);
            _segPath = segmentationPath;
            _embPath = embeddingPath;
            _logger.LogInformation(
                "Initialized ONNX Runtime speaker diarizer with segmentation {SegmentationModel} and embedding {EmbeddingModel}",
                segmentationPath,
                embeddingPath);
            return (_segmenter, _embedder);
        }
    }

    // Engines hold native session buffers, so they are released once the run finishes rather
    // than cached; the next run recreates them from the model files on disk.
    private void ReleaseEngines()
    {
        lock (_sync)
        {
            _segmenter?.Dispose();
            _embedder?.Dispose();
            _segmenter = null;
            _embedder = null;
            _segPath = null;
            _embPath = null;
        }
    }

    /// <summary>
    /// Every interval of node i gets labels[i]; the flat list in seconds is then handed to
    /// SherpaSegmentMapper to build turns.
    /// </summary>
    private static IReadOnlyList<SpeakerTurn> Reconstruct(IReadOnlyList<SpeakerNode> nodes, int[] labels)
    {
        var flat = new List<(double StartSec, double EndSec, int Cluster)>();
        for (var i = 0; i < nodes.Count; i++)
        {
            foreach (var interval in nodes[i].Intervals)
            {
                flat.Add((interval.StartSec, interval.EndSec, labels[i]));
            }
        }

        return SherpaSegmentMapper.ToSpeakerTurns(flat);
    }

    private static float[] ConvertPcm16ToFloat(byte[] pcm16kMono)
    {
        // Little-endian int16 divided by 32768: -32768 maps to -1.0 and 32767 to about 0.99997. An
        // odd trailing byte is ignored.
        var sampleCount = pcm16kMono.Length / 2;
        var samples = new float[sampleCount];
        var span = pcm16kMono.AsSpan();
        for (var i = 0; i < sampleCount; i++)
        {
            var value = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(span.Slice(i * 2, 2));
            samples[i] = value / 32768f;
        }

        return samples;
    }

    /// <summary>
    /// Calling Dispose again does nothing. When no run is active, it holds the run gate while
    /// disposing the engines, so no run can start using them, then releases the gate.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // A run in progress still uses the engines; its finally block releases them.
            if (!_runGate.Wait(0))
            {
                return;
            }

            _segmenter?.Dispose();
            _embedder?.Dispose();
            _segmenter = null;
            _embedder = null;
            _runGate.Release();
        }
    }
}
