/*
 * Checks EffectsChain by feeding it generated tones and impulses through Audio.Run and measuring
 * the result with Audio.Rms, often over the later part of the buffer so filters have settled. Most
 * tests build a fresh chain with Audio.Chain. Some reuse one on purpose, to show that an echo or
 * reverb tail carries across calls and that Reset wipes it. Levels are compared against the plain
 * tone's RMS, its amplitude over √2, often in decibels.
 */
using static IxviNix.Tests.Audio;

namespace IxviNix.Tests;

public class EffectsChainTests
{
    [Fact]
    public void Neutral_settings_pass_the_sound_unchanged()
    {
        var input = Tone(440, 0.5, -0.3, 0.5);
        // Run overwrites and returns the array it is given, so the input is cloned to keep an
        // untouched copy for the comparison.
        var output = Run(Chain(new FxSettings()), (float[])input.Clone());
        // Equality is exact, so neutral settings must not even round a sample differently.
        Assert.Equal(input, output);
    }

    [Fact]
    public void Effects_off_pass_the_sound_unchanged_whatever_the_settings()
    {
        // Every effect is pushed to an extreme here, so anything that got past On = false would
        // show.
        var fx = new FxSettings { On = false, Bass = 18, Boost = 400, Echo = 100, Reverb = 100, Karaoke = true, EightD = 100, Loud = true, Balance = 1 };
        fx.Eq[5] = 12;
        var input = Tone(440, 0.5, -0.3, 0.5);
        Assert.Equal(input, Run(Chain(fx), (float[])input.Clone()));
    }

    [Fact]
    public void An_eq_band_changes_a_tone_at_its_centre_by_its_gain()
    {
        var fx = new FxSettings();
        fx.Eq[5] = 6;   // the 1k band
        // Measuring from 0.25 s skips the filter's start-up. A 0.25 sine has RMS 0.25/√2 ≈ 0.177,
        // and +6 dB would bring that to about 0.353.
        var output = Run(Chain(fx), Tone(1000, 0.25, 0.25, 0.5));
        Assert.InRange(Db(Rms(output, 0, 0.25, 0.5) / (0.25 / Math.Sqrt(2))), 5.5, 6.5);
        // A tone far from the band is left alone.
        output = Run(Chain(fx), Tone(62, 0.25, 0.25, 1));
        // For 62 Hz a full second is generated and only its second half is measured, which gives
        // the slower tone more time to settle.
        Assert.InRange(Db(Rms(output, 0, 0.5, 1) / (0.25 / Math.Sqrt(2))), -0.5, 0.5);
    }

    [Fact]
    public void Bass_and_treble_shelves_change_low_and_high_tones_by_about_their_gain()
    {
        var fx = new FxSettings { Bass = 10, Treble = -8 };
        // Each tone runs on a fresh chain, so nothing rings over from the previous measurement. 30
        // Hz and 16 kHz sit far out on the shelves, and 1 kHz lies between them.
        double low = Db(Rms(Run(Chain(fx), Tone(30, 0.1, 0.1, 1)), 0, 0.5, 1) / (0.1 / Math.Sqrt(2)));
        double high = Db(Rms(Run(Chain(fx), Tone(16000, 0.1, 0.1, 0.5)), 0, 0.25, 0.5) / (0.1 / Math.Sqrt(2)));
        double mid = Db(Rms(Run(Chain(fx), Tone(1000, 0.1, 0.1, 0.5)), 0, 0.25, 0.5) / (0.1 / Math.Sqrt(2)));
        // The windows are lopsided: a shelf may fall up to 1.5 dB short of its gain but may
        // overshoot it by only 0.5 dB.
        Assert.InRange(low, 8.5, 10.5);
        Assert.InRange(high, -8.5, -6.5);
        Assert.InRange(mid, -1, 1);
    }

    [Fact]
    public void Balance_turns_the_far_side_down_and_silences_it_at_the_end()
    {
        var left = Run(Chain(new FxSettings { Balance = -1 }), Tone(440, 0.5, 0.5, 0.2));
        // The third argument rounds both values to 2 decimal places before comparing. 0.5/√2 ≈
        // 0.354, so the near side keeps its full level.
        Assert.Equal(0.5 / Math.Sqrt(2), Rms(left, 0, 0, 0.2), 2);
        Assert.Equal(0, Rms(left, 1, 0, 0.2));

        var right = Run(Chain(new FxSettings { Balance = 1 }), Tone(440, 0.5, 0.5, 0.2));
        Assert.Equal(0, Rms(right, 0, 0, 0.2));
        Assert.Equal(0.5 / Math.Sqrt(2), Rms(right, 1, 0, 0.2), 2);

        var half = Run(Chain(new FxSettings { Balance = 0.5 }), Tone(440, 0.5, 0.5, 0.2));
        // At 0.5 the left RMS is expected at half the right's, so the far side is scaled down
        // rather than cut off.
        Assert.Equal(0.5, Rms(half, 0, 0, 0.2) / Rms(half, 1, 0, 0.2), 2);
    }

