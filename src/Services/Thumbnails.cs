/*
 * Fills in artwork for video items in the background. Request first looks for a cached PNG whose
 * name hashes the path, size and write time, so a changed file gets a new name and its old PNG is
 * no longer looked up. On a miss it waits on a one-slot semaphore, lets Grab decode a frame with a
 * shared libVLC instance, writes the PNG and hands the frozen bitmap to the UI thread through Set.
 * Grab also writes the media length back to an item whose duration is zero.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxviNix.Services;

/// <summary>Thumbnails for the video library: libVLC decodes a frame entirely in memory (audio off),
/// and the result is cached as a small PNG keyed on path+size+mtime</summary>
public static class Thumbnails
{
    private static readonly string Dir = Path.Combine(Storage.Dir, "thumbs");
    /// <summary>
    /// Allows one Grab at a time; cache hits never wait on it.
    /// </summary>
    private static readonly SemaphoreSlim one = new(1, 1);
    /// <summary>
    /// Created lazily under gate in Grab and reused for every later grab.
    /// </summary>
    private static LibVLCSharp.Shared.LibVLC? vlc;

    private static string CachePath(MediaItem it)
    {
        long mt = 0;
        // If the write time can't be read, mt stays 0 and the key still forms.
        try { mt = File.GetLastWriteTimeUtc(it.FilePath).Ticks; } catch { }
        // SHA-1 gives 40 hex characters; only the first 20 are used as the file name.
        string key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(it.FilePath + "|" + it.Size + "|" + mt))).Substring(0, 20);
        return Path.Combine(Dir, key + ".png");
    }

    private static BitmapImage? Load(string p)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit, so the PNG is not held open afterwards;
            // any failure returns null.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(p);
            bi.DecodePixelWidth = 360;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    public static void Request(MediaItem it)
    {
        // Non-video items and items that already have art are skipped.
        if (!it.IsVideoItem || it.Art != null) return;
        _ = Task.Run(async () =>
        {
            try
            {
                Directory.CreateDirectory(Dir);
                string cp = CachePath(it);
                if (File.Exists(cp)) { var b = Load(cp); if (b != null) { Set(it, b); return; } }
                await one.WaitAsync();
                try
                {
                    // Art is checked again because it may have been set while this task waited.
                    if (it.Art != null) return;
                    var img = Grab(it);
                    if (img != null)
                    {
                        // A failed PNG write is ignored; the image is still shown.
                        try
                        {
                            using var fs = File.Create(cp);
                            var enc = new PngBitmapEncoder();
                            enc.Frames.Add(BitmapFrame.Create(img));
                            enc.Save(fs);
                        }
                        catch { }
                        Set(it, img);
                    }
                }
                finally { one.Release(); }
            }
            catch (Exception ex) { Storage.Log("Thumb: " + ex.Message); }
        });
    }

    private static void Set(MediaItem it, BitmapSource b)
    {
        if (!b.IsFrozen) b.Freeze();
        // Art is assigned on the UI thread, and items marked CustomArt keep their own art.
        Application.Current?.Dispatcher.BeginInvoke(() => { if (!it.CustomArt) it.Art = b; });
    }

    /// <summary>Decodes an invisible copy starting at an eighth of the duration (1..90 s, 8 s if unknown) and keeps the frame in the buffer once at least three were displayed</summary>
    private static BitmapSource? Grab(MediaItem it)
    {
        // The lock makes concurrent first calls create only one LibVLC instance.
        lock (gate) vlc ??= new LibVLCSharp.Shared.LibVLC("--no-audio", "--no-osd", "--no-video-title-show", "--avcodec-hw=none", "--no-stats", "--no-sub-autodetect-file", "--quiet");
        int w = 0, h = 0, frames = 0;
        IntPtr buf = IntPtr.Zero;
        int stride = 0;
        long cap = 0;
        var lockObj = new object();
        // Start second is an eighth of the duration, clamped to 1..90. For example, 600000 ms
        // gives 75, one hour gives 450 and then 90, and 4000 ms gives 0 and then 1.
        long start = it.DurMs > 0 ? Math.Clamp(it.DurMs / 1000 / 8, 1, 90) : 8;
        using var media = new LibVLCSharp.Shared.Media(vlc, it.FilePath, LibVLCSharp.Shared.FromType.FromPath);
        media.AddOption(":no-audio");
        media.AddOption(":start-time=" + start);
        using var player = new LibVLCSharp.Shared.MediaPlayer(media);
        var fmt = new LibVLCSharp.Shared.MediaPlayer.LibVLCVideoFormatCb((ref IntPtr o, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines) =>
        {
            // The frame is scaled down to at most 320 pixels wide, keeping the aspect ratio. Both
            // sides are made even with a minimum of 16, so 1280x720 gives f=0.25 and 320x180.
            double f = width > 320 ? 320.0 / width : 1;
            uint nw = (uint)Math.Max(16, (int)(width * f) & ~1), nh = (uint)Math.Max(16, (int)(height * f) & ~1);
            // RV32 is 4 bytes per pixel, matching the pitch of nw*4 and the Bgr32 copy below.
            Marshal.Copy(Encoding.ASCII.GetBytes("RV32"), 0, chroma, 4);
            width = nw; height = nh; pitches = nw * 4; lines = nh;
            lock (lockObj)
            {
                w = (int)nw; h = (int)nh; stride = w * 4; cap = (long)stride * h;
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                // If the format is renegotiated, the previous buffer is freed before a new one of
                // cap plus 4096 bytes is allocated.
                buf = Marshal.AllocHGlobal((int)cap + 4096);
            }
            return 1u;
        });
        // Every frame is decoded into the same buffer, so it holds the latest frame.
        var lk = new LibVLCSharp.Shared.MediaPlayer.LibVLCVideoLockCb((o, planes) => { lock (lockObj) Marshal.WriteIntPtr(planes, buf); return IntPtr.Zero; });
        var un = new LibVLCSharp.Shared.MediaPlayer.LibVLCVideoUnlockCb((o, pic, planes) => { });
        var dp = new LibVLCSharp.Shared.MediaPlayer.LibVLCVideoDisplayCb((o, pic) => { frames++; });
        player.SetVideoFormatCallbacks(fmt, null);
        player.SetVideoCallbacks(lk, un, dp);
        player.Play();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 9000 && frames < 6) Thread.Sleep(40);
        BitmapSource? img = null;
        // With fewer than three displayed frames no image is produced.
        if (frames >= 3)
        {
            lock (lockObj)
                if (buf != IntPtr.Zero && w > 0)
                {
                    var wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                    wb.WritePixels(new Int32Rect(0, 0, w, h), buf, (int)cap, stride);
                    wb.Freeze();
                    img = wb;
                }
        }
        long len = 0;
        // Length is read before Stop; any failure leaves 0.
        try { len = player.Length; } catch { }
        try { player.Stop(); } catch { }
        Thread.Sleep(60); // the lock callback must have returned before its frame buffer is freed
        lock (lockObj) { if (buf != IntPtr.Zero) { Marshal.FreeHGlobal(buf); buf = IntPtr.Zero; } }
        if (len > 0 && it.DurMs == 0) Application.Current?.Dispatcher.BeginInvoke(() => it.DurMs = len);
        // Keeps the callback delegates reachable until the player is stopped, so native code never
        // calls a collected delegate.
        GC.KeepAlive(fmt); GC.KeepAlive(lk); GC.KeepAlive(un); GC.KeepAlive(dp);
        return img;
    }

    private static readonly object gate = new();
}
