namespace IxviNix.Core;

/// <summary>
/// The player's own DSP, run in place on every buffer of interleaved stereo floats. Apply runs on
/// the UI thread and Process on the audio thread; the engine holds its ChainLock around every call,
/// so nothing here locks. Speed, pitch and the preset name are the engine's and the page's, not the
/// chain's.
/// </summary>
public sealed class EffectsChain
{
    static readonly double[] BandHz = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
    /// <summary>The fixed gain of "Louder video sound", about +4 dB.</summary>
    const double VideoBoostGain = 1.6;

    readonly int rate, holdLen;
    readonly double compAtt, compRel, limRel;
    readonly Biquad[] eq = new Biquad[10];
    readonly Biquad bass = new(), treble = new();
    readonly float[] echoL, echoR;
    readonly Reverb revL, revR;
    int echoPos, hold;
    double comp, lim = 1, phase;

    // Values taken from the settings by Apply.
    bool on, mono, karaoke, loud;
    double gain = 1, outGain = 1, balance, width = 1, echoMix, echoFb, revWet, rotStep;

    public EffectsChain(int sampleRate)
    {
        rate = sampleRate;
        // Level followers: the compressor reacts in 5 ms and lets go over 150 ms; the limiter
        // holds for 50 ms and recovers over 100 ms.
        compAtt = Math.Exp(-1 / (0.005 * rate)); compRel = Math.Exp(-1 / (0.15 * rate));
        limRel = Math.Exp(-1 / (0.1 * rate)); holdLen = rate / 20;
        for (int i = 0; i < 10; i++) eq[i] = new Biquad();
        // A 350 ms repeat.
        echoL = new float[rate * 35 / 100];
        echoR = new float[echoL.Length];
        // The right side's delays are a little longer, which spreads the tail across the stereo
        // field.
        revL = new Reverb(rate, 0);
        revR = new Reverb(rate, 23);
    }

    /// <summary>
    /// Takes new settings. Only coefficients and levels change: filter and delay state is kept, so
    /// moving a slider doesn't click.
    /// </summary>
    public void Apply(FxSettings fx, bool videoBoost)
    {
        on = fx.On;
        outGain = videoBoost ? VideoBoostGain : 1;
        // Octave-wide bands (Q 1.41), each peaking at its centre by its gain.
        for (int i = 0; i < 10; i++) eq[i].Set(Biquad.Kind.Peak, rate, BandHz[i], 1.41, fx.Eq[i]);
        bass.Set(Biquad.Kind.LowShelf, rate, 100, 0.707, fx.Bass);
        treble.Set(Biquad.Kind.HighShelf, rate, 8000, 0.707, fx.Treble);
        gain = Math.Max(0, fx.Boost) / 100.0;
        balance = Math.Clamp(fx.Balance, -1, 1);
        width = Math.Max(0, fx.Width) / 100.0;
        mono = fx.Mono; karaoke = fx.Karaoke; loud = fx.Loud;
        double e = Math.Clamp(fx.Echo, 0, 100) / 100.0;
        echoMix = 0.6 * e; echoFb = 0.2 + 0.4 * e;
        revWet = 0.12 * Math.Clamp(fx.Reverb, 0, 100) / 100.0;
        // Speed 100 turns the sound round once every 2 s.
        rotStep = 2 * Math.PI * 0.5 * Math.Clamp(fx.EightD, 0, 100) / 100.0 / rate;
    }

    /// <summary>Clears every filter, delay line and level follower: a new file, or bad output.</summary>
    public void Reset()
    {
        foreach (var b in eq) b.Clear();
        bass.Clear(); treble.Clear();
        Array.Clear(echoL); Array.Clear(echoR);
        revL.Clear(); revR.Clear();
        echoPos = hold = 0; comp = 0; lim = 1; phase = 0;
    }

