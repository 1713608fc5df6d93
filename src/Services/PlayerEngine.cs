/*
 * Plays media through LibVLC while taking over both outputs. VLC writes decoded video into three
 * unmanaged buffers, which are copied into a WriteableBitmap on the UI thread. It hands 16-bit
 * stereo PCM to AudioPlay, which converts it to float, applies volume, the effects chain and the
 * spectrum tap, then feeds an NAudio buffer that a WASAPI or WaveOut device drains. VLC events
 * arrive on VLC threads and are re-raised through the dispatcher. Open and Stop order the flushing
 * flag, buffer clears and openToken so stale audio and end events from the previous file are
 * dropped.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using IxviNix.Core;
using LibVLCSharp.Shared;
using NAudio.Wave;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace IxviNix.Services;

/// <summary>
/// Media engine: decodes with LibVLCSharp but OWNS video frames and audio samples directly.
/// Video -> callback-allocated buffer, copied to a WPF WriteableBitmap (full software control).
/// Audio -> raw samples are converted to float and run through our own DSP chain before output.
/// </summary>
public sealed class PlayerEngine : IDisposable
{
    /// <summary>
    /// One sample rate serves the VLC audio format, the NAudio float buffer and the effects chain,
    /// so no resampling happens between them.
    /// </summary>
    public const int Rate = 48000;

    private readonly LibVLC vlc;
    private readonly MediaPlayer mp;
    private readonly Dispatcher ui;

    // ---------------- AUDIO ----------------
    private IWavePlayer? wave;
    /// <summary>
    /// Written by AudioPlay on VLC's audio thread and read by the output device. Every add or clear
    /// happens under audioGate.
    /// </summary>
    private BufferedWaveProvider? buf;
    private int cbCount;
    public readonly object ChainLock = new();
    public readonly EffectsChain Chain = new(Rate);
    public readonly Spectrum Spectrum = new();
    private readonly object audioGate = new();
    /// <summary>
    /// firstAudio only gates a one-time log line. flushing releases AudioPlay's back-pressure wait.
    /// stopping, set by Dispose, makes the audio callbacks return early.
    /// </summary>
    private volatile bool firstAudio;
    private volatile bool flushing;
    private volatile bool stopping;

    // ---------------- VIDEO ----------------
    private int vw, vh;                     // current frame dims (multiple of 2)
    /// <summary>
    /// vIdx is the buffer VLC is told to write next. vReady is the buffer VideoDisplay last marked
    /// complete, or -1 after a format change so the UI copies nothing stale.
    /// </summary>
    private int vIdx;                       // currently locking buffer
    private int vReady = -1;                // last completed buffer
    /// <summary>
    /// 1 while a UI copy is queued, so bursts of frames schedule one dispatcher call.
    /// </summary>
    private int vPending;                   // UI dispatch coalescing
    private IntPtr[] vbuf = new IntPtr[3];
    /// <summary>
    /// Byte size of each buffer in vbuf. Buffers are reallocated only when a new format needs more
    /// than this.
    /// </summary>
    private int vCap;
    private int vPitch;

    public double Volume { get; set; } = 1.0;
    public bool Muted { get; set; }

    public WriteableBitmap? Frame { get; private set; }
    public event Action? FrameSizeChanged;
    public event Action? FrameUpdated;
    public bool HasVideo { get; private set; }
    public int VideoWidth => vw;
    public int VideoHeight => vh;

    // ---------------- EVENTS ----------------
    public event Action? Started, Paused, Stopped, Ended;
    public event Action? TracksReady;
    public event Action<string>? Error;
    public event Action<long>? TimeChanged, LengthChanged;

    private Media? media;

    // callback delegates kept alive (hold reference to avoid GC while unmanaged may call)
    private MediaPlayer.LibVLCVideoFormatCb? cbVF;
    private MediaPlayer.LibVLCVideoCleanupCb? cbVC;
    private MediaPlayer.LibVLCVideoLockCb? cbVL;
    private MediaPlayer.LibVLCVideoUnlockCb? cbVU;
    private MediaPlayer.LibVLCVideoDisplayCb? cbVD;
    private MediaPlayer.LibVLCAudioPlayCb? cbAP;
    private MediaPlayer.LibVLCAudioPauseCb? cbAPa;
    private MediaPlayer.LibVLCAudioResumeCb? cbAR;
    private MediaPlayer.LibVLCAudioFlushCb? cbAF;
    private MediaPlayer.LibVLCAudioDrainCb? cbAD;

    public long LengthMs { get; private set; }
    public long TimeMs => mp.Time;
    public bool IsPlaying => mp.IsPlaying;
    public bool IsSeekable => mp.IsSeekable;
    public int CurrentAudio => mp.AudioTrack;
    public int CurrentSub => mp.Spu;
    public List<TrackInfo> AudioTracks { get; private set; } = [];
    public List<TrackInfo> SubTracks { get; private set; } = [];

    private long audioSyncMs;   // negative = audio earlier, positive = later

    public PlayerEngine(Dispatcher dispatcher, int subtitleTextLines = 0, string audioOut = "wasapi")
    {
        ui = dispatcher;
        outMode = audioOut;
        // LibVLCSharp must load the native library before a LibVLC instance can be created.
        LibVLCSharp.Shared.Core.Initialize();
        var args = new List<string>
        {
            "--no-video-title-show", "--no-osd",
            "--avcodec-hw=any",
            "--file-caching=400", "--network-caching=800",
            "--no-stats", "--no-snapshot-preview",
            "--audio-resampler=soxr"
        };
        if (subtitleTextLines > 0) args.Add("--freetype-rel-fontsize=" + subtitleTextLines);
        vlc = new LibVLC([.. args]);
        mp = new MediaPlayer(vlc);

        cbVF = VideoFormat;
        cbVC = VideoCleanup;
        cbVL = VideoLock;
        cbVU = VideoUnlock;
        cbVD = VideoDisplay;
        cbAP = AudioPlay;
        cbAPa = AudioPause;
        cbAR = AudioResume;
        cbAF = AudioFlush;
        cbAD = AudioDrain;

        mp.SetVideoFormatCallbacks(cbVF, cbVC);
        mp.SetVideoCallbacks(cbVL, cbVU, cbVD);
        // Asks VLC for signed 16-bit native-endian stereo at Rate. AudioPlay relies on exactly two
        // channels when it computes sample counts.
        mp.SetAudioFormat("S16N", Rate, 2);
        mp.SetAudioCallbacks(cbAP, cbAPa, cbAR, cbAF, cbAD);

        // Playing refreshes the track lists before Started fires, so Started listeners see current
        // AudioTracks and SubTracks.
        mp.Playing += (_, _) => ui.BeginInvoke(new Action(() => { RefreshTracks(); Started?.Invoke(); }));
        mp.Paused += (_, _) => ui.BeginInvoke(new Action(() => Paused?.Invoke()));
        mp.Stopped += (_, _) => ui.BeginInvoke(new Action(() => Stopped?.Invoke()));
        mp.EndReached += (_, _) =>
        {
            // EndReached can also fire while Stop or Open is running. The token taken here is
            // compared on the UI thread, so Ended reaches listeners only if no Open or Stop has
            // happened since; both bump it once mp.Stop has returned.
            var t = openToken;                 // capture: fires when stopping!
            ui.BeginInvoke(new Action(() => { if (t == openToken) Ended?.Invoke(); }));
        };
        mp.EncounteredError += (_, _) => { Storage.Log("VLC error on current file"); ui.BeginInvoke(new Action(() => Error?.Invoke("Could not play this file"))); };
        // Time updates go at Background priority, below input and rendering, so a flood of them
        // cannot starve the UI.
        mp.TimeChanged += (_, e) => ui.BeginInvoke(DispatcherPriority.Background, new Action(() => TimeChanged?.Invoke(e.Time)));
        // LengthMs is assigned on the UI thread, which is where Seek reads it for clamping.
        mp.LengthChanged += (_, e) => ui.BeginInvoke(new Action(() => { LengthMs = e.Length; LengthChanged?.Invoke(e.Length); }));

        EnsureOutput();
    }

    // ---------------- TRANSPORT ----------------

    private int openToken;   // increments every Open/Stop; guards against stale callbacks

    public void Open(string path, long startMs = 0, bool keepPitch = true, bool autoPlay = true)
    {
        LengthMs = 0;
        HasVideo = false;
        AudioTracks = [];
        SubTracks = [];

        // critical: fence older end-of-file/track events and silence update callbacks
        flushing = true;
        // With flushing set, any AudioPlay callback sleeping in its back-pressure loop exits, so
        // the previous file's audio thread is not left waiting while mp.Stop runs.
        ClearAudio();
        firstAudio = false;
        cbCount = 0;
        Storage.Log("Open: " + path);
        mp.Stop();
        // Bumped after the stop, so an EndReached that the previous file raised during it took
        // the old token and stays stale.
        openToken++;
        // A callback let out of its wait by flushing may have added old samples since the clear.
        ClearAudio();
        // Reset happens under ChainLock because AudioPlay holds the same lock while processing.
        lock (ChainLock) Chain.Reset();
        flushing = false;
        var m = new Media(vlc, path, FromType.FromPath);
        if (!keepPitch) m.AddOption(":no-audio-time-stretch");
        // The offset is written in seconds with up to three decimals and the invariant culture, so
        // the separator is always '.'. For example, startMs 90500 gives ":start-time=90.5".
        // Offsets of 1000 ms or less are ignored and playback starts at 0.
        if (startMs > 1000) m.AddOption(":start-time=" + (startMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture));
        m.AddOption(":sub-autodetect-fuzzy=1");

        // The previous Media is disposed only after the player has been given the new one.
        var old = media;
        media = m;                 // keep a strong reference; VLC is async
        if (autoPlay) mp.Play(m); else mp.Media = m;
        old?.Dispose();
    }

    /// <summary>
    /// SetPause(false) resumes a paused player. A player in the Ended or Stopped state needs Play()
    /// to start the current media again.
    /// </summary>
    public void Play()
    {
        if (mp.IsPlaying) return;
        if (mp.Media is null) return;
        mp.SetPause(false);
        if (mp.State is VLCState.Ended or VLCState.Stopped) mp.Play();
    }

    public void Pause() => mp.SetPause(true);

    public void TogglePause()
    {
        if (mp.IsPlaying) Pause();
        else Play();
    }

    public void Stop()
    {
        flushing = true;           // silence immediately, synchronously
        mp.Stop();
        openToken++;               // invalidate pending end/track events, those raised during the stop too
        flushing = false;
        ClearAudio();
        HasVideo = false;
    }

    public void Seek(long ms)
    {
        if (!mp.IsSeekable) return;
        // The target is clamped to 200 ms before the end. For example, LengthMs 60000 and ms 70000
        // give 59800. While LengthMs is still 0, the upper bound is 0, so any seek lands at 0.
        ms = Math.Clamp(ms, 0, Math.Max(0, LengthMs - 200));
        mp.Time = ms;
        // Drops audio decoded before the seek but leaves the spectrum data alone.
        ClearAudioSoft();
    }

    public void SeekRel(long deltaMs) => Seek(mp.Time + deltaMs);

    public void SetRate(double r)
    {
        try { mp.SetRate((float)Math.Clamp(r, 0.25, 4.0)); }
        catch { /* rate unsupported */ }
    }

    public void SetAudioTrack(int id) => mp.SetAudioTrack(id);
    public void SetSubtitle(int id) => mp.SetSpu(id);

    public bool AddSubtitleFile(string path)
    {
        try
        {
            var uri = new Uri(path).AbsoluteUri;
            return mp.AddSlave(MediaSlaveType.Subtitle, uri, true);
        }
        catch { return false; }
    }

    public long SubDelayMs
    {
        // VLC keeps the subtitle delay in microseconds; the property converts to and from
        // milliseconds.
        get => mp.SpuDelay / 1000;
        set => mp.SetSpuDelay(value * 1000);
    }

    public long AudioSyncMs
    {
        get => audioSyncMs;
        set { audioSyncMs = value; ApplyAudioDelay(); }
    }
    /// <summary>
    /// Placeholder until EnsureOutput sets it to 110 for WASAPI or 220 for WaveOut.
    /// </summary>
    private int latencyMs = 60;   // output buffer latency
    /// <summary>Audio sync = user offset − output latency.</summary>
    private void ApplyAudioDelay()
    {
        // The result is in microseconds. For example, user offset 0 with WASAPI gives (0 − 110) ×
        // 1000 = −110000, so VLC plays audio 110 ms early to make up for output buffering.
        try { mp.SetAudioDelay((audioSyncMs - latencyMs) * 1000); }
        catch { }
    }

    private void RefreshTracks()
    {
        try
        {
            // Audio entries with negative ids are dropped; subtitle entries keep them. Unnamed
            // tracks fall back to labels such as "Track 2".
            AudioTracks = [.. (mp.AudioTrackDescription ?? []).Where(t => t.Id >= 0).Select(t => new TrackInfo(t.Id, t.Name ?? "Track " + t.Id))];
            SubTracks = [.. (mp.SpuDescription ?? []).Select(t => new TrackInfo(t.Id, t.Name ?? "Subtitle " + t.Id))];
            if (mp.VideoTrackCount > 0) HasVideo = true;
        }
        catch { }
        // The current offset is applied again each time playback starts, and TracksReady fires on
        // the UI thread because this method runs from the dispatched Playing handler.
        ApplyAudioDelay();
        TracksReady?.Invoke();
    }

    // ---------------- AUDIO OUTPUT + DSP ----------------

    private float[] work = new float[8192];
    private byte[] bytes = new byte[32768];

    private void EnsureOutput()
    {
        // The device is created once. The null check under audioGate keeps a second call from
        // building another.
        lock (audioGate)
        {
            if (wave is not null) return;
            // Holds 3 s of float stereo. Overflow drops new data instead of throwing, and
            // ReadFully pads with silence so the device keeps running when the buffer is empty.
            buf = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2))
            {
                BufferDuration = TimeSpan.FromSeconds(3),
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };

            // "waveout" selects WaveOutEvent. Any other value tries shared-mode, event-driven
            // WASAPI with 100 ms latency and falls back to WaveOut if construction or Init throws.
            if (outMode == "waveout")
            {
                var w = new WaveOutEvent { DesiredLatency = 200, NumberOfBuffers = 4 };
                w.Init(buf);
                wave = w;
                latencyMs = 220;
            }
            else
            {
                WasapiOut? wasapi = null;
                try
                {
                    wasapi = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, true, 100);
                    wasapi.Init(buf);
                    wave = wasapi;
                    latencyMs = 110;
                }
                catch (Exception ex)
                {
                    wasapi?.Dispose();   // frees the device that Init failed on
                    Storage.Log("WASAPI failed, using WaveOut: " + ex.Message);
                    var w = new WaveOutEvent { DesiredLatency = 200, NumberOfBuffers = 4 };
                    w.Init(buf);
                    wave = w;
                    latencyMs = 220;
                }
            }
            Storage.Log("Audio output: " + wave.GetType().Name + " mode=" + outMode);
            // The device starts here and plays silence until AudioPlay adds samples.
            wave.Play();
        }
    }

    private void ClearAudio()
    {
        // Unlike ClearAudioSoft, this also empties the spectrum.
        lock (audioGate) buf?.ClearBuffer();
        Spectrum.Clear();
    }

    /// <summary>Like ClearAudio but keeps the currently-playing device alive to avoid a glitch.</summary>
    private void ClearAudioSoft()
    {
        lock (audioGate) buf?.ClearBuffer();
    }

    /// <summary>
    /// 0 before the buffer exists, which lets the wait loops end at once.
    /// </summary>
    private double BufferedMs() => buf?.BufferedDuration.TotalMilliseconds ?? 0;

    /// <summary>
    /// VLC audio callback: raw decoded PCM (S16N, 48 kHz, stereo).
    /// We apply volume + DSP here before it reaches the sound card.
    /// </summary>
    private void AudioPlay(IntPtr data, IntPtr samples, uint count, long pts)
    {
        try
        {
            if (stopping || buf is null) return;

            // count is in frames. With stereo, 1024 frames give n = 2048 samples and 8192 bytes of
            // float output.
            int frames = (int)count;
            int n = frames * 2;
            // work and bytes grow together, so bytes always holds at least 4 × work.Length.
            if (work.Length < n) { work = new float[n]; bytes = new byte[n * 4]; }
            if (s16.Length < n) s16 = new short[n];

            // int16 -> float
            Marshal.Copy(samples, s16, 0, n);
            // Dividing by 32768 maps −32768 to −1.0 and 32767 to just under 1.0.
            for (int i = 0; i < n; i++) work[i] = s16[i] * (1f / 32768f);

            float vol = Muted ? 0f : (float)Volume;
            // The multiply is skipped when the volume is within 1e-4 of 1.
            if (Math.Abs(vol - 1f) > 1e-4f)
                for (int i = 0; i < n; i++) work[i] *= vol;

            // our own DSP
            try { lock (ChainLock) Chain.Process(work, frames); }
            catch (Exception ex) { if (audioErr++ < 3) Storage.Log("FX: " + ex); }

            // Non-finite samples from the chain are replaced with silence before they reach the
            // spectrum or the device. The chain is then reset so the next block starts from its
            // reset state.
            bool bad = false;
            for (int i = 0; i < n; i++)
            {
                float v = work[i];
                if (float.IsNaN(v) || float.IsInfinity(v)) { work[i] = 0f; bad = true; }
            }
            if (bad) { if (audioErr++ < 3) Storage.Log("FX produced invalid audio, chain reset"); lock (ChainLock) Chain.Reset(); }

            Spectrum.Push(work, frames);
            Buffer.BlockCopy(work, 0, bytes, 0, n * 4);

            // back-pressure: VLC delivers decoded audio faster than real time,
            // giving no natural real-time pacing. Pace the callback ourselves so the
            // visualiser and the clock advance in sync.
            int guard = 0;
            // Waits in 4 ms steps while more than 300 ms is queued. The guard caps one wait at 400
            // steps, about 1.6 s, and a flush or dispose ends it at once.
            while (!flushing && !stopping && BufferedMs() > 300 && guard++ < 400)
                Thread.Sleep(4);

            // Adding under audioGate keeps samples from interleaving with a ClearBuffer from Open,
            // Seek or AudioFlush.
            lock (audioGate) buf.AddSamples(bytes, 0, n * 4);
            cbCount++;
            // Logs the first three callbacks, then every 400th.
            if (cbCount <= 3 || cbCount % 400 == 0)
                Storage.Log($"audio cb #{cbCount}: {frames} frames, buffered {BufferedMs():0} ms, pts {pts}");
            if (!firstAudio)
            {
                firstAudio = true;
                Storage.Log("Audio flowing (" + (wave?.GetType().Name ?? "no output") + ")");
            }
        }
        catch (Exception ex)
        {
            if (audioErr++ < 5) Storage.Log("AudioPlay: " + ex);
        }
    }
    private short[] s16 = new short[16384];
    private string outMode = "wasapi";

    /// <summary>
    /// VLC's pause and resume are mirrored onto the output device; exceptions from the device are
    /// ignored.
    /// </summary>
    private void AudioPause(IntPtr data, long pts) { try { wave?.Pause(); } catch { } }
    private void AudioResume(IntPtr data, long pts) { try { wave?.Play(); } catch { } }
    /// <summary>
    /// The flag is raised only for the clear itself. Afterwards the device restarts if it is not
    /// playing while VLC still is.
    /// </summary>
    private void AudioFlush(IntPtr data, long pts)
    {
        flushing = true;
        ClearAudioSoft();
        flushing = false;
        try
        {
            // Only resume if user hasn't paused.
            if (wave is not null && wave.PlaybackState != PlaybackState.Playing && mp.IsPlaying)
                wave.Play();
        }
        catch { }
    }

    /// <summary>
    /// Waits in 5 ms steps until at most 5 ms is queued, giving up after 300 steps (about 1.5 s) or
    /// on dispose.
    /// </summary>
    private void AudioDrain(IntPtr data)
    {
        // wait until buffered audio has been (roughly) played out
        int guard = 0;
        while (BufferedMs() > 5 && guard++ < 300 && !stopping) Thread.Sleep(5);
    }

    // ---------------- VIDEO ----------------

    /// <summary>Fixed shared render format (RV32) with padded pitch and line count.</summary>
    private uint VideoFormat(ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        try
        {
            HasVideo = true;
            // Example: 3840×2160 scales to 1920×1080. The row is padded to 1920 pixels (7680
            // bytes) and the height to 1088 lines, so each buffer needs 7680 × 1088 + 4096 =
            // 8359936 bytes.
            if (width > 1920)
            {
                double scale = 1920.0 / width;
                width = 1920;
                height = (uint)(height * scale);
            }
            if (width < 16) width = 16;
            if (height < 16) height = 16;
            // even dims for WritableBitmap
            width &= ~1u;
            height &= ~1u;

            // Overwrites VLC's chosen chroma with RV32, four bytes per pixel, which the bitmap
            // reads as Bgr32.
            Marshal.Copy(Encoding.ASCII.GetBytes("RV32"), 0, chroma, 4);

            int w = (int)width, h = (int)height;
            // pad pitch and lines to multiples of 32
            int pw = (w + 31) & ~31;
            int ph = (h + 31) & ~31;

            pitches = (uint)(pw * 4);
            lines = (uint)ph;

            lock (vlock)
            {
                int bytesPerFrame = pw * 4 * ph + 4096;
                // Buffers only grow. When they do, the old pointers go to retired instead of being
                // freed here, and FreeVideo releases them.
                if (bytesPerFrame > vCap)
                {
                    for (int i = 0; i < vbuf.Length; i++)
                    {
                        if (vbuf[i] != IntPtr.Zero) retired.Add(vbuf[i]);
                        vbuf[i] = Marshal.AllocHGlobal(bytesPerFrame);
                    }
                    vCap = bytesPerFrame;
                }
                // The new size takes effect together with vReady = -1, so no copy runs from a
                // buffer of the old layout.
                vw = w; vh = h; vPitch = pw * 4; vReady = -1;
            }
            // The bitmap has to be created on the UI thread. The lambda reads vw and vh when it
            // runs, so a later format change wins.
            ui.BeginInvoke(new Action(() =>
            {
                Frame = new WriteableBitmap(vw, vh, 96, 96, PixelFormats.Bgr32, null);
                FrameSizeChanged?.Invoke();
            }));
            Storage.Log($"Video format {w}x{h}");
            // Returning non-zero accepts the format; 0 makes VLC give up on video output.
            return 1;
        }
        catch (Exception ex)
        {
            Storage.Log("VideoFormat: " + ex);
            return 0;
        }
    }

    private void VideoCleanup(ref IntPtr opaque) { }

    private IntPtr VideoLock(IntPtr opaque, IntPtr planes)
    {
        try
        {
            lock (vlock)
            {
                // Rotates through the three buffers and writes the chosen pointer into planes[0],
                // the only plane RV32 uses. The returned zero is the picture id VLC hands back to
                // unlock and display.
                vIdx = (vIdx + 1) % vbuf.Length;
                Marshal.WriteIntPtr(planes, vbuf[vIdx]);
            }
        }
        catch (Exception ex)
        {
            if (videoErr++ < 3) Storage.Log("VideoLock: " + ex);
        }
        return IntPtr.Zero;
    }

    private void VideoUnlock(IntPtr opaque, IntPtr picture, IntPtr planes) { }

    private unsafe void VideoDisplay(IntPtr opaque, IntPtr picture)
    {
        try
        {
            // Marks the buffer VLC just finished as the one the UI should copy.
            vReady = vIdx;
            if (Interlocked.Exchange(ref vPending, 1) == 1) return; // coalesce: latest frame wins
            ui.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // Cleared before copying, so a frame that finishes during the copy schedules
                // another pass.
                Interlocked.Exchange(ref vPending, 0);
                try
                {
                    lock (vlock)
                    {
                        var wb = Frame;
                        int idx = vReady;
                        // Skips the copy when there is no bitmap, no ready frame, or a bitmap
                        // whose size no longer matches the format.
                        if (wb is null || idx < 0 || vbuf[idx] == IntPtr.Zero ||
                            wb.PixelWidth != vw || wb.PixelHeight != vh) return;

                        wb.Lock();
                        byte* src = (byte*)vbuf[idx];
                        byte* dst = (byte*)wb.BackBuffer;
                        int dstStride = wb.BackBufferStride;
                        // Copies only the visible vw × 4 bytes per row, skipping the pitch
                        // padding; the source and bitmap strides can differ.
                        int srcLine = vw * 4;
                        for (int y = 0; y < vh; y++)
                            Buffer.MemoryCopy(src + (long)y * vPitch, dst + (long)y * dstStride, srcLine, srcLine);
                        wb.AddDirtyRect(new Int32Rect(0, 0, vw, vh));
                        wb.Unlock();
                    }
                    FrameUpdated?.Invoke();
                }
                catch (Exception ex) { if (videoErr++ < 3) Storage.Log("Frame copy: " + ex); }
            }));
        }
        catch (Exception ex)
        {
            if (videoErr++ < 3) Storage.Log("VideoDisplay: " + ex);
        }
    }

    private void FreeVideo()
    {
        // Frees both the retired buffers and the live ones under vlock, so no UI copy is in
        // progress meanwhile.
        lock (vlock)
        {
            foreach (var p in retired) Marshal.FreeHGlobal(p);
            retired.Clear();
            for (int i = 0; i < vbuf.Length; i++)
            {
                if (vbuf[i] != IntPtr.Zero) { Marshal.FreeHGlobal(vbuf[i]); vbuf[i] = IntPtr.Zero; }
            }
        }
    }

    public void Dispose()
    {
        // stopping goes first so audio callbacks return early and wait loops end. The token bump
        // drops any queued Ended, and the player stops before the device and video buffers it
        // writes to are released.
        stopping = true;
        openToken++;
        try { mp.Stop(); } catch { }
        try { wave?.Stop(); wave?.Dispose(); } catch { }
        try { mp.Dispose(); vlc.Dispose(); media?.Dispose(); } catch { }
        FreeVideo();
    }

    private readonly List<IntPtr> retired = [];
    private readonly object vlock = new();
    private int audioErr;
    private int videoErr;
}
