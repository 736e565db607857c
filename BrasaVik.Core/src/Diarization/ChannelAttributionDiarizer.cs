using BrasaVik.Abstractions.Recording;

namespace BrasaVik.Core.Diarization;

/// <summary>
/// Speaker turns from per-track energy: each track (16 kHz 16-bit mono PCM) is one speaker, and in
/// every 100 ms frame the loudest track above the speech floor holds the turn. Used when ML
/// diarization is off or fails.
/// </summary>
public sealed class ChannelAttributionDiarizer
{
    private const int FrameBytes = 3200;        // 100 ms
    private const double SpeechRms = 300;       // about -40 dBFS
    private const int MaxBridgeFrames = 5;      // pauses up to 500 ms stay inside one turn

    public IReadOnlyList<SpeakerTurn> Diarize(IReadOnlyList<AudioTrack> tracks)
    {
        var turns = new List<SpeakerTurn>();
        int frames = tracks.Count == 0 ? 0 : tracks.Max(t => t.Pcm.Length) / FrameBytes;
        int current = -1, start = 0, lastActive = 0;
        for (int f = 0; f <= frames; f++)
        {
            int speaker = -1;
            double loudest = SpeechRms;
            for (int t = 0; f < frames && t < tracks.Count; t++)
            {
                double rms = Rms(tracks[t].Pcm, f * FrameBytes);
                if (rms > loudest) (loudest, speaker) = (rms, t);
            }
            if (speaker == current && speaker >= 0)
            {
                lastActive = f;
                continue;
            }
            if (speaker < 0 && current >= 0 && f - lastActive <= MaxBridgeFrames && f < frames) continue;
            if (current >= 0) turns.Add(Turn(tracks, current, start, lastActive + 1));
            (current, start, lastActive) = (speaker, f, f);
        }
        return turns;
    }

    private static SpeakerTurn Turn(IReadOnlyList<AudioTrack> tracks, int t, int startFrame, int endFrame)
        => new(t, tracks[t].Label ?? tracks[t].Origin.ToString(), startFrame * 100d, endFrame * 100d, tracks[t].Origin);

    private static double Rms(byte[] pcm, int offset)
    {
        int end = Math.Min(pcm.Length - 1, offset + FrameBytes);
        double sum = 0;
        int count = 0;
        for (int i = offset; i < end; i += 2, count++)
        {
            short s = (short)(pcm[i] | (pcm[i + 1] << 8));
            sum += s * (double)s;
        }
        return count == 0 ? 0 : Math.Sqrt(sum / count);
    }
}
