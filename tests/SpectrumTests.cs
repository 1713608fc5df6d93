/*
 * Drives Spectrum the way playback does: Push takes samples and Update turns them into Freq levels
 * and Wave bytes, which Clear resets. The tests expect the peak at the tone's index, silence as 0
 * levels with a wave at 128, and a wave that follows only the newest samples.
 */
using static IxviNix.Tests.Audio;

namespace IxviNix.Tests;

public class SpectrumTests
{
    [Fact]
    public void The_engine_path_shows_the_played_tone_in_the_visualizer()
    {
        // As PlayerEngine.AudioPlay does: the chain processes the buffer, the spectrum takes it,
        // and the UI timer updates it.
        var fx = new FxSettings();
        fx.Eq[5] = 6;
        var chain = Chain(fx);
        var spectrum = new Spectrum();
        // 11 × 48000 / 512 = 1031.25 Hz is exactly 11 steps of Rate/512 = 93.75 Hz, and index 11
        // of Freq is expected to peak.
        var buf = Tone(11 * Rate / 512.0, 0.01, 0.01, 0.05);
        // The whole buffer goes through in one call here, not in the 1024-frame blocks Run uses.
        chain.Process(buf, buf.Length / 2);
        spectrum.Push(buf, buf.Length / 2);
        spectrum.Update();
        Assert.Equal(256, spectrum.Freq.Length);
        Assert.Equal(11, Array.IndexOf(spectrum.Freq, spectrum.Freq.Max()));
        Assert.Equal(512, spectrum.Wave.Length);
        Assert.Contains(spectrum.Wave, w => w != 128);
    }

    [Fact]
    public void Silence_and_clear_leave_no_level_and_a_flat_wave()
    {
        var spectrum = new Spectrum();
        spectrum.Push(new float[2048], 1024);
        spectrum.Update();
        Assert.All(spectrum.Freq, f => Assert.Equal(0, f));
        Assert.All(spectrum.Wave, w => Assert.Equal(128, w));

        var buf = Tone(1000, 0.5, 0.5, 0.05);
        spectrum.Push(buf, buf.Length / 2);
        spectrum.Update();
        spectrum.Clear();
        Assert.All(spectrum.Freq, f => Assert.Equal(0, f));
        Assert.All(spectrum.Wave, w => Assert.Equal(128, w));
        // Clear also forgets the smoothed level, so an update after it stays silent.
        spectrum.Update();
        Assert.All(spectrum.Freq, f => Assert.Equal(0, f));
    }

    [Fact]
    public void The_wave_shows_only_the_newest_samples()
    {
        var spectrum = new Spectrum();
        var buf = Tone(1000, 0.5, 0.5, 0.05);
        spectrum.Push(buf, buf.Length / 2);
        // 512 silent frames after the tone fill the whole 512-byte wave, so none of the tone may
        // show.
        spectrum.Push(new float[1024], 512);
        spectrum.Update();
        Assert.All(spectrum.Wave, w => Assert.Equal(128, w));
    }
}
