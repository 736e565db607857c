using BrasaVik.Abstractions.Recording;
using BrasaVik.Core.Diarization;
using BrasaVik.Core.Transcription;
using Xunit;

namespace BrasaVik.Tests.Recording;

public class DiarizationTests
{
    /// <summary>
    /// Near-unit 2-D embeddings: two near [1,0], two near [0,1] and one opposite [1,0].
    /// </summary>
    private static readonly List<float[]> Vectors = [[1, 0], [0.98f, 0.2f], [0, 1], [0.2f, 0.98f], [-1, 0]];
    private static readonly List<double> Weights = [1, 1, 1, 1, 1];

    [Fact]
    public void Clusterer_StopsAtDistanceThreshold()
        => Assert.Equal([0, 0, 1, 1, 2], AgglomerativeClusterer.Cluster(Vectors, 0.3, null, Weights));

    [Fact]
    public void Clusterer_SpeakerCountHintOverridesThreshold()
    {
        // A count hint of 1 forces one cluster despite the threshold; threshold 0 with no hint
        // merges nothing.
        Assert.Equal([0, 0, 0, 0, 0], AgglomerativeClusterer.Cluster(Vectors, 0.3, 1, Weights));
        Assert.Equal([0, 1, 2, 3, 4], AgglomerativeClusterer.Cluster(Vectors, 0.0, null, Weights));
        Assert.Equal(2, AgglomerativeClusterer.Cluster(Vectors, 0.3, 2, Weights).Distinct().Count());
    }

    [Fact]
    public void Clusterer_DurationWeightsPullTheLinkage()
    {
        // {0,1} merge first (0.04); q is 0.4 from node 0 and 0.2 from node 1, so the linkage to q is
        // 0.3 with equal weights but near 0.4 when node 0 holds most of the speech.
        List<float[]> v = [[1, 0], [0.96f, 0.28f], [0.6f, 0.8f]];
        Assert.Equal([0, 0, 0], AgglomerativeClusterer.Cluster(v, 0.35, null, [1, 1, 1]));
        Assert.Equal([0, 0, 1], AgglomerativeClusterer.Cluster(v, 0.35, null, [100, 1, 1]));
    }

    [Fact]
    public void ChannelAttribution_AssignsMicAndSystemTracksToTwoSpeakers()
    {
        // 2 s tracks at 16 kHz: the mic talks in the first second, the system audio in the second.
        var mic = Tone(0, 1000);
        var sys = Tone(1000, 2000);
        var turns = new ChannelAttributionDiarizer().Diarize(
            [new AudioTrack(mic, SpeakerOrigin.Mic, "Me"), new AudioTrack(sys, SpeakerOrigin.System, null)]);
        Assert.Equal(2, turns.Count);
        Assert.Equal((0, "Me", 0d, 1000d, SpeakerOrigin.Mic), (turns[0].SpeakerId, turns[0].Label, turns[0].StartMs, turns[0].EndMs, turns[0].Origin));
        Assert.Equal((1, "System", 1000d, 2000d, SpeakerOrigin.System), (turns[1].SpeakerId, turns[1].Label, turns[1].StartMs, turns[1].EndMs, turns[1].Origin));
    }

    [Fact]
    public void ChannelAttribution_BridgesShortPausesAndDropsSilence()
    {
        // Tone over 800–1200 ms, then over 0–500 ms (500 ms × 32 bytes): the 300 ms pause is
        // bridged into one turn from 0 to 1200.
        var pcm = Tone(800, 1200);
        Array.Copy(Tone(0, 500), pcm, 500 * 32);
        var turns = new ChannelAttributionDiarizer().Diarize([new AudioTrack(pcm, SpeakerOrigin.Mic, null)]);
        Assert.Equal((0d, 1200d), (turns.Single().StartMs, turns.Single().EndMs));
        // 64000 zero bytes are 2 s of silence and yield no turns.
        Assert.Empty(new ChannelAttributionDiarizer().Diarize([new AudioTrack(new byte[64000], SpeakerOrigin.Mic, null)]));
    }

    [Fact]
    public void DiarizedResponse_MapsSpeakersAndSecondsToMilliseconds()
    {
        // Speakers get ids in order of first appearance (A→0, B→1), seconds become milliseconds
        // (0.5→500) and text is trimmed.
        var r = OpenAiDiarizedResponseParser.Parse("""
            {"text":"hi there","segments":[{"speaker":"A","start":0.5,"end":1.25,"text":" hi "},
            {"speaker":"B","start":1.5,"end":2,"text":"there"},{"speaker":"A","start":2,"end":3,"text":"again"}]}
            """);
        Assert.True(r.SegmentsFromPayload);
        Assert.Equal(2, r.Speakers.Count);
        Assert.Equal([0, 1, 0], r.Segments.Select(s => s.SpeakerId));
        Assert.Equal((500d, 1250d, "hi"), (r.Segments[0].StartMs, r.Segments[0].EndMs, r.Segments[0].Text));
        // Without segments the whole text becomes one segment ending at the duration, 4 s → 4000
        // ms.
        var plain = OpenAiDiarizedResponseParser.Parse("""{"text":"one block","language":"de","duration":4}""");
        Assert.False(plain.SegmentsFromPayload);
        Assert.Equal(("de", 4000d, "one block"), (plain.Language, plain.Segments.Single().EndMs, plain.Segments.Single().Text));
    }

    private static byte[] Tone(int fromMs, int toMs)
    {
        // 32 bytes per millisecond is 16 samples of 16-bit mono at 16 kHz; samples before fromMs
        // stay zero, i.e. silence.
        var pcm = new byte[toMs * 32];
        for (int i = fromMs * 16; i < toMs * 16; i++)
        {
            short s = (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 16000));
            pcm[2 * i] = (byte)s;
            pcm[2 * i + 1] = (byte)(s >> 8);
        }
        return pcm;
    }
}
