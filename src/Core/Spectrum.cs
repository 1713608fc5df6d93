namespace IxviNix.Core;

/// <summary>
/// The visualizer's analyser. Push runs on the audio thread, Update and Clear on the UI thread, so
/// the sample ring is shared under a lock; Freq and Wave are written only on the UI thread.
/// </summary>
public sealed class Spectrum
{
    const int N = 512;
    /// <summary>
    /// Each Update keeps 80% of the previous magnitudes, so bars fall smoothly instead of
    /// flickering.
    /// </summary>
    const double Smoothing = 0.8;
    /// <summary>The decibel range that is mapped onto 0..255.</summary>
    const double MinDb = -100, MaxDb = -30;

    static readonly double[] Window = Enumerable.Range(0, N)
        .Select(i => 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (N - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (N - 1))).ToArray();

    readonly object gate = new();
    // A power of two, so the write position wraps with a mask.
    readonly float[] ring = new float[4096];
    int pos;
    readonly double[] re = new double[N], im = new double[N], mag = new double[N / 2];

    /// <summary>256 magnitude bins scaled 0..255; bin k is k × 48000 / 512 Hz.</summary>
    public byte[] Freq { get; } = new byte[N / 2];
    /// <summary>The newest 512 samples of the mix scaled 0..255, 128 being silence.</summary>
    public byte[] Wave { get; } = Enumerable.Repeat((byte)128, N).ToArray();

    /// <summary>Keeps the mix of <paramref name="frames"/> interleaved stereo frames.</summary>
    public void Push(float[] buf, int frames)
    {
        lock (gate)
            for (int f = 0; f < frames; f++)
            {
                ring[pos] = (buf[2 * f] + buf[2 * f + 1]) * 0.5f;
                pos = (pos + 1) & (ring.Length - 1);
            }
    }

    /// <summary>Turns the newest 512 samples into Freq and Wave.</summary>
    public void Update()
    {
        lock (gate)
            for (int i = 0; i < N; i++) re[i] = ring[(pos - N + i) & (ring.Length - 1)];
        for (int i = 0; i < N; i++)
        {
            Wave[i] = (byte)Math.Clamp(128 + re[i] * 128, 0, 255);
            re[i] *= Window[i];
            im[i] = 0;
        }
        Fft(re, im);
        for (int k = 0; k < N / 2; k++)
        {
            double m = Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / N;
            mag[k] = Smoothing * mag[k] + (1 - Smoothing) * m;
            // Silence gives minus infinity decibels, which clamps to 0.
            double db = 20 * Math.Log10(mag[k]);
            Freq[k] = (byte)Math.Clamp((db - MinDb) / (MaxDb - MinDb) * 255, 0, 255);
        }
    }

    /// <summary>Forgets all sound: Freq goes to 0 and Wave to 128.</summary>
    public void Clear()
    {
        lock (gate) Array.Clear(ring);
        Array.Clear(mag);
        Array.Clear(Freq);
        Array.Fill(Wave, (byte)128);
    }

    /// <summary>In-place radix-2 FFT; the length must be a power of two.</summary>
    static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j |= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
            for (int i = 0; i < n; i += len)
                for (int k = 0; k < len / 2; k++)
                {
                    double ang = -2 * Math.PI * k / len, wr = Math.Cos(ang), wi = Math.Sin(ang);
                    int a = i + k, b = a + len / 2;
                    double xr = re[b] * wr - im[b] * wi, xi = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - xr; im[b] = im[a] - xi;
                    re[a] += xr; im[a] += xi;
                }
    }
}
