/*
 * Maps icon names to the shapes that Icon draws, and holds only data.
 */
using System.Collections.Generic;

namespace IxviNix.Views;

/// <summary>
/// Icon path data. d = SVG path; filled=true renders as a filled shape.
/// </summary>
public static class IconData
{
    /// <summary>
    /// Each entry is a list of SVG path strings on a 24×24 grid, the unit size that Icon divides by
    /// when it scales. An entry can mix outline strokes with filled shapes; for example, "prev"
    /// pairs a filled triangle with a stroked bar. Circles are written as two half-circle arcs:
    /// "M3.0,12.0 a9.0,9.0 0 1,0 18.0,0 a9.0,9.0 0 1,0 -18.0,0 z" starts at (3,12), sweeps to
    /// (21,12), then returns, which gives a radius-9 circle centred on (12,12). Rounded rectangles
    /// join straight h and v segments with small quarter arcs at the corners. A name missing from
    /// this table draws an empty icon, because Icon.Rebuild clears its geometry for unknown keys.
    /// Strings are parsed by Geometry.Parse each time Kind changes.
    /// </summary>
    public static readonly Dictionary<string, (string d, bool filled)[]> All = new()
    {
        ["disc"]   = new[] { ("M3.0,12.0 a9.0,9.0 0 1,0 18.0,0 a9.0,9.0 0 1,0 -18.0,0 z", false), ("M9.0,12.0 a3.0,3.0 0 1,0 6.0,0 a3.0,3.0 0 1,0 -6.0,0 z", false) },
        ["music"]  = new[] { ("M9 18V5l11-2v13", false), ("M3.0,18.0 a3.0,3.0 0 1,0 6.0,0 a3.0,3.0 0 1,0 -6.0,0 z", false), ("M14.0,16.0 a3.0,3.0 0 1,0 6.0,0 a3.0,3.0 0 1,0 -6.0,0 z", false) },
        ["video"]  = new[] { ("M4.0,5.0 h11.0 a2.0,2.0 0 0 1 2.0,2.0 v10.0 a2.0,2.0 0 0 1 -2.0,2.0 h-11.0 a2.0,2.0 0 0 1 -2.0,-2.0 v-10.0 a2.0,2.0 0 0 1 2.0,-2.0 z", false), ("M17 10l5-3v10l-5-3z", false) },
        ["list"]     = new[] { ("M4 6h12M4 12h12M4 18h8M19 15v6l3-3z", false) },
        ["eq"]       = new[] { ("M4 21v-7M4 10V3M12 21v-9M12 8V3M20 21v-5M20 12V3M1 14h6M9 8h6M17 16h6", false) },
        ["palette"]  = new[] { ("M12 3a9 9 0 0 0 0 18c1.1 0 2-.9 2-2 0-.5-.2-1-.5-1.3-.3-.4-.5-.8-.5-1.3 0-1.1.9-2 2-2h2.3A4.7 4.7 0 0 0 22 9.7C22 5.9 17.5 3 12 3z", false), ("M6.5,11.5 a1.0,1.0 0 1,0 2.0,0 a1.0,1.0 0 1,0 -2.0,0 z", false), ("M9.5,7.5 a1.0,1.0 0 1,0 2.0,0 a1.0,1.0 0 1,0 -2.0,0 z", false), ("M14.5,7.5 a1.0,1.0 0 1,0 2.0,0 a1.0,1.0 0 1,0 -2.0,0 z", false) },
        ["gear"]     = new[] { ("M9.0,12.0 a3.0,3.0 0 1,0 6.0,0 a3.0,3.0 0 1,0 -6.0,0 z", false), ("M19.4 15a1.7 1.7 0 0 0 .3 1.8l.1.1a2 2 0 1 1-2.8 2.8l-.1-.1a1.7 1.7 0 0 0-2.8 1.2V21a2 2 0 1 1-4 0v-.1a1.7 1.7 0 0 0-2.9-1.2l-.1.1a2 2 0 1 1-2.8-2.8l.1-.1A1.7 1.7 0 0 0 3 14.1H3a2 2 0 1 1 0-4h.1A1.7 1.7 0 0 0 4.6 9l-.1-.1a2 2 0 1 1 2.8-2.8l.1.1A1.7 1.7 0 0 0 9.4 4.6V4.5a2 2 0 1 1 4 0v.1a1.7 1.7 0 0 0 2.9 1.2l.1-.1a2 2 0 1 1 2.8 2.8l-.1.1a1.7 1.7 0 0 0 1.2 2.9h.2a2 2 0 1 1 0 4h-.1a1.7 1.7 0 0 0-1.6 1z", false) },
        ["plus"]    = new[] { ("M12 5v14M5 12h14", false) },
        ["folder"]  = new[] { ("M3 6a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z", false) },
        ["trash"]   = new[] { ("M4 7h16M10 11v6M14 11v6M5 7l1 13h12l1-13M9 7V4h6v3", false) },
        ["image"]     = new[] { ("M5.0,3.0 h14.0 a2.0,2.0 0 0 1 2.0,2.0 v14.0 a2.0,2.0 0 0 1 -2.0,2.0 h-14.0 a2.0,2.0 0 0 1 -2.0,-2.0 v-14.0 a2.0,2.0 0 0 1 2.0,-2.0 z", false), ("M7.0,9.0 a2.0,2.0 0 1,0 4.0,0 a2.0,2.0 0 1,0 -4.0,0 z", false), ("M21 15l-5-5L5 21", false) },
        ["play"]       = new[] { ("M7 4.5v15a1 1 0 0 0 1.5.9l12-7.5a1 1 0 0 0 0-1.8l-12-7.5A1 1 0 0 0 7 4.5z", true) },
        ["pause"]      = new[] { ("M7.0,4.0 h2.0 a1.0,1.0 0 0 1 1.0,1.0 v14.0 a1.0,1.0 0 0 1 -1.0,1.0 h-2.0 a1.0,1.0 0 0 1 -1.0,-1.0 v-14.0 a1.0,1.0 0 0 1 1.0,-1.0 z", true), ("M15.0,4.0 h2.0 a1.0,1.0 0 0 1 1.0,1.0 v14.0 a1.0,1.0 0 0 1 -1.0,1.0 h-2.0 a1.0,1.0 0 0 1 -1.0,-1.0 v-14.0 a1.0,1.0 0 0 1 1.0,-1.0 z", true) },
        ["prev"]      = new[] { ("M19 5v14l-10-7z", true), ("M5 5v14", false) },
        ["next"]      = new[] { ("M5 5v14l10-7z", true), ("M19 5v14", false) },
        ["back10"]     = new[] { ("M3 12a9 9 0 1 0 3-6.7L3 8M3 3v5h5", false) },
        ["fwd10"]      = new[] { ("M21 12a9 9 0 1 1-3-6.7L21 8M21 3v5h-5", false) },
        ["shuffle"]      = new[] { ("M16 3h5v5M4 20L21 3M21 16v5h-5M15 15l6 6M4 4l5 5", false) },
        ["repeat"]     = new[] { ("M17 1l4 4-4 4", false), ("M3 11V9a4 4 0 0 1 4-4h14M7 23l-4-4 4-4", false), ("M21 13v2a4 4 0 0 1-4 4H3", false) },
        ["vol"]    = new[] { ("M11 5L6 9H2v6h4l5 4z", true), ("M15.5 8.5a5 5 0 0 1 0 7M19 5a10 10 0 0 1 0 14", false) },
        ["mute"]     = new[] { ("M11 5L6 9H2v6h4l5 4z", true), ("M23 9l-6 6M17 9l6 6", false) },
        ["full"]     = new[] { ("M8 3H5a2 2 0 0 0-2 2v3M21 8V5a2 2 0 0 0-2-2h-3M3 16v3a2 2 0 0 0 2 2h3M16 21h3a2 2 0 0 0 2-2v-3", false) },
        ["cc"]       = new[] { ("M4.0,5.0 h16.0 a2.0,2.0 0 0 1 2.0,2.0 v10.0 a2.0,2.0 0 0 1 -2.0,2.0 h-16.0 a2.0,2.0 0 0 1 -2.0,-2.0 v-10.0 a2.0,2.0 0 0 1 2.0,-2.0 z", false), ("M10 10.5a2 2 0 1 0 0 3M17 10.5a2 2 0 1 0 0 3", false) },
        ["camera"]   = new[] { ("M23 19a2 2 0 0 1-2 2H3a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h4l2-3h6l2 3h4a2 2 0 0 1 2 2z", false), ("M8.0,13.0 a4.0,4.0 0 1,0 8.0,0 a4.0,4.0 0 1,0 -8.0,0 z", false) },
        ["x"]        = new[] { ("M18 6L6 18M6 6l12 12", false) },
    };
}
