namespace BrasaVik.Core.Pipeline;

public static class PcmConverter
{
    public static float[] BytesToFloats(ReadOnlySpan<byte> pcmBytes)
    {
        int num = pcmBytes.Length / 2;
        float[] array = new float[num];
        for (int i = 0; i < num; i++)
        {
            short num2 = (short)(pcmBytes[i * 2] | (pcmBytes[i * 2 + 1] << 8));
            // Dividing by 32768 maps -32768 to exactly -1, and the largest values come just under
            // 1.
            array[i] = (float)num2 / 32768f;
        }

        return array;
    }

    public static byte[] FloatsToBytes(ReadOnlySpan<float> floats)
    {
        byte[] array = new byte[floats.Length * 2];
        for (int i = 0; i < floats.Length; i++)
        {
            // Clamping before scaling by 32767 keeps the value inside short range, so 1.0 becomes
            // 32767 and never wraps around.
            short num = (short)(Math.Clamp(floats[i], -1f, 1f) * 32767f);
            array[i * 2] = (byte)(num & 0xFF);
            array[i * 2 + 1] = (byte)(num >> 8);
        }

        return array;
    }

    public static float CalculateRmsLevel(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0)
        {
            return 0f;
        }

        double num = 0.0;
        foreach (float num2 in samples)
        {
            num += (double)(num2 * num2);
        }

        return (float)Math.Sqrt(num / (double)samples.Length);
    }
}