    [Fact]
    public void Width_scales_the_side_around_the_mid()
    {
        // Left only: mid and side are both half of it.
        var narrow = Run(Chain(new FxSettings { Width = 0 }), Tone(440, 0.6, 0, 0.1));
        // Steps by two, so i is each frame's left sample and i + 1 its right.
        for (int i = 0; i < narrow.Length; i += 2)
        {
            Assert.Equal(narrow[i], narrow[i + 1], 6);
            // Width 0 keeps only the mid, 0.6 / 2 = 0.3 in both channels, so the left must match a
            // 0.3 tone sample by sample.
            Assert.Equal(Tone(440, 0.3, 0, 0.1)[i], narrow[i], 6);
        }
        var wide = Run(Chain(new FxSettings { Width = 200 }), Tone(440, 0.4, 0, 0.1));
        // Mid 0.2 plus twice the side 0.2 on the left, minus it on the right.
        Assert.Equal(0.6 / Math.Sqrt(2), Rms(wide, 0, 0, 0.1), 2);
        // The right is 0.2 − 0.4 = −0.2, an inverted sine whose RMS equals a positive one's.
        Assert.Equal(0.2 / Math.Sqrt(2), Rms(wide, 1, 0, 0.1), 2);
    }

    [Fact]
    public void Mono_mixes_the_channels_and_karaoke_removes_the_centre()
    {
        // Mono averages the channels: (0.6 + 0.2) / 2 = 0.4 in each.
        var mono = Run(Chain(new FxSettings { Mono = true }), Tone(440, 0.6, 0.2, 0.1));
        Assert.Equal(0.4 / Math.Sqrt(2), Rms(mono, 0, 0, 0.1), 2);
        Assert.Equal(0.4 / Math.Sqrt(2), Rms(mono, 1, 0, 0.1), 2);

        var karaoke = Chain(new FxSettings { Karaoke = true });
        var centred = Run(karaoke, Tone(440, 0.5, 0.5, 0.1));
        // With equal channels the centre is all there is, so every sample must cancel to 0 within
        // 6 decimal places.
        Assert.All(centred, s => Assert.Equal(0, s, 6));
        // What is only on one side stays, in both channels.
        var sided = Run(karaoke, Tone(440, 0.5, 0, 0.1));
        // 0.5 on the left alone comes out at half, 0.25, on each side.
        Assert.Equal(0.25 / Math.Sqrt(2), Rms(sided, 0, 0, 0.1), 2);
        Assert.Equal(0.25 / Math.Sqrt(2), Rms(sided, 1, 0, 0.1), 2);
    }

    [Fact]
    public void Echo_repeats_after_a_delay_louder_with_the_setting_and_reset_clears_it()
    {
        // Plays an impulse, then half a second of silence on the same chain, and returns the
        // loudest sample of that silence, which can only come from the echo.
        double Repeat(double echo)
        {
            var chain = Chain(new FxSettings { Echo = echo });
            // Impulse(0.1) holds 4800 frames. Every sample after the first frame being zero shows
            // that the repeat arrives later than 0.1 s.
            var first = Run(chain, Impulse(0.1));
            // Settings applied mid-sound keep the delay line, as a slider move does.
            chain.Apply(new FxSettings { Echo = echo }, false);
            var rest = Run(chain, new float[Rate]);   // half a second of silence
            Assert.All(first.Skip(2), s => Assert.Equal(0, s));
            return rest.Max(Math.Abs);
        }
        double soft = Repeat(20), loud = Repeat(90);
        // 0.05 is the floor for echo 20 to count as audible, against an impulse of 0.8.
        Assert.True(soft > 0.05, "no audible repeat: " + soft);
        Assert.True(loud > soft * 2, $"echo 90 gives {loud}, echo 20 {soft}");

        var reset = Chain(new FxSettings { Echo = 90 });
        Run(reset, Impulse(0.1));
        reset.Reset();
        // 2 * Rate floats is one second of stereo, twice the span the echo was found in above.
        Assert.All(Run(reset, new float[2 * Rate]), s => Assert.Equal(0, s));
    }

    [Fact]
    public void Reverb_leaves_a_decaying_tail_that_reset_clears()
    {
        var chain = Chain(new FxSettings { Reverb = 100 });
        var tail = Run(chain, Impulse(2));
        // The three windows are 0.05–0.5 s just after the impulse, 1.0–1.5 s, and the last 0.1 s
        // of the 2 s buffer.
        double early = Rms(tail, 0, 0.05, 0.5), late = Rms(tail, 0, 1.0, 1.5), end = Rms(tail, 0, 1.9, 2);
        Assert.True(early > 0.001, "no tail: " + early);
        // The middle window must be under a third of the early one, and the end quieter still.
        Assert.True(late < early / 3 && end < late, $"tail does not decay: {early} {late} {end}");

        // A fresh impulse refills the tail just before Reset, so the silence after it tests Reset
        // and not natural decay.
        Run(chain, Impulse(0.2));
        chain.Reset();
        Assert.All(Run(chain, new float[2 * Rate]), s => Assert.Equal(0, s));
    }