    /// <summary>Processes <paramref name="frames"/> stereo frames of <paramref name="buf"/> in place.</summary>
    public void Process(float[] buf, int frames)
    {
        // With effects off only the video boost is left, and with it off too the sound is untouched.
        if (!on && outGain == 1) return;
        for (int f = 0; f < frames; f++)
        {
            double l = buf[2 * f], r = buf[2 * f + 1];
            if (on)
            {
                foreach (var b in eq) b.Run(ref l, ref r);
                bass.Run(ref l, ref r);
                treble.Run(ref l, ref r);

                double mid = (l + r) / 2, side = (l - r) / 2;
                // Karaoke keeps only what differs between the channels, so the centred voice
                // cancels; both channels get it, so it doesn't cancel again on a mono speaker.
                if (karaoke) l = r = side;
                else if (mono) l = r = mid;
                else if (width != 1) { l = mid + side * width; r = mid - side * width; }

                if (echoMix > 0)
                {
                    double dl = echoL[echoPos], dr = echoR[echoPos];
                    echoL[echoPos] = (float)(l + dl * echoFb);
                    echoR[echoPos] = (float)(r + dr * echoFb);
                    if (++echoPos == echoL.Length) echoPos = 0;
                    l += dl * echoMix; r += dr * echoMix;
                }
                if (revWet > 0)
                {
                    double input = (l + r) / 2;
                    l += revL.Run(input) * revWet;
                    r += revR.Run(input) * revWet;
                }
                if (rotStep > 0)
                {
                    // The mixed sound is panned by a slow sine at constant power, unity at centre.
                    phase = (phase + rotStep) % (2 * Math.PI);
                    double a = (Math.Sin(phase) + 1) * Math.PI / 4, m = (l + r) / 2;
                    l = m * Math.Cos(a) * Math.Sqrt(2);
                    r = m * Math.Sin(a) * Math.Sqrt(2);
                }
                if (balance < 0) r *= 1 + balance;
                else if (balance > 0) l *= 1 - balance;
                if (loud)
                {
                    // Night mode: above −20 dB the level is compressed 4:1, then all of it is
                    // raised 6 dB, so quiet passages come up and loud ones go down.
                    double peak = Math.Max(Math.Abs(l), Math.Abs(r));
                    comp = peak > comp ? compAtt * comp + (1 - compAtt) * peak : compRel * comp + (1 - compRel) * peak;
                    double g = comp > 0.1 ? Math.Pow(0.1 / comp, 0.75) : 1;
                    l *= g * 2; r *= g * 2;
                }
                if (gain != 1) { l *= gain; r *= gain; }
            }
            l *= outGain; r *= outGain;

            // Limiter: the gain drops at once to keep the peak at full scale. It holds while peaks
            // still come near full scale, so the waves keep their shape instead of being flattened,
            // and then recovers over about 100 ms. Below full scale with the gain at 1 it changes
            // nothing.
            double need = Math.Max(Math.Abs(l), Math.Abs(r));
            if (need * lim > 1) lim = 1 / need;
            if (need * lim > 0.9) hold = holdLen;
            else if (hold > 0) hold--;
            else if (lim < 1) { lim = 1 - (1 - lim) * limRel; if (lim > 0.999999) lim = 1; }
            buf[2 * f] = (float)Math.Clamp(l * lim, -1, 1);
            buf[2 * f + 1] = (float)Math.Clamp(r * lim, -1, 1);
        }
    }

    /// <summary>
    /// A second-order filter (RBJ cookbook) in transposed direct form II, one state per channel.
    /// </summary>
    sealed class Biquad
    {
        public enum Kind { Peak, LowShelf, HighShelf }
        double b0, b1, b2, a1, a2, l1, l2, r1, r2;
        /// <summary>False at 0 dB, where the filter would pass the sound unchanged anyway.</summary>
        bool active;

