/*
 * Round-trips FxSettings and PositionStore through files in Storage.Dir, which TestSetup points at
 * a temporary folder. Loading goes through a separate call or a new object, so each check reads
 * back what is on disk.
 */
namespace IxviNix.Tests;

/// <summary>These share the settings folder, so they are kept in one class, which xunit runs in turn.</summary>
public class StorageTests
{
    [Fact]
    public void Effects_settings_saved_as_fx_json_load_back_the_same()
    {
        var fx = new FxSettings { On = false, Preset = "Rock", Bass = 4.5, Treble = -3, Boost = 150, Balance = -0.4, Reverb = 30, Echo = 20, Width = 140, EightD = 10, Speed = 1.25, Pitch = false, Karaoke = true, Loud = true, Mono = true };
        fx.Eq[0] = 5; fx.Eq[9] = -2.5;
        Storage.Save("fx.json", fx);
        var back = Storage.Load("fx.json", () => new FxSettings());
        // Comparing the JSON text checks every serialized property, the Eq values included.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(fx), System.Text.Json.JsonSerializer.Serialize(back));
    }

    [Fact]
    public void A_damaged_file_loads_as_the_defaults()
    {
        File.WriteAllText(Path.Combine(Storage.Dir, "broken.json"), "{ not json");
        var fx = Storage.Load("broken.json", () => new FxSettings());
        Assert.True(fx.On);
        // The damaged file falls back to the factory, so the default values On and Boost 100
        // appear.
        Assert.Equal(100, fx.Boost);
    }

    [Fact]
    public void Positions_under_five_seconds_are_not_kept_and_the_rest_load_back()
    {
        var store = new PositionStore();
        store.Set("song.mp3|100", 83_250);
        // 4_999 is one short of the 5 s cut-off, with positions in milliseconds.
        store.Set("short.mp3|200", 4_999);
        store.Set("cleared.mp3|300", 60_000);
        store.Clear("cleared.mp3|300");
        store.Save();

        // A new store reads what Save wrote.
        var back = new PositionStore();
        Assert.Equal(83_250, back.Get("song.mp3|100"));
        Assert.Equal(0, back.Get("short.mp3|200"));
        Assert.Equal(0, back.Get("cleared.mp3|300"));
        // A later position under 5 s forgets the earlier one.
        back.Set("song.mp3|100", 1_000);
        Assert.Equal(0, back.Get("song.mp3|100"));
    }
}
