namespace BrasaVik.Core.Diarization;

/// <summary>Local-speaker powerset for pyannote segmentation-3.0 (3 local speakers, 7 classes):
/// 0 = non-speech, 1..3 = single speakers 0..2, 4 = (0,1), 5 = (0,2), 6 = (1,2).</summary>
public static class PyannotePowerset
{
    public const int NumClasses = 7;
    public const int NumLocalSpeakers = 3;

    /// <summary>
    /// The order must match the model's output class indices; DecodeActivity maps the argmax
    /// straight through this table.
    /// </summary>
    private static readonly int[][] ClassToSpeakers =
    {
        Array.Empty<int>(), // 0: non-speech
        new[] { 0 }, // 1: spk0
        new[] { 1 }, // 2: spk1
        new[] { 2 }, // 3: spk2
        new[] { 0, 1 }, // 4: spk0+1
        new[] { 0, 2 }, // 5: spk0+2
        new[] { 1, 2 }, // 6: spk1+2
    };

    /// <returns>Speakers (0..2) active in the given powerset class; empty for non-speech.</returns>
    public static IReadOnlyList<int> SpeakersForClass(int powersetClass) => ClassToSpeakers[powersetClass];

    /// <summary>Decodes per-frame active-speaker sets from flat 7-class logits (numFrames × 7, row-major).</summary>
    /// <returns>activity[frame, speaker] indicating speaker (0..2) is active in that frame.</returns>
    public static bool[,] DecodeActivity(ReadOnlySpan<float> logits, int numFrames)
    {
        var activity = new bool[numFrames, NumLocalSpeakers];
        for (int frame = 0; frame < numFrames; frame++)
        {
            int offset = frame * NumClasses;
            int best = 0;
            // This is argmax with the first class winning ties, so an exact tie goes to non-speech
            // or the lower class. Each frame resolves to a single class, so at most two speakers
            // are ever active.
            float bestLogit = logits[offset];
            for (int cls = 1; cls < NumClasses; cls++)
            {
                float logit = logits[offset + cls];
                if (logit > bestLogit)
                {
                    bestLogit = logit;
                    best = cls;
                }
            }
            foreach (int speaker in ClassToSpeakers[best])
                activity[frame, speaker] = true;
        }
        return activity;
    }
}
