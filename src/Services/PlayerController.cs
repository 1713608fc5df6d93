/*
 * Runs a media queue on top of a PlayerEngine. Files enter Items through AddFiles or RestoreQueue,
 * and playback walks a separate list of indexes that is either sequential or shuffled. Play opens
 * an item in the engine, and Toggle, Next, Prev and the engine's Ended event all go through it.
 * Engine events are passed on as the controller's own ItemChanged, StateChanged and Message
 * events. Queue paths, FX, settings and positions are saved through Storage and PositionStore, and
 * most queue edits end with Renumber, RebuildOrder, SaveQueue and QueueChanged so that Index,
 * order and the saved queue stay in step.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using IxviNix.Core;

namespace IxviNix.Services;

/// <summary>Queue management, playback modes, position memory, A-B repeat, sleep timer, events.</summary>
public sealed class PlayerController
{
    public readonly PlayerEngine Engine;
    public readonly AppSettings S;
    public readonly FxSettings Fx;
    public readonly PositionStore Pos = new();
    public readonly ObservableCollection<MediaItem> Items = new();

    public event Action? ItemChanged, StateChanged, QueueChanged;
    public event Action<string>? Message;

    public int Index { get; private set; } = -1;
    public MediaItem? Current { get; private set; }
    /// <summary>
    /// Holds positions in Items, not items. order.IndexOf(Index) finds where playback stands in the
    /// play order, and it gives -1 when nothing is current.
    /// </summary>
    private List<int> order = [];

    /// <summary>
    /// A-B loop points in engine milliseconds, with null meaning unset. OnTime loops only when both
    /// are set.
    /// </summary>
    public long? AbA, AbB;
    private DispatcherTimer? sleepTimer;
    private DateTime sleepEnd;
    public bool SleepEndOfTrack;
    private readonly DispatcherTimer saveTimer;
    private long lastSavedPos;
    private readonly Random rnd = new();
    private readonly Dispatcher ui = Application.Current.Dispatcher;

    public bool IsPlaying => Engine.IsPlaying;
    public string SleepText = "Off";

    public PlayerController(PlayerEngine engine, AppSettings settings, FxSettings fx)
    {
        Engine = engine; S = settings; Fx = fx;
        Engine.Started += () => StateChanged?.Invoke();
        Engine.Paused += () => StateChanged?.Invoke();
        Engine.Stopped += () => StateChanged?.Invoke();
        Engine.Ended += OnEnded;
        // The current item's title is added to the error text only when an item is current.
        Engine.Error += m => Message?.Invoke(m + (Current is null ? "" : ": " + Current.Title));
        Engine.TimeChanged += OnTime;
        Engine.TracksReady += () => StateChanged?.Invoke();
        // Only a positive length overwrites the item's duration, so a report of zero keeps the
        // earlier value. StateChanged is raised either way.
        Engine.LengthChanged += l => { if (Current is not null && l > 0) Current.DurMs = l; StateChanged?.Invoke(); };
        // Ticks for the controller's whole lifetime. SavePosition itself flushes the store only
        // after the position has moved more than a second, so a paused track does not rewrite it
        // on every tick.
        saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        saveTimer.Tick += (_, _) => SavePosition();
        saveTimer.Start();
        ApplyFx();
    }

    // ------------ FX / settings ------------
    public void ApplyFx()
    {
        // The video boost needs both the setting and a current video item, so it is off when
        // nothing is current.
        bool vb = S.VBoost && Current is { IsVideoItem: true };
        lock (Engine.ChainLock) Engine.Chain.Apply(Fx, vb);
        Engine.SetRate(Fx.Speed);
        // Every ApplyFx call also writes fx.json, including the call made from Play.
        Storage.Save("fx.json", Fx);
    }
    public void SaveSettings() => Storage.Save("settings.json", S);

    // ------------ Queue ------------
    /// <summary>Adds files/folders.</summary>
    public void AddFiles(IEnumerable<string> paths, bool playFirst = true)
    {
        List<string> exp = [];
        foreach (string p in paths)
        {
            if (Directory.Exists(p))
            {
                // Unreadable subfolders are skipped instead of ending the walk; hidden files still count.
                try { exp.AddRange(Directory.EnumerateFiles(p, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })); }
                catch { }
            }
            else exp.Add(p);
        }
        var subs = exp.Where(f => MediaItem.SubExt.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
        var imgs = exp.Where(f => MediaItem.ImgExt.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
        // Media are sorted by full path, ignoring case, so a dropped folder queues its files in
        // name order.
        var media = exp.Where(MediaItem.IsMedia).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        // A drop with no media changes the current item instead of the queue. Any subtitle loads
        // the first one found. A single image becomes custom art, but only for a current item that
        // is not a video.
        if (media.Count == 0 && subs.Count > 0 && Current != null) { LoadSubtitle(subs[0]); return; }
        if (media.Count == 0 && imgs.Count == 1 && Current != null && !Current.IsVideoItem)
        { SetPhoto(imgs[0]); return; }

        int firstNew = -1;
        foreach (string f in media)
        {
            var dup = Items.FirstOrDefault(i => string.Equals(i.FilePath, f, StringComparison.OrdinalIgnoreCase));
            // A path already queued (compared ignoring case) is not added again, but it can still
            // be the item to play. Example: with queue [a,b], dropping b and c keeps b at 1, adds
            // c at 2, and plays index 1.
            if (dup != null) { if (firstNew < 0) firstNew = Items.IndexOf(dup); continue; }
            var it = new MediaItem(f);
            LoadCustomArt(it);
            Items.Add(it);
            if (firstNew < 0) firstNew = Items.Count - 1;
            // Tags load on the thread pool after the item is already in the list.
            Task.Run(() => it.LoadTags());
        }
        Renumber();
        RebuildOrder();
        SaveQueue();
        QueueChanged?.Invoke();
        if (playFirst && firstNew >= 0) Play(firstNew);
    }

    private void Renumber() { for (int i = 0; i < Items.Count; i++) Items[i].Number = i + 1; }

    public void RestoreQueue()
    {
        // A missing queue.json gives an empty list, and paths that no longer exist are silently
        // dropped.
        var paths = Storage.Load<List<string>>("queue.json", () => []).Where(File.Exists);
        foreach (string p in paths)
        {
            var it = new MediaItem(p);
            LoadCustomArt(it);
            Items.Add(it);
            Task.Run(() => it.LoadTags());
        }
        Renumber(); RebuildOrder(); QueueChanged?.Invoke();
    }

    private void SaveQueue() => Storage.Save("queue.json", Items.Select(i => i.FilePath).ToList());

    public void Remove(MediaItem it)
    {
        int i = Items.IndexOf(it);
        if (i < 0) return;
        bool cur = it == Current;
        Items.RemoveAt(i);
        // Removing the current item stops playback. Removing an earlier item shifts Index down to
        // keep it on the same item. Example: with Index 3, removing position 1 gives Index 2.
        if (cur) { Engine.Stop(); Current = null; Index = -1; ItemChanged?.Invoke(); }
        else if (i < Index) Index--;
        Renumber(); RebuildOrder(); SaveQueue(); QueueChanged?.Invoke();
    }

    public void Clear()
    {
        Engine.Stop();
        Items.Clear();
        // Nothing is left to order, so order is emptied directly instead of calling RebuildOrder.
        Current = null; Index = -1; order.Clear();
        SaveQueue();
        ItemChanged?.Invoke(); QueueChanged?.Invoke(); StateChanged?.Invoke();
    }

    public void SortAZ()
    {
        MediaItem? cur = Current;
        var sorted = Items.OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
        Items.Clear();
        foreach (var x in sorted) Items.Add(x);
        // Positions change, so Index is recomputed from the saved Current reference. Items are
        // sorted by Title in the current culture, ignoring case.
        Index = cur == null ? -1 : Items.IndexOf(cur);
        Renumber(); RebuildOrder(); SaveQueue(); QueueChanged?.Invoke();
    }

    public void Move(int from, int to)
    {
        // Out-of-range or equal positions do nothing.
        if (from < 0 || from >= Items.Count || to < 0 || to >= Items.Count || from == to) return;
        MediaItem? cur = Current;
        Items.Move(from, to);
        Index = cur == null ? -1 : Items.IndexOf(cur);
        Renumber(); RebuildOrder(); SaveQueue(); QueueChanged?.Invoke();
    }

    // ------------ Modes ------------
    private void RebuildOrder()
    {
        // Without shuffle the order is simply 0..n-1.
        order = Enumerable.Range(0, Items.Count).ToList();
        if (S.Shuffle)
        {
            for (int i = order.Count - 1; i > 0; i--)   // Fisher–Yates
            {
                // j falls in 0..i inclusive, so an element may stay where it is.
                int j = rnd.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            // With the current item first, Next goes on from the second slot.
            if (Index >= 0) { order.Remove(Index); order.Insert(0, Index); }   // current first
        }
    }

    public void SetShuffle(bool on) { S.Shuffle = on; RebuildOrder(); SaveSettings(); StateChanged?.Invoke(); }
    /// <summary>
    /// Repeat cycles 0, 1, 2, 0. Next treats 0 as stopping at the end of an automatic advance, 2 as
    /// replaying the current item, and 1 as wrapping around.
    /// </summary>
    public void CycleRepeat() { S.Repeat = (S.Repeat + 1) % 3; SaveSettings(); StateChanged?.Invoke(); }

    /// <summary>
    /// The same Key always maps to the same file: the 32 hex digits of its MD5 hash plus ".jpg".
    /// </summary>
    private string PhotoPath(MediaItem it)
        => Path.Combine(Storage.Photos, Convert.ToHexString(System.Security.Cryptography.MD5
            .HashData(System.Text.Encoding.UTF8.GetBytes(it.Key))) + ".jpg");

    private void LoadCustomArt(MediaItem it)
    {
        try
        {
            string p = PhotoPath(it);
            // Any failure is ignored, and the item keeps whatever art it already had.
            if (File.Exists(p)) { it.CustomArt = true; it.Art = LoadImage(p, 600); }
        }
        catch { }
    }

    public static System.Windows.Media.Imaging.BitmapImage LoadImage(string path, int decodeW)
    {
        var bi = new System.Windows.Media.Imaging.BitmapImage();
        bi.BeginInit();
        // OnLoad reads the whole image during EndInit, so the file is not held open and SetPhoto
        // can later overwrite it. Freeze lets the image be used from other threads.
        bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bi.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
        // A width of zero or less decodes at full size. Setting only the width keeps the aspect
        // ratio.
        if (decodeW > 0) bi.DecodePixelWidth = decodeW;
        bi.UriSource = new Uri(path);
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    public void SetPhoto(string file)
    {
        if (Current == null) return;
        try
        {
            // Overwrites any earlier photo saved for the same key.
            File.Copy(file, PhotoPath(Current), true);
            Current.CustomArt = true;
            Current.Art = LoadImage(PhotoPath(Current), 600);
            ItemChanged?.Invoke();
            Message?.Invoke("Photo set");
        }
        catch { Message?.Invoke("Could not set photo"); }
    }

    // ------------ Playback ------------
    /// <summary>stepping is true when Next or Prev walk the play order, which then stays as it is.</summary>
    public void Play(int i, long? startMs = null, bool stepping = false)
    {
        if (i < 0 || i >= Items.Count) return;
        // Runs before Current changes, so the position saved belongs to the outgoing item.
        SavePosition();   // remember the outgoing track
        if (Current != null) Current.IsCurrent = false;
        // Under shuffle, an item picked by hand goes just after the outgoing one (to the front when
        // none), so Next goes on with the rest of the shuffle instead of going back to it.
        if (S.Shuffle && !stepping) { order.Remove(i); order.Insert(order.IndexOf(Index) + 1, i); }
        Index = i;
        Current = Items[i];
        Current.IsCurrent = true;
        // A-B points belong to one track and are cleared on every switch.
        AbA = AbB = null;

        // An explicit start wins. Otherwise the stored position is used when Resume is on, and 0
        // when it is off.
        long start = startMs ?? (S.Resume ? Pos.Get(Current.Key) : 0);
        // Current is already switched and marked here, but this return raises neither ItemChanged
        // nor StateChanged.
        if (!File.Exists(Current.FilePath)) { Message?.Invoke("File not found: " + Current.Title); return; }
        try
        {
            Engine.AudioSyncMs = S.AudioSyncMs;
            Engine.Open(Current.FilePath, start, Fx.Pitch, autoPlay: true);
            Engine.SetRate(Fx.Speed);
            ApplyFx();
            // A subtitle matches when its name is the video's name, alone or followed by a dot, so a
            // video named "film" also matches "film.en.srt" but not "film 2.srt".
            if (Current.IsVideoItem) AutoSubtitle(Current.FilePath);  // picks up a matching subtitle file
        }
        catch (Exception ex) { Storage.Log("Play failed: " + ex); Message?.Invoke("Could not play: " + ex.Message); }
        ItemChanged?.Invoke();
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Runs as a fire-and-forget task, so exceptions are swallowed inside it. Only the first match
    /// in directory enumeration order is loaded.
    /// </summary>
    private async void AutoSubtitle(string path)
    {
        try
        {
            string dir = Path.GetDirectoryName(path)!;
            string name = Path.GetFileNameWithoutExtension(path);
            string? sub = Directory.EnumerateFiles(dir).FirstOrDefault(f =>
                MediaItem.SubExt.Contains(Path.GetExtension(f).ToLowerInvariant()) &&
                Path.GetFileNameWithoutExtension(f) is var s &&
                (s.Equals(name, StringComparison.OrdinalIgnoreCase) || s.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase)));
            if (sub != null)
            {
                // The wait happens after Play has already returned.
                await Task.Delay(800);   // let the media start loading
                Engine.AddSubtitleFile(sub);
            }
        }
        catch { }
    }

    public void Toggle()
    {
        // With nothing current, Toggle starts at the head of the shuffle order, or at item 0
        // without shuffle. An empty queue does nothing.
        if (Current == null) { if (Items.Count > 0) Play(S.Shuffle && order.Count > 0 ? order[0] : 0); return; }
        Engine.TogglePause();
    }

    public void Next(bool auto = false)
    {
        if (Items.Count == 0) return;
        // Repeat 2 restarts the track on a natural end, but a manual Next still moves on.
        if (auto && S.Repeat == 2 && Current != null) { Engine.Seek(0); Engine.Play(); return; }
        int pos = order.IndexOf(Index);
        // pos is -1 when nothing is current, and the last slot means the end of the order. At the
        // end, an automatic advance with repeat off stops; otherwise playback wraps to the start,
        // with a fresh shuffle when shuffle is on. That shuffle puts the current item first, so it
        // starts from the one after it.
        if (pos < 0 || pos >= order.Count - 1)
        {
            if (auto && S.Repeat == 0) { Engine.Stop(); StateChanged?.Invoke(); return; }
            if (S.Shuffle) RebuildOrder();
            // Example: a rebuilt shuffle [5,1,3] with Index 5 plays 1. A one-item queue replays
            // item 0.
            Play(order.Count > 1 && order[0] == Index ? order[1] : order[0], stepping: true);
        }
        else Play(order[pos + 1], stepping: true);
    }

    public void Prev()
    {
        if (Items.Count == 0) return;
        // More than three seconds in, Prev restarts the track. Otherwise it steps back in the
        // order, wrapping from the first slot, or from nothing current, to the last.
        if (Engine.TimeMs > 3000) { Engine.Seek(0); return; }
        int pos = order.IndexOf(Index);
        Play(pos > 0 ? order[pos - 1] : order[^1], stepping: true);
    }

    public void SeekBy(int seconds) => Engine.SeekRel(seconds * 1000L);

    private void OnEnded()
    {
        // A natural end forgets the stored position, so the next play starts at 0.
        if (Current != null) Pos.Clear(Current.Key);
        // The end-of-track sleep setting beats auto-advance and repeat, and it fires only once.
        if (SleepEndOfTrack)
        {
            SleepEndOfTrack = false; SleepText = "Off";
            Engine.Stop(); StateChanged?.Invoke();
            Message?.Invoke("Sleep timer: stopped");
        }
        else if (S.AutoNext || S.Repeat != 0) Next(auto: true);
        else StateChanged?.Invoke();
    }

    private void OnTime(long t)
    {
        // SetA and SetB keep B after A, so this seek always moves back.
        if (AbA is long a && AbB is long b && t >= b) Engine.Seek(a);
    }

    // ------------ Position memory ------------
    public void SavePosition()
    {
        if (Current == null) return;
        long t = Engine.TimeMs, len = Engine.LengthMs;
        // Within the last eight seconds of a known length the position is forgotten. Example: with
        // a length of 200000 ms, a time of 193000 is past 192000 and is cleared.
        if (len > 0 && t > len - 8000) Pos.Clear(Current.Key);
        else if (S.Resume) Pos.Set(Current.Key, t);
        // lastSavedPos is shared across tracks, so a track switch to a distant time also triggers
        // a flush.
        if (Math.Abs(t - lastSavedPos) > 1000) { Pos.Save(); lastSavedPos = t; }
    }

    // ------------ A-B repeat ------------
    public void SetA() { AbA = Engine.TimeMs; if (AbB <= AbA) AbB = null; Message?.Invoke("A set " + MediaItem.Fmt(AbA.Value / 1000.0)); StateChanged?.Invoke(); }
    /// <summary>
    /// SetB needs A to be set first, and a B at or before A is dropped with no message. SetA
    /// likewise drops B when A moves to or past it.
    /// </summary>
    public void SetB()
    {
        if (AbA is not long) { Message?.Invoke("Set A first"); return; }
        AbB = Engine.TimeMs;
        if (AbB <= AbA) { AbB = null; return; }
        Message?.Invoke("B set " + MediaItem.Fmt(AbB.Value / 1000.0));
        StateChanged?.Invoke();
    }
    public void ClearAB() { AbA = AbB = null; Message?.Invoke("A-B repeat off"); StateChanged?.Invoke(); }

    public void LoadSubtitle(string file)
    {
        if (Engine.AddSubtitleFile(file)) Message?.Invoke("Subtitle loaded: " + Path.GetFileName(file));
        else Message?.Invoke("Could not load subtitle");
    }

    // ------------ Sleep timer ------------
    public void SetSleep(string v)
    {
        // Any new setting first stops the old timer and clears the end-of-track flag, so the
        // settings never stack.
        sleepTimer?.Stop();
        SleepEndOfTrack = false;
        if (v == "Off") { SleepText = "Off"; StateChanged?.Invoke(); return; }
        if (v == "eot") { SleepEndOfTrack = true; SleepText = "Stops after this track"; StateChanged?.Invoke(); return; }
        // Any other value is read as minutes. A value that is not a number makes int.Parse throw
        // before a timer is created.
        sleepEnd = DateTime.Now.AddMinutes(int.Parse(v));
        sleepTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        sleepTimer.Tick += (_, _) =>
        {
            var left = sleepEnd - DateTime.Now;
            // When the time runs out, the timer fades and pauses rather than stopping.
            if (left <= TimeSpan.Zero) { sleepTimer.Stop(); SleepText = "Off"; FadeStop(); }
            else SleepText = "Stops in " + MediaItem.Fmt(left.TotalSeconds);
            StateChanged?.Invoke();
        };
        sleepTimer.Start();
        Message?.Invoke("Sleep timer: " + v + " min");
    }
    private async void FadeStop()
    {
        double v0 = Engine.Volume;
        // Twenty steps of 150 ms fade over about three seconds. Example: a volume of 80 goes 76,
        // 72, and so on down to 0.
        for (int i = 1; i <= 20; i++) { Engine.Volume = Math.Max(0, v0 * (1 - i / 20.0)); await Task.Delay(150); }
        Engine.Pause();
        // The old volume is restored after pausing, so resuming plays at the earlier level.
        Engine.Volume = v0;
        Message?.Invoke("Sleep timer: paused");
        StateChanged?.Invoke();
    }
}
