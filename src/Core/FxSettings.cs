namespace IxviNix.Core;

/// <summary>
/// The Effects page's model, saved as fx.json. Defaults are neutral, so a new install plays sound
/// unchanged.
/// </summary>
public sealed class FxSettings
{
    /// <summary>The ten band names shown under the equalizer sliders.</summary>
    public static readonly string[] BandLabels = { "31", "62", "125", "250", "500", "1k", "2k", "4k", "8k", "16k" };

    public bool On { get; set; } = true;
    /// <summary>Ten band gains in dB, −12..12.</summary>
    public double[] Eq { get; set; } = new double[10];
    public string Preset { get; set; } = "Flat";
    /// <summary>Low shelf in dB, −12..18.</summary>
    public double Bass { get; set; }
    /// <summary>High shelf in dB, −12..15.</summary>
    public double Treble { get; set; }
    /// <summary>Output gain in percent, 0..400.</summary>
    public double Boost { get; set; } = 100;
    /// <summary>−1 left only .. 1 right only.</summary>
    public double Balance { get; set; }
    /// <summary>Percent, 0..100.</summary>
    public double Reverb { get; set; }
    /// <summary>Percent, 0..100.</summary>
    public double Echo { get; set; }
    /// <summary>Stereo width in percent, 0..200.</summary>
    public double Width { get; set; } = 100;
    /// <summary>8D rotate speed, 0..100; 0 is off.</summary>
    public double EightD { get; set; }
    /// <summary>Playback rate; the engine applies it, not the effects chain.</summary>
    public double Speed { get; set; } = 1;
    /// <summary>Keeps the voice pitch when the speed changes.</summary>
    public bool Pitch { get; set; } = true;
    public bool Karaoke { get; set; }
    public bool Loud { get; set; }
    public bool Mono { get; set; }
}
