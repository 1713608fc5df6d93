namespace IxviNix.Tests;

/// <summary>Test signals and measurements on interleaved stereo floats at 48 kHz.</summary>
static class Audio
{
    public const int Rate = 48000;

    /// <summary>A sine of the given amplitude in each channel.</summary>
    public static float[] Tone(double hz, double left, double right, double seconds)
    {
        int frames = (int)(Rate * seconds);
        var buf = new float[frames * 2];
        for (int f = 0; f < frames; f++)
        {
            double s = Math.Sin(2 * Math.PI * hz * f / Rate);
            buf[2 * f] = (float)(s * left);
            buf[2 * f + 1] = (float)(s * right);
        }
        return buf;
    }

    /// <summary>One loud sample in both channels, then silence.</summary>
    public static float[] Impulse(double seconds)
    {
        var buf = new float[(int)(Rate * seconds) * 2];
        buf[0] = buf[1] = 0.8f;
        return buf;
    }

    /// <summary>Runs the buffer through the chain in 1024-frame blocks, as the engine's callback does.</summary>
    public static float[] Run(EffectsChain chain, float[] buf)
    {
        var block = new float[2048];
        for (int at = 0; at < buf.Length; at += block.Length)
        {
            int n = Math.Min(block.Length, buf.Length - at);
            Array.Copy(buf, at, block, 0, n);
            chain.Process(block, n / 2);
            Array.Copy(block, 0, buf, at, n);
        }
        return buf;
    }

    /// <summary>A chain set up the way PlayerController.ApplyFx sets the engine's.</summary>
    public static EffectsChain Chain(FxSettings fx, bool videoBoost = false)
    {
        var chain = new EffectsChain(Rate);
        chain.Apply(fx, videoBoost);
        return chain;
    }

    /// <summary>RMS of one channel (0 left, 1 right) between two times in seconds.</summary>
    public static double Rms(float[] buf, int channel, double from, double to)
    {
        int a = (int)(from * Rate), b = Math.Min(buf.Length / 2, (int)(to * Rate));
        double sum = 0;
        for (int f = a; f < b; f++) sum += buf[2 * f + channel] * (double)buf[2 * f + channel];
        return Math.Sqrt(sum / Math.Max(1, b - a));
    }

    public static double Db(double ratio) => 20 * Math.Log10(ratio);
}
