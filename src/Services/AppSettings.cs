/*
 * Stores settings, a resume-position map and a log under a folder in the user's application data.
 * Storage creates that folder and a photos subfolder once, in its static constructor. It reads and
 * writes named JSON files there and swallows every I/O or parse failure, so a load falls back to
 * the caller's factory and a save or log call does nothing. AppSettings is a plain property bag
 * whose initialisers are the defaults a fresh install gets. PositionStore loads its map when it is
 * constructed and writes it only when Save is called.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxviNix.Services;

/// <summary>JSON settings persisted to %AppData%\IxviNix.</summary>
public sealed class AppSettings
{
    public bool Resume { get; set; } = true;
    public bool AutoNext { get; set; } = true;
    public int SeekStep { get; set; } = 10;
    public double SubDelay { get; set; }
    public int SubSize { get; set; } = 24;
    public string Viz { get; set; } = "bars";
    public string Theme { get; set; } = "midnight";
    public bool Shuffle { get; set; }
    public int Repeat { get; set; }
    public double Vol { get; set; } = 1.0;
    public bool VBoost { get; set; } = true;
    public double WinW { get; set; } = 1280;
    public double WinH { get; set; } = 800;
    public bool Maximized { get; set; }
    public string AudioOut { get; set; } = "wasapi";
    public int AudioSyncMs { get; set; }
}

public static class Storage
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxviNix");
    public static readonly string Photos = Path.Combine(Dir, "photos");
    private static readonly JsonSerializerOptions J = new() { WriteIndented = true };

    static Storage()
    {
        try { Directory.CreateDirectory(Dir); Directory.CreateDirectory(Photos); }
        catch { }
    }

    /// <summary>
    /// Returns make() when the file is missing, cannot be read or parsed, or holds the JSON literal
    /// null.
    /// </summary>
    public static T Load<T>(string name, Func<T> make)
    {
        try
        {
            string path = Path.Combine(Dir, name);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? make();
        }
        catch { }
        return make();
    }

    public static void Save<T>(string name, T value)
    {
        try
        {
            // The JSON goes to a .tmp file first and is then moved over the target with overwrite.
            // A failed write leaves the previous file as it was.
            string path = Path.Combine(Dir, name), tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, J));
            File.Move(tmp, path, true);
        }
        catch { }
    }

    public static void Log(string msg)
    {
        try { File.AppendAllText(Path.Combine(Dir, "log.txt"),
              DateTime.Now.ToString("s") + "  " + msg + Environment.NewLine); }
        catch { }
    }
}

/// <summary>Per-file resume positions (path -> ms).</summary>
public sealed class PositionStore
{
    private Dictionary<string, long> map = Storage.Load<Dictionary<string, long>>("positions.json", () => new());
    /// <summary>
    /// Unknown keys give 0, the same value as "no resume point".
    /// </summary>
    public long Get(string key) => map.TryGetValue(key, out var v) ? v : 0;
    public void Set(string key, long ms)
    {
        // Positions under 5000 ms (5 s) are not worth resuming, so the entry is removed rather
        // than stored. For example, Set(k, 3000) makes Get(k) return 0.
        if (ms < 5000) { map.Remove(key); return; }
        map[key] = ms;
    }
    public void Clear(string key) => map.Remove(key);
    public void Save()
    {
        // Past 2000 entries, only the 1500 that come last in the dictionary's enumeration order
        // are kept.
        if (map.Count > 2000) map = map.TakeLast(1500).ToDictionary(k => k.Key, k => k.Value);
        Storage.Save("positions.json", map);
    }
}
