using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BrasaVik.Core.Diarization;

/// <summary>One extracted speaker node for the multi-pass clustering graph.</summary>
/// <param name="Clip">Concatenated samples of one local speaker: its exclusive (non-overlapping) frames when
/// they hold at least 0.5 s of audio, otherwise all of its active frames.</param>
/// <param name="Intervals">The speaker's contiguous activity intervals as real-timeline [start, end) pairs
/// in seconds.</param>
public sealed record SpeakerNode(float[] Clip, IReadOnlyList<(double StartSec, double EndSec)> Intervals);

/// <summary>
/// pyannote segmentation-3.0 runner on OnnxRuntime.
/// Input  x      : [1, 1, 160000] float  — 10 s mono 16 kHz window
/// Output logits : [1, frames, 7] float  — powerset classes per frame
/// </summary>
public sealed class PyannoteSegmenter : IDisposable
{
    private const int SampleRate = 16000;
    private const int WindowSamples = 160000; // 10 s
    /// <summary>
    /// Step equals window length, so each sample is segmented exactly once and local speakers are
    /// never matched across windows here.
    /// </summary>
    private const int StepSamples = 160000; // non-overlapping windows
    private const int MinKeepSamples = 16000; // 1 s minimum clip
    private const int MinExclusiveSamples = 8000; // 0.5 s

    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly string _outputName;
    private bool _disposed;
    private readonly object _sync = new();

    public PyannoteSegmenter(string modelPath)
    {
        using var options = DiarizationOnnx.CreateSessionOptions();
        _session = new InferenceSession(modelPath, options);
        _inputName = _session.InputMetadata.Keys.First();
        _outputName = _session.OutputMetadata.Keys.First();
    }

    /// <summary>Extracts per-window single-speaker nodes from whole-session 16 kHz mono audio.
    /// The session is cut into non-overlapping windows of up to 10 s (the last one zero-padded), each window is
    /// segmented, per-frame active speakers are decoded, and each local speaker's frames are gathered:
    /// exclusive frames when they hold at least 0.5 s of audio, else all active frames. Clips shorter
    /// than 1 s are dropped.</summary>
    public IReadOnlyList<SpeakerNode> ExtractNodes(
        float[] samples,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var nodes = new List<SpeakerNode>();
        // Under 0.5 s of input nothing can reach the 1 s clip minimum, so the loop is skipped.
        if (samples.Length < MinExclusiveSamples)
            return nodes;

        var window = new float[WindowSamples];
        // This is ceiling division; for example 25 s (400000 samples) gives 3 windows, and
        // progress reports 1/3, 2/3, then 1.
        int windowCount = Math.Max(1, (samples.Length + WindowSamples - 1) / WindowSamples);
        int windowIndex = 0;

        for (int audioStart = 0; audioStart < samples.Length; audioStart += StepSamples)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int take = Math.Min(WindowSamples, samples.Length - audioStart);
            Array.Copy(samples, audioStart, window, 0, take);
            // The reused buffer still holds the previous window, so the tail must be zeroed before
            // a short final window runs.
            if (take < WindowSamples)
                Array.Clear(window, take, WindowSamples - take);
            int audioEnd = audioStart + take;

            var logits = RunSegmentation(window, out int numFrames);
            if (numFrames > 0)
            {
                var activity = PyannotePowerset.DecodeActivity(logits, numFrames);
                // Despite the name, this value is samples per frame; with 160000 samples and for
                // example 589 frames it is about 271.6.
                double framesPerSample = (double)WindowSamples / numFrames;
                // The whole padded window maps onto numFrames, so frame times stay correct even
                // when only part of the window is real audio.
                ExtractWindowNodes(samples, audioStart, audioEnd, activity, numFrames, framesPerSample, nodes);
            }

            if (progress is not null)
                progress.Report(Math.Min(1f, ++windowIndex / (float)windowCount));
        }