        public void Set(Kind kind, int rate, double hz, double q, double db)
        {
            active = db != 0;
            if (!active) return;
            // Keeps the top band below Nyquist at lower sample rates.
            double w = 2 * Math.PI * Math.Min(hz, rate * 0.45) / rate, cos = Math.Cos(w), alpha = Math.Sin(w) / (2 * q);
            double A = Math.Pow(10, db / 40), sq = 2 * Math.Sqrt(A) * alpha;
            double n0, n1, n2, d0, d1, d2;
            switch (kind)
            {
                case Kind.Peak:
                    n0 = 1 + alpha * A; n1 = -2 * cos; n2 = 1 - alpha * A;
                    d0 = 1 + alpha / A; d1 = -2 * cos; d2 = 1 - alpha / A;
                    break;
                case Kind.LowShelf:
                    n0 = A * (A + 1 - (A - 1) * cos + sq); n1 = 2 * A * (A - 1 - (A + 1) * cos); n2 = A * (A + 1 - (A - 1) * cos - sq);
                    d0 = A + 1 + (A - 1) * cos + sq; d1 = -2 * (A - 1 + (A + 1) * cos); d2 = A + 1 + (A - 1) * cos - sq;
                    break;
                default:
                    n0 = A * (A + 1 + (A - 1) * cos + sq); n1 = -2 * A * (A - 1 + (A + 1) * cos); n2 = A * (A + 1 + (A - 1) * cos - sq);
                    d0 = A + 1 - (A - 1) * cos + sq; d1 = 2 * (A - 1 - (A + 1) * cos); d2 = A + 1 - (A - 1) * cos - sq;
                    break;
            }
            b0 = n0 / d0; b1 = n1 / d0; b2 = n2 / d0; a1 = d1 / d0; a2 = d2 / d0;
        }

        public void Run(ref double l, ref double r)
        {
            if (!active) return;
            l = Step(l, ref l1, ref l2);
            r = Step(r, ref r1, ref r2);
        }

        double Step(double x, ref double z1, ref double z2)
        {
            double y = b0 * x + z1;
            z1 = b1 * x - a1 * y + z2;
            z2 = b2 * x - a2 * y;
            return y;
        }

        public void Clear() => l1 = l2 = r1 = r2 = 0;
    }

    /// <summary>A hall: four damped feedback combs in parallel, then two allpass diffusers.</summary>
    sealed class Reverb
    {
        static readonly int[] CombTune = { 1116, 1188, 1277, 1356 }, AllpassTune = { 556, 441 };
        readonly float[][] combs, allpasses;
        readonly int[] ci, ai;
        readonly double[] lowpass;

        public Reverb(int rate, int spread)
        {
            // The tunings are delays in samples at 44.1 kHz, scaled to the chain's rate.
            combs = CombTune.Select(n => new float[(n + spread) * rate / 44100]).ToArray();
            allpasses = AllpassTune.Select(n => new float[(n + spread) * rate / 44100]).ToArray();
            ci = new int[combs.Length]; ai = new int[allpasses.Length]; lowpass = new double[combs.Length];
        }

        public double Run(double x)
        {
            double sum = 0;
            for (int i = 0; i < combs.Length; i++)
            {
                var c = combs[i];
                double y = c[ci[i]];
                // Damping takes the highs out of each pass, as walls do; 0.88 feedback gives a tail
                // of about a second and a half.
                lowpass[i] = y * 0.7 + lowpass[i] * 0.3;
                c[ci[i]] = (float)(x + lowpass[i] * 0.88);
                if (++ci[i] == c.Length) ci[i] = 0;
                sum += y;
            }
            for (int i = 0; i < allpasses.Length; i++)
            {
                var a = allpasses[i];
                double b = a[ai[i]];
                a[ai[i]] = (float)(sum + b * 0.5);
                if (++ai[i] == a.Length) ai[i] = 0;
                sum = b - sum;
            }
            return sum;
        }

        public void Clear()
        {
            foreach (var c in combs) Array.Clear(c);
            foreach (var a in allpasses) Array.Clear(a);
            Array.Clear(lowpass);
        }
    }
}
