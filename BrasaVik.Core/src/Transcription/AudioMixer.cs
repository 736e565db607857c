/*
 * Mixes several 16-bit little-endian PCM byte buffers into one by averaging the tracks sample by
 * sample.
 */
namespace BrasaVik.Core.Transcription;

public static class AudioMixer
{
    public static byte[] Mix(IReadOnlyList<byte[]> tracks)
    {
        if (tracks.Count == 0)
            return [];
        if (tracks.Count == 1)
            return tracks[0];

        int maxLen = 0;
        foreach (var t in tracks)
            maxLen = Math.Max(maxLen, t.Length);

        // An odd trailing byte in the longest track is dropped, e.g. 9 bytes give 4 samples.
        int sampleCount = maxLen / 2;
        var output = new byte[sampleCount * 2];

        for (int i = 0; i < sampleCount; i++)
        {
            int sum = 0;
            foreach (var track in tracks)
            {
                int offset = i * 2;
                // Shorter tracks add nothing past their end but still count in the divisor, so
                // they act as silence.
                if (offset + 1 < track.Length)
                    sum += (short)(track[offset] | (track[offset + 1] << 8));
            }

            int avg = sum / tracks.Count;
            short clamped = (short)Math.Clamp(avg, short.MinValue, short.MaxValue);
            output[i * 2] = (byte)(clamped & 0xFF);
            output[i * 2 + 1] = (byte)((clamped >> 8) & 0xFF);
        }

        return output;
    }
}