        return nodes;
    }

    /// <returns>Flat logits buffer of length numFrames * 7.</returns>
    private float[] RunSegmentation(float[] window, out int numFrames)
    {
        var inputTensor = new DenseTensor<float>(window, [1, 1, WindowSamples]);
        var inputs = new[] { NamedOnnxValue.CreateFromTensor(_inputName, inputTensor) };
        lock (_sync)
        {
            using var results = _session.Run(inputs, [_outputName]);
            var logits = results[0].AsTensor<float>();
            numFrames = logits.Dimensions[1];
            return logits.ToArray();
        }
    }

    private static void ExtractWindowNodes(
        float[] samples,
        int windowStart,
        int audioEnd,
        bool[,] activity,
        int numFrames,
        double framesPerSample,
        List<SpeakerNode> nodes)
    {
        const int maxSpeakersPerFrame = PyannotePowerset.NumLocalSpeakers;
        for (int speaker = 0; speaker < maxSpeakersPerFrame; speaker++)
        {
            var activeFrames = new List<int>();
            var exclusiveFrames = new List<int>();
            for (int frame = 0; frame < numFrames; frame++)
            {
                if (!activity[frame, speaker])
                    continue;
                activeFrames.Add(frame);

                bool exclusive = true;
                for (int other = 0; other < maxSpeakersPerFrame; other++)
                {
                    if (other != speaker && activity[frame, other])
                    {
                        exclusive = false;
                        break;
                    }
                }
                if (exclusive)
                    exclusiveFrames.Add(frame);
            }

            if (activeFrames.Count == 0)
                continue;

            // Exclusive frames are used when they hold at least 0.5 s of audio; otherwise all active frames.
            var primaryFrames = (int)(exclusiveFrames.Count * framesPerSample) >= MinExclusiveSamples
                ? exclusiveFrames
                : activeFrames;

            var clip = GatherSamples(samples, windowStart, audioEnd, primaryFrames, framesPerSample);
            if (clip.Length < MinKeepSamples)
                continue;

            // Intervals always cover all active frames, including overlapped ones, even when the
            // clip uses only exclusive frames.
            var intervals = BuildIntervals(windowStart, audioEnd, activeFrames, framesPerSample);
            if (intervals.Count == 0)
                continue;

            nodes.Add(new SpeakerNode(clip, intervals));
        }
    }

    /// <summary>Concatenates samples of the given frames, clamped to real audio; zero-padded tail frames contribute nothing.</summary>
    private static float[] GatherSamples(
        float[] samples,
        int windowStart,
        int audioEnd,
        List<int> frames,
        double framesPerSample)
    {
        var result = new List<float>(frames.Count * (int)Math.Ceiling(framesPerSample));
        foreach (int frame in frames)
        {
            // Rounding both edges from the same scale makes consecutive frames share a boundary,
            // so samples are neither skipped nor duplicated.
            int from = windowStart + (int)Math.Round(frame * framesPerSample);
            int to = windowStart + (int)Math.Round((frame + 1) * framesPerSample);
            // Frames in the zero-padded tail clamp to audioEnd, and from is then not below to, so
            // they add no samples.
            if (to > audioEnd)
                to = audioEnd;
            for (int i = from; i < to; i++)
                result.Add(samples[i]);
        }
        return result.ToArray();
    }

    /// <summary>Merges the speaker's active frames into contiguous real-timeline intervals.</summary>
    private static List<(double StartSec, double EndSec)> BuildIntervals(
        int windowStart,
        int audioEnd,
        List<int> activeFrames,
        double framesPerSample)
    {
        var intervals = new List<(double, double)>();
        // The caller ensures activeFrames is non-empty and ascending; merging depends on that
        // order.
        int segmentFirst = activeFrames[0];
        int segmentLast = activeFrames[0];

        for (int index = 1; index < activeFrames.Count; index++)
        {
            int frame = activeFrames[index];
            if (frame == segmentLast + 1)
            {
                segmentLast = frame;
                continue;
            }

            AddInterval(intervals, windowStart, audioEnd, segmentFirst, segmentLast, framesPerSample);
            segmentFirst = frame;
            segmentLast = frame;
        }
        AddInterval(intervals, windowStart, audioEnd, segmentFirst, segmentLast, framesPerSample);

        return intervals;
    }

    private static void AddInterval(
        List<(double, double)> intervals,
        int windowStart,
        int audioEnd,
        int firstFrame,
        int lastFrame,
        double framesPerSample)
    {
        double startSample = windowStart + firstFrame * framesPerSample;
        // The end is clamped to real audio, so a run that reaches into padding is cut short, and a
        // run entirely in padding is dropped by the check below.
        double endSample = Math.Min(windowStart + (lastFrame + 1) * framesPerSample, audioEnd);
        double startSec = startSample / SampleRate;
        double endSec = endSample / SampleRate;
        if (endSec > startSec)
            intervals.Add((startSec, endSec));
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            _session.Dispose();
        }
    }
}
