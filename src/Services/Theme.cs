/*
 * Keeps a fixed list of color themes and, on Apply, rebuilds the shared brushes and colors in the
 * application resource dictionary from the chosen theme, then raises Changed. Apply sets Current
 * first, so handlers of Changed see the new theme. The Light flag picks between two fixed sets of
 * foreground, muted, divider, glass and on-accent colors, while the background and accent colors
 * come from the theme's hex strings.
 */
using System.Windows;
using System.Windows.Media;

namespace IxviNix.Services;

/// <summary>A color theme applied at runtime by `Theme.Apply`; the shared brushes and colors in the application resources follow it.</summary>
public sealed record ThemeDef(string Id, string Name, string Bg, string Bg2, string Bg3, string Ac, string Ac2, bool Light = false);

public static class Theme
{
    /// <summary>Built-in themes.</summary>
    public static readonly ThemeDef[] All =
    {
        new("midnight", "Midnight Black", "#0B0B0F", "#121218", "#1A1A22", "#FF6A00", "#FFB25A"),
        new("amoled",   "AMOLED Pure",    "#000000", "#070707", "#111111", "#00E5FF", "#7CF4FF"),
        new("neon",     "Neon Purple",    "#0D0618", "#140A24", "#1E1033", "#A855F7", "#D8B4FE"),
        new("ocean",    "Ocean Blue",     "#06121F", "#0A1B2D", "#10263D", "#38BDF8", "#93DCFC"),
        new("crimson",  "Crimson Red",    "#120606", "#1B0A0A", "#261010", "#EF4444", "#FCA5A5"),
        new("emerald",  "Emerald",        "#05140E", "#0A1E16", "#102A20", "#10B981", "#6EE7B7"),
        new("sunset",   "Sunset",         "#140A04", "#1E1008", "#2A170C", "#FB923C", "#FDBA74"),
        new("gold",     "Gold Luxe",      "#0E0C06", "#17140A", "#221D0F", "#EAB308", "#FDE68A"),
        new("cyber",    "Cyber Pink",     "#12040E", "#1C0816", "#280C20", "#EC4899", "#F9A8D4"),
        new("ice",      "Ice Light",      "#EEF2F7", "#FFFFFF", "#E3E9F1", "#2563EB", "#60A5FA", Light: true),
    };

    public static ThemeDef Current { get; private set; } = All[0];
    public static event Action? Changed;

    /// <summary>
    /// Parses a hex string such as "#FF6A00" through WPF's ColorConverter.
    /// </summary>
    public static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    /// <summary>
    /// Freezing makes the brush immutable and usable from any thread.
    /// </summary>
    private static SolidColorBrush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static SolidColorBrush B(string hex) => B(C(hex));

    public static void Apply(string id)
    {
        // An id that matches no theme falls back to the first entry, "midnight".
        var t = All.FirstOrDefault(x => x.Id == id) ?? All[0];
        Current = t;
        var r = Application.Current.Resources;
        Color fg = t.Light ? C("#111827") : C("#F4F4F6");
        Color mut = t.Light ? C("#5B6475") : C("#9A9AA6");
        // Alpha 26 is about 10% black on light themes; alpha 20 is about 8% white on dark ones.
        Color line = t.Light ? Color.FromArgb(26, 0, 0, 0) : Color.FromArgb(20, 255, 255, 255);
        Color glass = t.Light ? Color.FromArgb(8, 0, 0, 0) : Color.FromArgb(10, 255, 255, 255);
        // Text drawn on the accent is white on light themes and the theme's own background color
        // on dark ones.
        Color onc = t.Light ? Colors.White : C(t.Bg);
        Color accent = C(t.Ac);
        r["BgBrush"] = B(t.Bg); r["Bg2Brush"] = B(t.Bg2); r["Bg3Brush"] = B(t.Bg3);
        r["FgBrush"] = B(fg); r["MutBrush"] = B(mut); r["LineBrush"] = B(line); r["GlassBrush"] = B(glass);
        r["AcBrush"] = B(accent); r["Ac2Brush"] = B(t.Ac2); r["OnBrush"] = B(onc);
        // Alpha 41 gives about 16% of the accent; for midnight that is ARGB (41, 255, 106, 0).
        r["AcSoftBrush"] = B(Color.FromArgb(41, accent.R, accent.G, accent.B));
        // Bg2 at alpha 230, about 90% opaque.
        r["OverlayBrush"] = B(Color.FromArgb(230, C(t.Bg2).R, C(t.Bg2).G, C(t.Bg2).B));
        // Raw Color values as well as brushes, for consumers that need a Color.
        r["AcColor"] = accent; r["Ac2Color"] = C(t.Ac2); r["BgColor"] = C(t.Bg);
        Changed?.Invoke();
    }
}
