/*
 * Converts between 16-bit little-endian PCM bytes and float samples, and measures the RMS level of
 * float samples.
 */
namespace BrasaVik.Core.Pipeline;

public static class PcmConverter
{
    public static float[] BytesToFloats(ReadOnlySpan<byte> pcmBytes)
    {
        // An odd trailing byte is ignored, and dividing by 32768 maps samples into the range -1 to
        // just under 1.
        int sampleCount = pcmBytes.Length / 2;
        float[] samples = new float[sampleCount];
        for (int i = 0; i < sampleCount; i++)
        {
            short sample = (short)(pcmBytes[i * 2] | (pcmBytes[i * 2 + 1] << 8));
            samples[i] = sample / 32768f;
        }

        return samples;
    }

    public static byte[] FloatsToBytes(ReadOnlySpan<float> floats)
    {
        byte[] bytes = new byte[floats.Length * 2];
        for (int i = 0; i < floats.Length; i++)
        {
            // Values are clamped and then scaled by 32767, so 1.0 becomes 32767 and -1.0 becomes
            // -32767.
            short sample = (short)(Math.Clamp(floats[i], -1f, 1f) * 32767f);
            bytes[i * 2] = (byte)(sample & 0xFF);
            bytes[i * 2 + 1] = (byte)(sample >> 8);
        }

        return bytes;
    }

    public static float CalculateRmsLevel(ReadOnlySpan<float> samples)
    {
        // An empty span returns 0, so no division by zero occurs.
        if (samples.Length == 0)
        {
            return 0f;
        }

        double sumOfSquares = 0.0;
        foreach (float sample in samples)
        {
            sumOfSquares += sample * sample;
        }

        return (float)Math.Sqrt(sumOfSquares / samples.Length);
    }
}