    [Fact]
    public void The_limiter_keeps_every_boost_within_full_scale()
    {
        // Every gain at its maximum plus echo, reverb and video boost, on a 0.9 tone, asks for far
        // more than full scale.
        var fx = new FxSettings { Boost = 400, Bass = 18, Treble = 15, Echo = 100, Reverb = 100 };
        Array.Fill(fx.Eq, 12);
        var output = Run(Chain(fx, videoBoost: true), Tone(100, 0.9, 0.9, 1));
        Assert.All(output, s => Assert.InRange(s, -1f, 1f));
        // The output must still come near full scale, so the limiter does more than turn
        // everything down.
        Assert.True(output.Max() > 0.95f);
        // The gain comes down instead of the peaks being cut off.
        Assert.True(output.Count(s => Math.Abs(s) >= 1f) < output.Length / 20);
    }

    [Fact]
    public void Boost_scales_the_level_and_zero_is_silence()
    {
        // Boost is a percentage, so 200 should double the 0.2 tone's RMS.
        var twice = Run(Chain(new FxSettings { Boost = 200 }), Tone(440, 0.2, 0.2, 0.1));
        Assert.Equal(2, Rms(twice, 0, 0, 0.1) / (0.2 / Math.Sqrt(2)), 2);
        // Boost 0 must give exact zeros.
        Assert.All(Run(Chain(new FxSettings { Boost = 0 }), Tone(440, 0.2, 0.2, 0.1)), s => Assert.Equal(0, s));
    }

    [Fact]
    public void Video_boost_raises_the_level_with_effects_on_or_off()
    {
        double on = Rms(Run(Chain(new FxSettings(), videoBoost: true), Tone(440, 0.2, 0.2, 0.2)), 0, 0, 0.2);
        double off = Rms(Run(Chain(new FxSettings { On = false }, videoBoost: true), Tone(440, 0.2, 0.2, 0.2)), 0, 0, 0.2);
        double plain = 0.2 / Math.Sqrt(2);
        // At least 30% above the plain RMS is about 2.3 dB.
        Assert.True(on > plain * 1.3, $"{on} vs {plain}");
        // The on and off results must agree to 6 decimals, so video boost works the same whether
        // effects are on or not.
        Assert.Equal(on, off, 6);
        // Off, it still goes through the limiter.
        Assert.All(Run(Chain(new FxSettings { On = false }, videoBoost: true), Tone(440, 0.9, 0.9, 0.2)), s => Assert.InRange(s, -1f, 1f));
    }

    [Fact]
    public void EightD_moves_the_sound_between_the_sides_faster_with_more_speed()
    {
        // Counts how often the louder side flips between 0.05 s windows over 8 s, 160 windows in
        // all. Windows where both sides measure equal are skipped and do not reset the last side.
        int Swaps(double speed)
        {
            var output = Run(Chain(new FxSettings { EightD = speed }), Tone(440, 0.3, 0.3, 8));
            int swaps = 0, last = 0;
            for (double t = 0; t < 8; t += 0.05)
            {
                int side = Math.Sign(Rms(output, 0, t, t + 0.05) - Rms(output, 1, t, t + 0.05));
                if (side != 0 && last != 0 && side != last) swaps++;
                if (side != 0) last = side;
            }
            return swaps;
        }
        int slow = Swaps(25), fast = Swaps(100);
        Assert.True(slow >= 1, "the sound never moved");
        // Speed 100 is four times 25, and it must give more than twice as many swaps.
        Assert.True(fast > slow * 2, $"speed 100 swapped {fast} times, speed 25 {slow}");
    }

    [Fact]
    public void Loud_turns_loud_passages_down_relative_to_quiet_ones()
    {
        // Each level is taken on a fresh chain from 0.25 s to 0.5 s, after Loud has had a quarter
        // second to react.
        double Level(double amp) => Rms(Run(Chain(new FxSettings { Loud = true }), Tone(440, amp, amp, 0.5)), 0, 0.25, 0.5);
        double quiet = Level(0.05), loud = Level(0.8);
        // 24 dB apart going in, at least 6 dB less coming out.
        Assert.True(Db(loud / quiet) < 18, $"{Db(loud / quiet)} dB apart");
        // Loud passages must still come out louder, so the order is kept while the gap shrinks.
        Assert.True(loud > quiet);
    }
}
