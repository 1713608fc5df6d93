/*
 * Runs the main player window: it loads saved settings and effect settings, creates the playback
 * engine and the controller, builds the lists and pages, and saves everything on close. Order
 * matters in the constructor: the engine must exist before the controller, and the controller
 * before the lists and pages that read its items and call it. Controller and engine events update
 * the screen through OnItemChanged, OnStateChanged, OnQueueChanged and OnTime. Clicks, keys, wheel
 * and drops go back into ctl or engine. A 33 ms timer animates the visualizer, and one-shot timers
 * hide the on-screen message, the toast and the fullscreen bar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using IxviNix.Core;
using IxviNix.Services;

namespace IxviNix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded in a field initializer, before the constructor body runs, and falls back to default
    /// settings. The same instance is shared with the controller.
    /// </summary>
    readonly AppSettings S = Storage.Load("settings.json", () => new AppSettings());
    readonly FxSettings Fx;
    readonly PlayerEngine engine;
    readonly PlayerController ctl;
    /// <summary>
    /// A 33 ms interval gives about 30 visualizer frames per second.
    /// </summary>
    readonly DispatcherTimer frameTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    readonly DispatcherTimer osdTimer = new() { Interval = TimeSpan.FromMilliseconds(1300) };
    readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(2.6) };
    /// <summary>
    /// After 2.5 s without mouse movement in fullscreen, this timer hides the bar and the cursor.
    /// </summary>
    readonly DispatcherTimer idleTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };

    /// <summary>
    /// Maps each navigation Tag to the view element that ShowView makes visible.
    /// </summary>
    readonly Dictionary<string, FrameworkElement> viewMap = new();
    readonly Dictionary<string, TextBlock> valueLabels = new();
    readonly List<Action> fxRefreshers = new();                            // re-pull slider values
    /// <summary>
    /// Speeds offered by the bar's speed menu, a shorter list than the ten pills on the FX page.
    /// </summary>
    static readonly double[] SpeedSteps = { 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0, 3.0 };
    ICollectionView? audioView, videoView, queueView;
    /// <summary>
    /// seeking is true while the user holds the seek slider, so OnTime stops moving it. updatingUi
    /// marks updates made from code.
    /// </summary>
    bool seeking, fullscreen, updatingUi;
    /// <summary>
    /// Window chrome saved on entering fullscreen and restored on leaving it.
    /// </summary>
    WindowState prevState;
    WindowStyle prevStyle;
    ResizeMode prevResize;
    string currentView = "now";
    long dragSeekTarget;

    public MainWindow()
    {
        // A missing or wrong-length Eq array is replaced with ten zeros, so loops over bands 0 to
        // 9 stay in range.
        Fx = Storage.Load("fx.json", () => new FxSettings());
        if (Fx.Eq == null || Fx.Eq.Length != 10) Fx.Eq = new double[10];
        InitializeComponent();

        // Saved window sizes are clamped to the XAML minimums and to a ceiling, so a corrupt
        // or huge value cannot open an unusable window.
        Width = Math.Clamp(S.WinW, MinWidth, 4000);
        Height = Math.Clamp(S.WinH, MinHeight, 3000);
        if (S.Maximized) WindowState = WindowState.Maximized;
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/icon.ico"));

        viewMap["now"] = ViewNow; viewMap["audio"] = ViewAudio; viewMap["video"] = ViewVideo;
        viewMap["queue"] = ViewQueue; viewMap["fx"] = ViewFx; viewMap["themes"] = ViewThemes; viewMap["more"] = ViewMore;
        // Every RadioButton anywhere under Nav, found recursively, shows the view named by its Tag
        // when checked. GoNow relies on this by checking NavNow.
        foreach (var rb in LogicalChildren(Nav).OfType<RadioButton>())
            rb.Checked += (_, _) => ShowView((string)rb.Tag);

        try
        {
            // The engine gets a text line count of 432 / SubSize, clamped to 8..40: size 24 gives
            // 18 lines and 48 gives 9. Math.Max keeps the divisor at least 10.
            int textLines = Math.Clamp((int)Math.Round(432.0 / Math.Max(10, S.SubSize)), 8, 40);
            // If creation fails, the error is logged and shown, shutdown is requested and the
            // constructor returns early, so none of the wiring below runs.
            engine = new PlayerEngine(Dispatcher, textLines, S.AudioOut);
        }
        catch (Exception ex)
        {
            Storage.Log("Engine init failed: " + ex);
            MessageBox.Show("The video engine could not start.\n\n" + ex.Message + "\n\nMake sure the whole 'IxviNix' folder is intact (it contains a 'libvlc' folder).",
                "IxviNix", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
            return;
        }
        engine.Volume = S.Vol;

        // The controller gets the same S and Fx objects, so changes made by the pages here are
        // what ApplyFx and SaveSettings see.
        ctl = new PlayerController(engine, S, Fx);
        ctl.Message += Toast_Show;
        ctl.ItemChanged += OnItemChanged;
        ctl.StateChanged += OnStateChanged;
        ctl.QueueChanged += OnQueueChanged;

        engine.TimeChanged += OnTime;
        // A frame size change comes with a new frame bitmap, so the image source is pointed at it
        // again.
        engine.FrameSizeChanged += () => { VideoImg.Source = engine.Frame; UpdateVideoVisibility(); };
        engine.TracksReady += () => { UpdateTrackButtons(); UpdateVideoVisibility(); };
        engine.Started += () => { Buffering.Visibility = Visibility.Collapsed; UpdateVideoVisibility(); };
        engine.Stopped += UpdateVideoVisibility;
        Viz.Source = engine.Spectrum;

        // The lists and pages are built only after engine and ctl exist, because their handlers
        // and filters use both.
        BuildLists();
        BuildFxPage();
        BuildThemesPage();
        BuildMorePage();

        VolSlider.Value = S.Vol;
        UpdateVolIcon();
        UpdateBarButtons();
        // The queue is restored after the views exist, so its items show up through the filtered
        // lists.
        ctl.RestoreQueue();

        frameTimer.Tick += (_, _) => Frame_Tick();
        frameTimer.Start();
        // The on-screen message fades out over 300 ms once its timer ends.
        osdTimer.Tick += (_, _) => { osdTimer.Stop(); Fade(OsdBox, 0, 300); };
        toastTimer.Tick += (_, _) => { toastTimer.Stop(); Toast.Visibility = Visibility.Collapsed; };
        // The bar and cursor are hidden only in fullscreen while playing.
        idleTimer.Tick += (_, _) => { idleTimer.Stop(); if (fullscreen && engine.IsPlaying) { Bar.Visibility = Visibility.Collapsed; Cursor = Cursors.None; } };

        Theme.Changed += () => Viz.Redraw();
        PreviewKeyDown += Win_Key;
        PreviewMouseWheel += Win_Wheel;
        Drop += Win_Drop;
        DragEnter += (_, __) => DropHint.Visibility = Visibility.Visible;
        DragLeave += (_, __) => DropHint.Visibility = Visibility.Collapsed;
        DragOver += (_, e) => { e.Effects = DragDropEffects.Copy; e.Handled = true; };
        // Both window and stage size changes re-fit the album art and the visualizer circle.
        SizeChanged += (_, _) => LayoutStage();
        Stage.SizeChanged += (_, _) => LayoutStage();
        ArtWrap.MouseEnter += (_, _) => PhotoBtn.Opacity = 1;
        ArtWrap.MouseLeave += (_, _) => PhotoBtn.Opacity = 0;
        Closing += Win_Closing;

        // Files handed to the app later are queued and the first one plays. An empty list is
        // ignored.
        App.OpenRequest = files => { if (files.Length > 0) ctl.AddFiles(files, playFirst: true); };
        // The stage has a real size only after layout, so the first LayoutStage and the startup
        // files wait for Loaded.
        Loaded += (_, _) =>
        {
            LayoutStage();
            if (App.StartupFiles.Length > 0) ctl.AddFiles(App.StartupFiles, playFirst: true);
        };
        // Syncs the screen once with whatever item, state and queue the restore left.
        OnItemChanged();
        OnStateChanged();
        OnQueueChanged();
    }

    /// <summary>
    /// Joins the non-blank Artist and Album with "  ·  ". "A" with a blank album gives "A", and two
    /// blanks give "Unknown artist".
    /// </summary>
    static string ArtistLine(MediaItem it)
        => string.Join("  ·  ", new[] { it.Artist, it.Album }.Where(x => !string.IsNullOrWhiteSpace(x))) is { Length: > 0 } s ? s : "Unknown artist";

    // ---------------- navigation ----------------
    static IEnumerable<DependencyObject> LogicalChildren(DependencyObject d)
    {
        // Walks the logical tree depth first, yielding each child before that child's own
        // descendants.
        foreach (var c in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
        {
            yield return c;
            foreach (var g in LogicalChildren(c)) yield return g;
        }
    }

    void ShowView(string v)
    {
        // Shows only the mapped view. The Now page is laid out again because its stage may have
        // had zero size while collapsed.
        currentView = v;
        foreach (var kv in viewMap) kv.Value.Visibility = kv.Key == v ? Visibility.Visible : Visibility.Collapsed;
        if (v == "now") LayoutStage();
        UpdateVideoVisibility();
        // The list views scroll so the playing item is in view.
        if (v is "queue" or "audio" or "video") ScrollToCurrent();
    }

    void ScrollToCurrent()
    {
        // Any view other than audio and video falls back to QueueList. Callers use it only for the
        // three list views.
        var lb = currentView == "audio" ? AudioList : currentView == "video" ? VideoList : QueueList;
        // Contains checks the filtered view, so an item hidden by a search is not scrolled to.
        if (ctl?.Current != null && lb.Items.Contains(ctl.Current)) lb.ScrollIntoView(ctl.Current);
    }

    // ---------------- lists ----------------
    void BuildLists()
    {
        // Configures the tile lists for audio and video and the row list for the queue. All three
        // show filtered views of ctl.Items, and clicks and drags are routed to the handlers below.
        AudioList.ItemTemplate = (DataTemplate)FindResource("AudioTile");
        AudioList.ItemContainerStyle = (Style)FindResource("CardItem");
        // A WrapPanel items panel makes tiles flow into rows. Their size comes from the resources
        // that SizeTiles publishes.
        AudioList.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        // Tile sizes are recomputed when either list resizes and once right away.
        AudioList.SizeChanged += (_, _) => SizeTiles(); VideoList.SizeChanged += (_, _) => SizeTiles(); SizeTiles();

        VideoList.ItemTemplate = (DataTemplate)FindResource("VideoTile");
        VideoList.ItemContainerStyle = (Style)FindResource("CardItem");
        VideoList.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        ScrollViewer.SetVerticalScrollBarVisibility(VideoList, ScrollBarVisibility.Auto);

        QueueList.ItemTemplate = (DataTemplate)FindResource("QueueRow");
        QueueList.ItemContainerStyle = (Style)FindResource("RowItem");

        // Three separate views over the same ctl.Items, each with its own filter, so a search in
        // one list does not filter the others.
        audioView = new CollectionViewSource { Source = ctl.Items }.View;
        videoView = new CollectionViewSource { Source = ctl.Items }.View;
        queueView = new CollectionViewSource { Source = ctl.Items }.View;
        // Audio shows non-video items and video shows video items, each also filtered by its own
        // search box. The queue filters only by search.
        audioView.Filter = o => o is MediaItem m && !m.IsVideoItem && Match(m, AudioSearch.Text);
        videoView.Filter = o => o is MediaItem m && m.IsVideoItem && Match(m, VideoSearch.Text);
        queueView.Filter = o => o is MediaItem m && Match(m, QueueSearch.Text);
        AudioList.ItemsSource = audioView; VideoList.ItemsSource = videoView; QueueList.ItemsSource = queueView;

        AudioList.PreviewMouseLeftButtonUp += (_, e) => ClickItem(e, AudioList);
        VideoList.PreviewMouseLeftButtonUp += (_, e) => ClickItem(e, VideoList);
        QueueList.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Clicks on buttons inside a queue row, such as its remove button, do not also play
            // the row.
            if (e.OriginalSource is DependencyObject d && FindParent<Button>(d) != null) return;
            ClickItem(e, QueueList);
        };
        QueueList.PreviewMouseMove += Queue_DragStart;
        QueueList.Drop += Queue_Drop;
    }

    void SizeTiles()
    {
        FitList(AudioList, 190, "AudioTileW", "AudioArt", 1.0);
        FitList(VideoList, 250, "VideoTileW", "VideoArt", 9.0 / 16.0);
    }

    /// <summary>
    /// An empty or blank query matches everything. Otherwise the title or the artist must contain
    /// the query, ignoring case under the current culture.
    /// </summary>
    static bool Match(MediaItem m, string q) => string.IsNullOrWhiteSpace(q)
        || m.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
        || m.Artist.Contains(q, StringComparison.CurrentCultureIgnoreCase);

    static T? FindParent<T>(DependencyObject d) where T : DependencyObject
    {
        // Checks d itself first, then walks up visual parents. It falls back to the logical parent
        // for elements without a visual parent.
        while (d != null) { if (d is T t) return t; d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d); }
        return null;
    }

    /// <summary>
    /// Plays the item under the click by its index in the full ctl.Items, not its position in the
    /// filtered view. Clicks in the audio and video lists also switch to the Now page.
    /// </summary>
    void ClickItem(MouseButtonEventArgs e, ListBox lb)
    {
        if (e.OriginalSource is not DependencyObject d) return;
        var li = FindParent<ListBoxItem>(d);
        if (li?.DataContext is MediaItem m)
        {
            int idx = ctl.Items.IndexOf(m);
            if (idx >= 0) { ctl.Play(idx); if (currentView != "queue") GoNow(); }
        }
    }

    /// <summary>
    /// Checking the nav button raises Checked, which calls ShowView("now").
    /// </summary>
    void GoNow() { NavNow.IsChecked = true; }

    void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // The search box's Tag names the view to refilter.
        switch ((string)((TextBox)sender).Tag)
        {
            case "audio": audioView?.Refresh(); break;
            case "video": videoView?.Refresh(); break;
            case "queue": queueView?.Refresh(); break;
        }
    }

    // ---------------- queue drag & drop ----------------
    MediaItem? dragItem; Point dragStart;
    /// <summary>
    /// The first move with the button down records the row under the pointer (not over a button)
    /// and the start point. A later move of more than 8 pixels on either axis starts a move drag.
    /// Releasing the button clears the pending item.
    /// </summary>
    void Queue_DragStart(object s, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) { dragItem = null; return; }
        if (dragItem == null)
        {
            var d = e.OriginalSource as DependencyObject;
            if (d != null && FindParent<Button>(d) == null
                && FindParent<ListBoxItem>(d)?.DataContext is MediaItem m)
            {
                dragItem = m;
                dragStart = e.GetPosition(null);
            }
            return;
        }
        var pt = e.GetPosition(null);
        if (Math.Abs(pt.X - dragStart.X) > 8 || Math.Abs(pt.Y - dragStart.Y) > 8)
        {
            // dragItem is cleared before DoDragDrop, which returns only when the drag ends, so the
            // next press starts fresh.
            var it = dragItem; dragItem = null;
            DragDrop.DoDragDrop(QueueList, new DataObject("midavan-item", it), DragDropEffects.Move);
        }
    }

    void Queue_Drop(object s, DragEventArgs e)
    {
        // Only accepts data in the format that Queue_DragStart puts on the drag; other drops are
        // left to the window.
        if (!e.Data.GetDataPresent("midavan-item")) return;
        var moved = (MediaItem)e.Data.GetData("midavan-item")!;
        // Marked handled so the window's drop handler does not also see this drop.
        e.Handled = true;
        // Moves the dragged item to the index of the row it lands on. Drops on its own row or
        // outside any row change nothing.
        if (e.OriginalSource is DependencyObject d
            && FindParent<ListBoxItem>(d)?.DataContext is MediaItem target && target != moved)
            ctl.Move(ctl.Items.IndexOf(moved), ctl.Items.IndexOf(target));
    }

    void QueueRemove_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag carries the row's item.
        if (((Button)sender).Tag is MediaItem m) ctl.Remove(m);
    }

    void SortAZ_Click(object s, RoutedEventArgs e) => ctl.SortAZ();

    void ClearQueue_Click(object s, RoutedEventArgs e)
    {
        // An empty list returns without asking; otherwise the list is cleared only after a Yes.
        if (ctl.Items.Count == 0) return;
        if (MessageBox.Show("Clear the whole playlist?", "IxviNix", MessageBoxButton.YesNo) == MessageBoxResult.Yes) ctl.Clear();
    }

    // ---------------- layout ----------------
    void LayoutStage()
    {
        // The art size is the smallest of 46 % of the height, 62 % of the width and 420, with a
        // floor of 120. Example: W = 1000 and H = 600 give min(276, 620, 420) = 276. A stage under
        // 10 pixels in either direction is skipped.
        double W = Stage.ActualWidth, H = Stage.ActualHeight;
        if (W < 10 || H < 10) return;
        double size = Math.Min(Math.Min(H * 0.46, W * 0.62), 420);
        if (size < 120) size = 120;
        ArtWrap.Width = ArtWrap.Height = size;
        ArtClip.Rect = new Rect(0, 0, size, size);
        // The circle visualizer is centred on the stage with the same radius as the art.
        Viz.CircleCenter = new Point(W / 2, H / 2);
        Viz.CircleRadius = size / 2;
    }

    void UpdateVideoVisibility()
    {
        // Returns while ctl is unset, since stage and engine events can arrive before the
        // constructor has created it.
        if (ctl == null) return;
        // Video counts as on screen only for a video item whose engine reports video and has a
        // frame. Otherwise the art, its backdrop and the visualizer show instead.
        bool videoOnScreen = ctl.Current != null && ctl.Current.IsVideoItem && engine.HasVideo && engine.Frame != null;
        VideoImg.Visibility = videoOnScreen && currentView == "now" ? Visibility.Visible : Visibility.Collapsed;
        bool artShown = !videoOnScreen;
        // The art square needs a current item, while the backdrop and visualizer only need the
        // video to be off screen.
        ArtWrap.Visibility = artShown && ctl.Current != null ? Visibility.Visible : Visibility.Collapsed;
        ArtBg.Visibility = artShown ? Visibility.Visible : Visibility.Collapsed;
        Viz.Visibility = artShown ? Visibility.Visible : Visibility.Collapsed;
        EmptyBox.Visibility = ctl.Current == null ? Visibility.Visible : Visibility.Collapsed;
        // The metadata row is hidden in fullscreen.
        Meta.Visibility = fullscreen ? Visibility.Collapsed : Visibility.Visible;
    }

    void OnItemChanged()
    {
        var it = ctl.Current;
        MetaTitle.Text = it?.Title ?? "No media";
        MetaSub.Text = it == null ? "—" : (it.IsVideoItem ? "Video" : ArtistLine(it));
        MiniT.Text = it?.Title ?? "IxviNix";
        MiniS.Text = it?.Sub ?? "Ready";
        Title = it == null ? "IxviNix" : it.Title + " — IxviNix";
        SetArt(it);
        // Removing before adding keeps one subscription on the current item even if this runs
        // twice for it. Earlier items stay subscribed, but ItemProp ignores senders other than the
        // current item.
        if (it != null) it.PropertyChanged -= ItemProp;
        if (it != null) it.PropertyChanged += ItemProp;
        UpdateVideoVisibility();
        UpdateTrackButtons();
        // Effects are applied again for each new item.
        ctl.ApplyFx();
        VideoImg.Source = engine.Frame;
        // The buffering marker shows for video items until engine.Started hides it.
        Buffering.Visibility = it != null && it.IsVideoItem ? Visibility.Visible : Visibility.Collapsed;
        RedrawAb();
    }

    void ItemProp(object? s, PropertyChangedEventArgs e)
    {
        // Only art, title and artist changes affect what is shown.
        if (e.PropertyName is not ("Art" or "Title" or "Artist")) return;
        var cur = ctl.Current;
        if (cur != s) return;
        MetaTitle.Text = cur.Title;
        SetArt(cur);
        MiniT.Text = cur.Title;
        MiniS.Text = cur.Sub;
        MetaSub.Text = cur.IsVideoItem ? "Video" : ArtistLine(cur);
    }

    void SetArt(MediaItem? it)
    {
        // The logo is shown when there is no item or the item has no art.
        var src = it?.Art ?? new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"));
        ArtImg.Source = src; ArtBg.Source = src; MiniArt.Source = src;
    }

    void OnStateChanged()
    {
        bool play = engine.IsPlaying;
        PlayIcon.Kind = play ? "pause" : "play";
        BtnShuffle.IsChecked = S.Shuffle;
        BtnRepeat.IsChecked = S.Repeat > 0;
        // S.Repeat uses 0 for off, 1 for all and 2 for one, matching the messages in Repeat_Click.
        RepeatOne.Visibility = S.Repeat == 2 ? Visibility.Visible : Visibility.Collapsed;
        SpeedTxt.Text = Math.Round(Fx.Speed, 2).ToString("0.##") + "x";

        // The visualizer runs only while playing something with no picture: an audio item, or a
        // video item with no video stream.
        Viz.Active = play && ctl.Current != null && (!ctl.Current.IsVideoItem || !engine.HasVideo);
        // moreInfo is null until the More page has been built.
        if (moreInfo != null)
        {
            moreInfo["sleep"].Text = ctl.SleepText;
            moreInfo["ab"].Text = AbText();
        }
        BackTxt.Text = FwdTxt.Text = S.SeekStep.ToString();
        UpdateTrackButtons();
        RedrawAb();
        UpdateVideoVisibility();
    }

    /// <summary>
    /// Refilters all three lists when the queue changes, then updates which stage elements are
    /// visible.
    /// </summary>
    void OnQueueChanged() { audioView?.Refresh(); videoView?.Refresh(); queueView?.Refresh(); UpdateVideoVisibility(); }

    string AbText()
    {
        // A and B are in milliseconds and shown as times. With A set and B not yet set, B shows
        // "…".
        if (ctl.AbA == null) return "Off";
        return "A " + MediaItem.Fmt(ctl.AbA.Value / 1000.0) + "  →  B " + (ctl.AbB.HasValue ? MediaItem.Fmt(ctl.AbB.Value / 1000.0) : "…");
    }

    void UpdateBarButtons() { }

    void UpdateTrackButtons()
    {
        bool isVideo = ctl?.Current != null && ctl.Current.IsVideoItem;
        // The audio track button shows when there is more than one track, or when a video has at
        // least one. The subtitle button shows only for video.
        BtnAudio.Visibility = engine.AudioTracks.Count > 1 || (isVideo && engine.AudioTracks.Count >= 1)
            ? Visibility.Visible : Visibility.Collapsed;
        BtnSub.Visibility = isVideo ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------- visualizer frame ----------------
    void Frame_Tick()
    {
        // Work is done only on the Now page while the visualizer is active.
        if (currentView == "now" && Viz.Active)
        {
            engine.Spectrum.Update();
            Viz.Redraw();
            // The art grows 4 % per unit of Viz.Bass: a bass of 0.5 scales it to 1.02.
            ArtScale.ScaleX = ArtScale.ScaleY = 1.0 + Viz.Bass * 0.04;
        }
    }

    /// <summary>
    /// t and the length are in milliseconds. The seek slider runs 0..1000 as a fraction of the
    /// length: t = 30000 of 120000 gives 250.
    /// </summary>
    void OnTime(long t)
    {
        long len = engine.LengthMs;
        TimeCur.Text = MediaItem.Fmt(t / 1000.0);
        TimeDur.Text = MediaItem.Fmt(len / 1000.0);
        // Skipped while the user drags and while the length is unknown. updatingUi stops
        // Seek_Changed from treating this move as a drag.
        if (!seeking && len > 0)
        {
            updatingUi = true;
            SeekSlider.Value = Math.Min(1000, t * 1000.0 / len);
            updatingUi = false;
        }
    }

    // ---------------- transport ----------------
    void Seek_Down(object s, MouseButtonEventArgs e) { seeking = true; }
    void Seek_Up(object s, MouseButtonEventArgs e)
    {
        long len = engine.LengthMs;
        // Turns the slider position into a time: 250 of a 120000 ms length seeks to 30000 ms. The
        // seek is skipped while the length is unknown.
        if (len > 0) engine.Seek((long)(SeekSlider.Value / 1000.0 * len));
        seeking = false;
    }
    void Seek_Changed(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only previews the time while dragging; the seek itself happens on release. Value 500
        // with length 120000 shows 60 s.
        if (updatingUi || !seeking) return;
        long len = engine.LengthMs;
        TimeCur.Text = MediaItem.Fmt(e.NewValue / 1000.0 * len / 1000.0);
    }

    void RedrawAb()
    {
        AbCanvas.Children.Clear();
        long len = engine.LengthMs;
        // Nothing is drawn while the length is unknown or the canvas has not been laid out.
        if (len <= 0 || AbCanvas.ActualWidth <= 0) return;
        double W = AbCanvas.ActualWidth;
        if (ctl.AbA.HasValue) Mark(ctl.AbA.Value, true);
        if (ctl.AbB.HasValue) Mark(ctl.AbB.Value, false);
        void Mark(long ms, bool isA)
        {
            var m = new Rectangle { Width = 3, Height = 14, Fill = (Brush)FindResource("Ac2Brush"), RadiusX = 1.5, RadiusY = 1.5 };
            // The 3-pixel mark is shifted left by 1 so it sits on the point: 30000 of 120000 on a
            // 400-pixel canvas lands at 99.
            Canvas.SetLeft(m, ms * 1.0 / len * W - 1);
            Canvas.SetTop(m, 4);
            AbCanvas.Children.Add(m);
        }
    }

    void Play_Click(object s, RoutedEventArgs e) => ctl.Toggle();
    void Next_Click(object s, RoutedEventArgs e) => ctl.Next();
    void Prev_Click(object s, RoutedEventArgs e) => ctl.Prev();
    void Back_Click(object s, RoutedEventArgs e) => ctl.SeekBy(-S.SeekStep);
    void Fwd_Click(object s, RoutedEventArgs e) => ctl.SeekBy(S.SeekStep);
    void Shuffle_Click(object s, RoutedEventArgs e) { ctl.SetShuffle(!S.Shuffle); Osd(S.Shuffle ? "Shuffle on" : "Shuffle off"); }
    void Repeat_Click(object s, RoutedEventArgs e)
    {
        ctl.CycleRepeat();
        // Indexes the messages by the new S.Repeat, so it relies on CycleRepeat keeping the value
        // within 0..2.
        Osd(new[] { "Repeat off", "Repeat all", "Repeat one" }[S.Repeat]);
    }
    void Mini_Click(object s, MouseButtonEventArgs e) => GoNow();

    void Mute_Click(object s, RoutedEventArgs e)
    {
        engine.Muted = !engine.Muted;
        UpdateVolIcon();
        Osd(engine.Muted ? "Muted" : "Sound on");
    }
    void Vol_Changed(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        // Returns while the engine field is unset, as during construction.
        if (engine == null) return;
        // Moving the slider also unmutes and saves the volume.
        S.Vol = e.NewValue; engine.Volume = e.NewValue; engine.Muted = false;
        UpdateVolIcon();
        ctl?.SaveSettings();
    }
    /// <summary>
    /// The mute icon shows when muted or when the volume is 0.001 or less.
    /// </summary>
    void UpdateVolIcon() { VolIcon.Kind = engine.Muted || VolSlider.Value <= 0.001 ? "mute" : "vol"; }
    /// <summary>
    /// Changes go through the slider, so Vol_Changed applies and saves them. The volume is clamped
    /// to 0..1.
    /// </summary>
    void SetVol(double v) { VolSlider.Value = Math.Clamp(v, 0, 1); Osd("Volume " + Math.Round(VolSlider.Value * 100) + "%"); }

    void Speed_Click(object s, RoutedEventArgs e)
    {
        // An entry is checked when it is within 0.01 of the current speed.
        ShowMenu(BtnSpeed, "Speed", SpeedSteps.Select(v => (
            v.ToString("0.##") + "x",
            Math.Abs(Fx.Speed - v) < 0.01,
            (Action)(() => SetSpeed(v)))).ToList());
    }
    void SetSpeed(double v)
    {
        // The speed is rounded, then clamped: [ at 0.25 asks for 0 and stays at 0.25, ] at 3 asks
        // for 3.25 and stays at 3.
        Fx.Speed = Math.Clamp(Math.Round(v, 2), 0.25, 3.0);
        ctl.ApplyFx();
        OnStateChanged();
        // RefreshFx moves the FX page's speed slider and pills to match.
        RefreshFx();
        Osd("Speed " + Fx.Speed.ToString("0.##") + "x");
    }

    void AudioMenu_Click(object s, RoutedEventArgs e)
    {
        var items = engine.AudioTracks.Select(t => (t.Name, t.Id == engine.CurrentAudio, (Action)(() => { engine.SetAudioTrack(t.Id); Osd("Audio: " + t.Name); }))).ToList();
        // Shows the toast when the engine lists no audio tracks at all.
        if (items.Count == 0) { Toast_Show("This video has only one audio track"); return; }
        ShowMenu(BtnAudio, "Audio track", items);
    }
    void SubMenu_Click(object s, RoutedEventArgs e)
    {
        var items = engine.SubTracks.Select(t => (t.Name, t.Id == engine.CurrentSub, (Action)(() => { engine.SetSubtitle(t.Id); Osd("Subtitle: " + t.Name); }))).ToList();
        // The load-from-file entry is always added after the engine's subtitle tracks.
        items.Add(("＋ Load subtitle file…", false, (Action)(() => LoadSubtitleDialog())));
        ShowMenu(BtnSub, "Subtitles", items);
    }

    /// <summary>
    /// Rebuilds the single shared popup for each use and opens it above the anchor. The entry
    /// marked on gets a check mark and the accent colour, and the others are padded with spaces so
    /// the names line up. A click closes the popup before running the action.
    /// </summary>
    void ShowMenu(FrameworkElement anchor, string title, List<(string, bool, Action)> items)
    {
        MenuPanel.Children.Clear();
        MenuPanel.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("Muted"), Margin = new Thickness(12, 8, 12, 4) });
        foreach (var (txt, isOn, act) in items)
        {
            var b = new Button { Style = (Style)FindResource("MenuItemBtn") };
            b.Content = new TextBlock { Text = (isOn ? "✓  " : "      ") + txt, Foreground = isOn ? (Brush)FindResource("AcBrush") : (Brush)FindResource("FgBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
            b.Click += (_, _) => { MenuPopup.IsOpen = false; act(); };
            MenuPanel.Children.Add(b);
        }
        MenuPopup.PlacementTarget = anchor;
        MenuPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        MenuPopup.IsOpen = true;
    }

    // ---------------- fullscreen / idle ----------------
    void Stage_Click(object s, MouseButtonEventArgs e)
    {
        // Clicks are ignored with no current item or on a button. A double-click toggles
        // fullscreen, and any other click toggles play.
        if (ctl.Current == null) return;
        var d = e.OriginalSource as DependencyObject;
        if (d != null && FindParent<Button>(d) != null) return;
        if (e.ClickCount == 2) { ToggleFullscreen(); return; }
        ctl.Toggle();
    }
    void Stage_Move(object s, MouseEventArgs e)
    {
        if (!fullscreen) return;
        Bar.Visibility = Visibility.Visible; Cursor = Cursors.Arrow;
        // Stopping and restarting the timer restarts its 2.5 s countdown.
        idleTimer.Stop(); idleTimer.Start();
    }
    void Full_Click(object s, RoutedEventArgs e) => ToggleFullscreen();
    /// <summary>
    /// Entering fullscreen saves the window chrome, removes borders and navigation, and turns the
    /// bar into an overlay at the bottom of the stage. Leaving puts all of it back. Both ways end
    /// by updating what the stage shows.
    /// </summary>
    void ToggleFullscreen()
    {
        if (!fullscreen)
        {
            prevState = WindowState; prevStyle = WindowStyle; prevResize = ResizeMode; fullscreen = true;
            GoNow();
            Nav.Visibility = Visibility.Collapsed; NavCol.Width = new GridLength(0); MetaRow.Height = new GridLength(0);
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            // Passing through Normal makes the following maximize apply again with the borderless
            // style, even if the window was already maximized.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            // The bar moves into the stage cell spanning both columns, above everything else at
            // ZIndex 20, and its own row collapses to 0.
            Grid.SetRow(Bar, 0); Grid.SetColumn(Bar, 0); Grid.SetColumnSpan(Bar, 2);
            Bar.VerticalAlignment = VerticalAlignment.Bottom; Bar.Background = (Brush)FindResource("OverlayBrush");
            BarRow.Height = new GridLength(0);
            Panel.SetZIndex(Bar, 20);
            idleTimer.Stop(); idleTimer.Start();
        }
        else
        {
            fullscreen = false; idleTimer.Stop(); Cursor = Cursors.Arrow;
            Bar.Visibility = Visibility.Visible;
            Grid.SetRow(Bar, 1); Grid.SetColumn(Bar, 1); Grid.SetColumnSpan(Bar, 1);
            Bar.VerticalAlignment = VerticalAlignment.Stretch; Bar.Background = (Brush)FindResource("Bg2Brush");
            BarRow.Height = GridLength.Auto;
            Nav.Visibility = Visibility.Visible; NavCol.Width = new GridLength(230); MetaRow.Height = GridLength.Auto;
            // A window that was minimized before fullscreen comes back as Normal.
            WindowStyle = prevStyle; ResizeMode = prevResize; WindowState = prevState == WindowState.Minimized ? WindowState.Normal : prevState;
        }
        UpdateVideoVisibility();
    }

    // ---------------- keyboard / wheel / drop ----------------
    void Win_Key(object s, KeyEventArgs e)
    {
        // Shortcuts are ignored while typing in a text box.
        if (Keyboard.FocusedElement is TextBox) return;
        bool handled = true;
        switch (e.Key)
        {
            case Key.Space: ctl.Toggle(); break;
            case Key.Left: ctl.SeekBy(-S.SeekStep); Osd("−" + S.SeekStep + "s"); break;
            case Key.Right: ctl.SeekBy(S.SeekStep); Osd("+" + S.SeekStep + "s"); break;
            case Key.Up: SetVol(VolSlider.Value + 0.05); break;
            case Key.Down: SetVol(VolSlider.Value - 0.05); break;
            case Key.N: ctl.Next(); break;
            // P leaves pop-up mode when it is active; otherwise it plays the previous track.
            case Key.P: if (pip) TogglePip(); else ctl.Prev(); break;
            case Key.F: ToggleFullscreen(); break;
            // Escape is marked handled only in fullscreen, so otherwise it passes on.
            case Key.Escape: if (fullscreen) ToggleFullscreen(); else handled = false; break;
            // These click handlers do not read their event arguments, so null is passed.
            case Key.M: Mute_Click(this, null!); break;
            // The brackets step speed by 0.25; SetSpeed clamps the result.
            case Key.OemOpenBrackets: SetSpeed(Fx.Speed - 0.25); break;
            case Key.OemCloseBrackets: SetSpeed(Fx.Speed + 0.25); break;
            case Key.S: Screenshot(); break;
            case Key.L: Repeat_Click(this, null!); break;
            case Key.H: Shuffle_Click(this, null!); break;
            // J and K move audio sync by 50 ms and copy the value into the settings object.
            case Key.J: engine.AudioSyncMs -= 50; Osd("Audio sync " + engine.AudioSyncMs + " ms"); S.AudioSyncMs = (int)engine.AudioSyncMs; break;
            case Key.K: engine.AudioSyncMs += 50; Osd("Audio sync " + engine.AudioSyncMs + " ms"); S.AudioSyncMs = (int)engine.AudioSyncMs; break;
            // Counts only when Control is the sole modifier held.
            case Key.O: if (Keyboard.Modifiers == ModifierKeys.Control) OpenFiles_Click(this, null!); else handled = false; break;
            default: handled = false; break;
        }
        if (handled) e.Handled = true;
    }
    void Win_Wheel(object s, MouseWheelEventArgs e)
    {
        // The wheel changes volume by 5 % only over the stage on the Now page.
        if (currentView == "now" && Stage.IsMouseOver) { SetVol(VolSlider.Value + (e.Delta > 0 ? 0.05 : -0.05)); e.Handled = true; }
    }
    void Win_Drop(object s, DragEventArgs e)
    {
        DropHint.Visibility = Visibility.Collapsed;
        // Internal queue drags are ignored; dropped files are queued and the first one plays.
        if (e.Data.GetDataPresent("midavan-item")) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) ctl.AddFiles(files, playFirst: true);
    }

    // ---------------- open / photo / png ----------------
    void OpenFiles_Click(object s, RoutedEventArgs e)
    {
        // Each known extension x becomes the pattern "*" + x, all joined with ';' into one filter,
        // with an all-files fallback.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Title = "Open music or video",
            Filter = "Media files|" + string.Join(";", MediaItem.AudioExt.Concat(MediaItem.VideoExt).Concat(MediaItem.SubExt).Concat(MediaItem.ImgExt).Select(x => "*" + x)) + "|All files|*.*"
        };
        if (dlg.ShowDialog(this) == true) ctl.AddFiles(dlg.FileNames, playFirst: true);
    }
    void OpenFolder_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder with music or videos" };
        // The chosen folder is passed as a single entry to AddFiles.
        if (dlg.ShowDialog(this) == true) ctl.AddFiles(new[] { dlg.FolderName }, playFirst: true);
    }
    void LoadSubtitleDialog()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Load subtitle",
            Filter = "Subtitles|" + string.Join(";", MediaItem.SubExt.Select(x => "*" + x))
        };
        if (dlg.ShowDialog(this) == true) ctl.LoadSubtitle(dlg.FileName);
    }
    void SetPhoto_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a photo",
            Filter = "Images|" + string.Join(";", MediaItem.ImgExt.Select(x => "*" + x))
        };
        if (dlg.ShowDialog(this) == true) ctl.SetPhoto(dlg.FileName);
    }

    void Screenshot()
    {
        var frame = engine.Frame;
        // Works only while the current item is a video and a frame exists.
        if (frame == null || ctl.Current?.IsVideoItem != true) { Toast_Show("Screenshot works while a video is showing"); return; }
        try
        {
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "IxviNix");
            Directory.CreateDirectory(folder);
            // Files go into a subfolder of Pictures, named with a yyyyMMdd_HHmmss timestamp.
            string path = System.IO.Path.Combine(folder, "Midavan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
            var enc = new PngBitmapEncoder();
            // The frame encoded to PNG is the engine's current video frame.
            enc.Frames.Add(BitmapFrame.Create(frame));
            using var f = File.Create(path);
            enc.Save(f);
            Toast_Show("Screenshot saved in Pictures\\IxviNix");
        }
        catch { Toast_Show("Could not save screenshot"); }
    }

    // ---------------- OSD & toast ----------------
    void Osd(string text)
    {
        // Fades in over 120 ms and restarts the timer, so the message hides 1.3 s after the latest
        // call.
        OsdText.Text = text;
        Fade(OsdBox, 1, 120);
        osdTimer.Stop(); osdTimer.Start();
    }
    /// <summary>
    /// A new animation on Opacity replaces any fade still running on the element.
    /// </summary>
    static void Fade(UIElement el, double to, int ms = 300)
        => el.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)));
    void Toast_Show(string text)
    {
        // Shows the text and restarts the timer, so the toast hides 2.6 s after the latest call.
        ToastText.Text = text;
        Toast.Visibility = Visibility.Visible;
        toastTimer.Stop(); toastTimer.Start();
    }

    // ---------------- close ----------------
    void Win_Closing(object? s, CancelEventArgs e)
    {
        try
        {
            // Saves position, queue positions, settings and effects, then disposes the engine. Any
            // error is logged, and shutdown is requested either way.
            ctl.SavePosition();
            ctl.Pos.Save();
            // Fullscreen also uses the maximized state, so it is not saved as maximized.
            S.Maximized = WindowState == WindowState.Maximized && !fullscreen;
            // Size is stored only in the normal state, so maximized or minimized bounds never
            // replace the saved size.
            if (WindowState == WindowState.Normal) { S.WinW = Width; S.WinH = Height; }
            ctl.SaveSettings();
            Storage.Save("fx.json", Fx);
            engine.Dispose();
        }
        catch (Exception ex) { Storage.Log("Close: " + ex); }
        Application.Current.Shutdown();
    }
}
