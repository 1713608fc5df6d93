/*
 * Paints audio data from a Spectrum source as bars, mirrored bars, a waveform line or a ring of
 * rays, using a vertical gradient from the AcColor resource at the bottom to Ac2Color at the top.
 * Nothing is drawn unless Active is set, Source is present and Mode is not "off". Changing the
 * properties does not trigger a repaint, so the caller must call Redraw for each frame. Bass is
 * updated as a side effect of rendering.
 */
using System;
using System.Windows;
using System.Windows.Media;
using IxviNix.Core;

namespace IxviNix.Views;

/// <summary>Spectrum visualizer: bars / mirror / wave / circle.</summary>
public sealed class VisualizerControl : FrameworkElement
{
    public Spectrum? Source { get; set; }
    /// <summary>"bars" | "mirror" | "wave" | "circle" | "off" — the active mode drives the visual.</summary>
    public string Mode { get; set; } = "bars";
    public bool Active { get; set; }
    public Point? CircleCenter { get; set; }
    public double CircleRadius { get; set; } = 150;
    /// <summary>Current bass level 0..1, updated while rendering.</summary>
    public double Bass { get; private set; }

    protected override void OnRender(DrawingContext dc)
    {
        if (!Active || Source is null || Mode == "off") return;
        double w = ActualWidth, h = ActualHeight;
        if (w < 10 || h < 10) return;

        // The casts need both resource keys to hold Color values. A missing key or a value of
        // another type throws here.
        var acc = (Color)Application.Current.Resources["AcColor"];
        var acc2 = (Color)Application.Current.Resources["Ac2Color"];
        var grad = new LinearGradientBrush(acc, acc2, new Point(0, 1), new Point(0, 0));
        grad.Freeze();

        var freq = Source.Freq;
        int n = freq.Length;
        // Bins 2 to 4 are averaged and scaled by 3×255 = 765, so three full-scale bytes give 1.0.
        // This needs at least five bins.
        Bass = (freq[2] + freq[3] + freq[4]) / 765.0;

        if (Mode == "bars" || Mode == "mirror")
        {
            // One bar is drawn per 10 px, capped at 96. For example, w=500 gives 50 bars, each 10
            // px wide.
            int count = (int)Math.Min(96, Math.Floor(w / 10));
            double bw = w / count;
            for (int i = 0; i < count; i++)
            {
                // The 1.7 power spreads the bars mostly over the low bins, using only the first
                // 70% of the spectrum. With 50 bars and n=1024, bar 25 maps to 0.5^1.7≈0.308 ×
                // 716.8 ≈ bin 220.
                int idx = (int)Math.Floor(Math.Pow(i / (double)count, 1.7) * n * 0.7);
                double v = freq[Math.Min(n - 1, idx)] / 255.0;
                // Mirror bars extend up to 42% of the height both above and below the centre line.
                // Plain bars rise up to 55% from the bottom.
                double ht = v * h * (Mode == "mirror" ? 0.42 : 0.55);
                // Opacity runs from 0.35 when silent to 0.85 at full level.
                dc.PushOpacity(0.35 + v * 0.5);
                if (Mode == "mirror")
                    dc.DrawRectangle(grad, null, new Rect(i * bw + 1, h / 2 - ht, Math.Max(1, bw - 3), Math.Max(1, ht * 2)));
                else
                    dc.DrawRectangle(grad, null, new Rect(i * bw + 1, h - ht, Math.Max(1, bw - 3), Math.Max(0, ht)));
                dc.Pop();
            }
        }
        else if (Mode == "wave")
        {
            var wv = Source.Wave;
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // Every second sample is plotted. A byte value of 0 maps to the top edge and 255
                // to the bottom.
                for (int i = 0; i < wv.Length; i += 2)
                {
                    var p = new Point(i / (double)wv.Length * w, wv[i] / 255.0 * h);
                    if (i == 0) ctx.BeginFigure(p, false, false);
                    else ctx.LineTo(p, true, true);
                }
            }
            geo.Freeze();
            dc.PushOpacity(0.7);
            dc.DrawGeometry(null, new Pen(grad, 3), geo);
            dc.Pop();
        }
        else if (Mode == "circle")
        {
            var c = CircleCenter ?? new Point(w / 2, h / 2);
            // The rays start 12 px outside the given radius and grow outward by up to 60% of that
            // base radius.
            double baseR = CircleRadius + 12;
            const int bars = 120;
            var pen = new Pen(grad, 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            for (int i = 0; i < bars; i++)
            {
                double v = freq[Math.Min(n - 1, (int)Math.Floor(Math.Pow(i / (double)bars, 1.5) * n * 0.6))] / 255.0;
                // Subtracting π/2 puts the first ray at the top. Because screen y grows downward,
                // the rays then proceed clockwise.
                double ang = i / (double)bars * Math.PI * 2 - Math.PI / 2;
                double len = v * baseR * 0.6;
                dc.PushOpacity(0.3 + v * 0.6);
                dc.DrawLine(pen,
                    new Point(c.X + Math.Cos(ang) * baseR, c.Y + Math.Sin(ang) * baseR),
                    new Point(c.X + Math.Cos(ang) * (baseR + len), c.Y + Math.Sin(ang) * (baseR + len)));
                dc.Pop();
            }
        }
    }

    /// <summary>Force a repaint.</summary>
    public void Redraw() => InvalidateVisual();
}
