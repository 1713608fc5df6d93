/*
 * Builds the window's code-made pages (audio effects, themes and More) from a small set of shared
 * builders for cards, sliders, switches, pill rows and buttons, and also holds the pop-up, rotate
 * and tile-sizing helpers. Controls given a getter register a refresher in fxRefreshers. RefreshFx
 * runs those refreshers with updatingUi raised, so stored values can be pushed back into controls
 * without the change handlers treating them as user edits. Effect edits write into Fx and then
 * reach playback through FxChanged, which calls ctl.ApplyFx. Each Build method clears its host
 * panel before filling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IxviNix.Core;
using IxviNix.Services;
using IxviNix.Views;

namespace IxviNix;

public partial class MainWindow
{
    // ---------- shared builders ----------
    Border MakeCard(string title, out StackPanel body, UIElement? headRight = null)
    {
        // The body panel goes back to the caller through the out parameter, so the caller fills
        // the card after it is returned. Inside the card it sits under the header row.
        body = new StackPanel();
        var inner = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        // In a DockPanel the last child fills the leftover space, so the right-hand control is
        // docked and added before the title. The title then gets whatever width that control
        // leaves.
        if (headRight != null) { DockPanel.SetDock(headRight, Dock.Right); head.Children.Add(headRight); }
        head.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        inner.Children.Add(head);
        inner.Children.Add(body);
        var card = new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(20, 18, 20, 18), CornerRadius = new CornerRadius(18) };
        card.Child = inner;
        return card;
    }

    /// <summary>
    /// Puts the cards into a WrapPanel and keeps them all the same width, so they fill the parent
    /// in whole columns. Each card gets a 16-pixel right and bottom margin, and Fit counts one
    /// column as 300 pixels of card plus that gap.
    /// </summary>
    WrapPanel CardGrid(params Border[] cards)
    {
        var wp = new WrapPanel();
        foreach (var c in cards) { c.Margin = new Thickness(0, 0, 16, 16); wp.Children.Add(c); }
        // Widths under 200, including 0 before layout, are ignored so the cards keep their natural
        // size. Example: w = 1000 gives cols = floor(1016 / 316) = 3 and cw = floor((1000 - 48) /
        // 3) = 317.
        void Fit(double w) { if (w < 200) return; int cols = Math.Max(1, (int)Math.Floor((w + 16) / 316.0)); double cw = Math.Floor((w - cols * 16) / cols); foreach (var c in cards) c.Width = cw; }
        // The first fit waits until the panel is loaded and reads its parent's measured width. The
        // cast assumes that parent is a FrameworkElement.
        wp.Loaded += (_, _) => Fit(((FrameworkElement)wp.Parent).ActualWidth);
        // Later fits follow the window's SizeChanged rather than the panel's own. They run only
        // while the panel has a FrameworkElement parent.
        SizeChanged += (_, __) => { if (wp.Parent is FrameworkElement fe) Fit(fe.ActualWidth); };
        return wp;
    }

    /// <summary>
    /// Adds one slider row in three columns: a 120-pixel label, a star-width slider and a 64-pixel
    /// value readout. val sets both the start position and the first readout, fmt formats every
    /// later readout, and set receives user changes.
    /// </summary>
    void AddSlider(Panel host, string label, double min, double max, double val, Func<double, string> fmt, Action<double> set, double step = 0, string? key = null, Func<double>? get = null)
    {
        var row = new Grid { Margin = new Thickness(0, 7, 0, 7) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        row.Children.Add(new TextBlock { Text = label, Foreground = (Brush)FindResource("MutBrush"), FontSize = 14, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var sl = new Slider { Style = (Style)FindResource("Sld"), Minimum = min, Maximum = max, Value = val, Margin = new Thickness(8, 0, 8, 0) };
        // With a positive step the thumb snaps to multiples of step, so setters see exact values
        // such as 0.5 dB or 5 %.
        if (step > 0) { sl.TickFrequency = step; sl.IsSnapToTickEnabled = true; }
        var tb = new TextBlock { Foreground = (Brush)FindResource("AcBrush"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, FontSize = 13, Text = fmt(val) };
        Grid.SetColumn(sl, 1); Grid.SetColumn(tb, 2);
        row.Children.Add(sl); row.Children.Add(tb);
        // The readout always follows the slider. set is skipped while updatingUi is true, so a
        // refresh from stored values neither writes the settings back nor reapplies effects.
        sl.ValueChanged += (_, e) => { tb.Text = fmt(e.NewValue); if (!updatingUi) set(e.NewValue); };
        host.Children.Add(row);
        // The refresher raises updatingUi while it moves the slider, so the ValueChanged handler
        // above only updates the readout.
        if (get != null) fxRefreshers.Add(() => { updatingUi = true; sl.Value = get(); tb.Text = fmt(sl.Value); updatingUi = false; });
    }

    CheckBox AddSwitch(Panel host, string text, bool on, Action<bool> set, Func<bool>? get = null)
    {
        var cb = new CheckBox { Style = (Style)FindResource("Sw"), Content = text, IsChecked = on, Margin = new Thickness(0, 8, 0, 8) };
        // Click fires only for user toggles. The refresher that assigns IsChecked from get
        // therefore never calls set.
        cb.Click += (_, _) => set(cb.IsChecked == true);
        host.Children.Add(cb);
        if (get != null) fxRefreshers.Add(() => cb.IsChecked = get());
        return cb;
    }

    /// <summary>
    /// Builds a row of pill radio buttons that share one GroupName, so checking one unchecks the
    /// others. Each item is an (id, text) pair: isOn decides the starting check and pick receives
    /// the id on click. When keep is given, each (id, button) pair is appended so the caller can
    /// re-check the pills later, as the FX speed pills are.
    /// </summary>
    WrapPanel Pills(string group, IEnumerable<(string id, string txt)> items, Func<string, bool> isOn, Action<string> pick, List<(string, RadioButton)>? keep = null)
    {
        var wp = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        foreach (var (id, txt) in items)
        {
            var rb = new RadioButton { Style = (Style)FindResource("Pill"), Content = txt, GroupName = group, IsChecked = isOn(id) };
            // Click, not Checked, so setting IsChecked from code does not call pick.
            rb.Click += (_, _) => pick(id);
            wp.Children.Add(rb);
            keep?.Add((id, rb));
        }
        return wp;
    }

    Button Btn(string text, Action a, string? icon = null)
    {
        // Without an icon the plain string is the content. With one, a horizontal panel holds a
        // 17-pixel icon followed by the text.
        object content = text;
        if (icon != null)
        {
            var c = new StackPanel { Orientation = Orientation.Horizontal };
            c.Children.Add(new Icon { Kind = icon, Width = 17, Height = 17 });
            c.Children.Add(new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0) });
            content = c;
        }
        var b = new Button { Style = (Style)FindResource("Btn"), Content = content, Margin = new Thickness(0, 0, 8, 8) };
        b.Click += (_, _) => a();
        return b;
    }

    // ---------------- FX page ----------------
    Button presetBtn = null!;
    /// <summary>
    /// Filled by Pills when the speed card is built and read by the refresher that re-checks the
    /// pill matching Fx.Speed. It is cleared before each fill.
    /// </summary>
    List<(string, RadioButton)> speedPills = new();

    /// <summary>
    /// Common exit for effect edits. It pushes the current Fx to playback, except while updatingUi
    /// marks a refresh from stored values.
    /// </summary>
    void FxChanged() { if (updatingUi) return; ctl.ApplyFx(); }

    /// <summary>
    /// Raises updatingUi and runs every registered refresher, so controls pick up the current Fx
    /// and settings values. Callers apply effects themselves afterwards, as Reset and ApplyPreset
    /// do.
    /// </summary>
    void RefreshFx()
    {
        updatingUi = true;
        foreach (var f in fxRefreshers) f();
        updatingUi = false;
    }

    /// <summary>
    /// Lays out a header with the master switch and Reset, then the ten-band equalizer card with
    /// its preset picker, then a grid of Tone, Space, Speed and Extras cards. Each control that
    /// mirrors an Fx value registers a refresher.
    /// </summary>
    void BuildFxPage()
    {
        var host = FxPanel;
        host.Children.Clear();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(right, Dock.Right);
        var sw = new CheckBox { Style = (Style)FindResource("Sw"), Content = "Effects on", IsChecked = Fx.On, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        // The master switch stores Fx.On, applies effects through FxChanged and shows the new
        // state in the on-screen message.
        sw.Click += (_, _) => { Fx.On = sw.IsChecked == true; FxChanged(); Osd(Fx.On ? "Effects on" : "Effects off"); };
        fxRefreshers.Add(() => sw.IsChecked = Fx.On);
        var reset = new Button { Style = (Style)FindResource("Btn"), Content = "Reset", Margin = new Thickness(0) };
        reset.Click += (_, _) =>
        {
            // Bass, Treble and Boost take the defaults of a fresh FxSettings. The other fields are
            // reset to literal values here, with a new all-zero ten-band Eq array and the Flat
            // preset name.
            var d = new FxSettings();
            Fx.Eq = new double[10]; Fx.Preset = "Flat"; Fx.Bass = d.Bass; Fx.Treble = d.Treble; Fx.Boost = d.Boost;
            Fx.Balance = 0; Fx.Reverb = 0; Fx.Echo = 0; Fx.Width = 100; Fx.EightD = 0; Fx.Speed = 1; Fx.Pitch = true;
            Fx.Karaoke = false; Fx.Loud = false; Fx.Mono = false;
            // Controls are refreshed before effects are applied. OnStateChanged follows so the
            // bar's speed label shows the restored 1x.
            RefreshFx(); ctl.ApplyFx(); OnStateChanged(); Osd("Effects reset");
        };
        right.Children.Add(sw); right.Children.Add(reset);
        head.Children.Add(right);
        head.Children.Add(new TextBlock { Text = "Audio effects", Style = (Style)FindResource("H1") });
        host.Children.Add(head);

        // preset picker
        presetBtn = new Button { Style = (Style)FindResource("Btn"), Width = 250, HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0) };
        // Rebuilds the picker's content as a Grid holding the preset name on the left and a
        // chevron on the right. It runs at build time, on band edits and from each band refresher,
        // so the label follows Fx.Preset.
        void PresetLabel() { var g = new Grid(); g.Children.Add(new TextBlock { Text = Fx.Preset, HorizontalAlignment = HorizontalAlignment.Left }); g.Children.Add(new TextBlock { Text = "⌄", HorizontalAlignment = HorizontalAlignment.Right, FontWeight = FontWeights.Bold }); presetBtn.Content = g; }
        PresetLabel();
        presetBtn.Click += (_, _) =>
        {
            // One menu entry per preset key, in Presets.All order. The entry equal to Fx.Preset is
            // marked checked, and choosing an entry calls ApplyPreset with its name.
            var items = Presets.All.Keys.Select(n => (n, n == Fx.Preset, (Action)(() => ApplyPreset(n)))).ToList();
            ShowMenu(presetBtn, "Equalizer preset", items);
        };
        var eqCard = MakeCard("Equalizer", out var eqBody, presetBtn);
        eqCard.Margin = new Thickness(0, 0, 0, 16);
        // One row of ten equal columns, 230 pixels tall, one column per band.
        var bars = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 10, Height = 230 };
        for (int b = 0; b < 10; b++)
        {
            // The for variable is shared by all closures made in the loop, so each band copies it
            // to get handlers bound to their own index.
            int i = b;
            var col = new Grid { Margin = new Thickness(2, 0, 2, 0) };
            col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            col.RowDefinitions.Add(new RowDefinition());
            col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // "+0;-0;0" gives positive values a plus sign and shows zero unsigned: 3 becomes "+3",
            // -4 stays "-4" and 0 is "0".
            var val = new TextBlock { Text = Fx.Eq[i].ToString("+0;-0;0"), Foreground = (Brush)FindResource("AcBrush"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
            var sl = new Slider { Style = (Style)FindResource("EqSld"), Minimum = -12, Maximum = 12, Value = Fx.Eq[i], HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 8) };
            // The readout shows whole decibels, but the stored gain is rounded to half steps: 3.3
            // stores 3.5 and shows "+3". A user edit also switches the preset name to Custom and
            // relabels the picker before effects are applied.
            sl.ValueChanged += (_, e) => { val.Text = Math.Round(e.NewValue).ToString("+0;-0;0"); if (updatingUi) return; Fx.Eq[i] = Math.Round(e.NewValue * 2) / 2; Fx.Preset = "Custom"; PresetLabel(); FxChanged(); };
            // A double-click returns the band to 0 through the normal ValueChanged path, so it
            // also marks the preset Custom.
            sl.MouseDoubleClick += (_, _) => sl.Value = 0;
            var lab = new TextBlock { Text = FxSettings.BandLabels[i], Style = (Style)FindResource("Muted"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetRow(val, 0); Grid.SetRow(sl, 1); Grid.SetRow(lab, 2);
            col.Children.Add(val); col.Children.Add(sl); col.Children.Add(lab);
            bars.Children.Add(col);
            // This refresher depends on updatingUi being set, so that moving the slider does not
            // rewrite Fx.Eq or mark the preset Custom. It also relabels the picker, so the preset
            // name follows ApplyPreset and Reset.
            fxRefreshers.Add(() => { sl.Value = Fx.Eq[i]; val.Text = Math.Round(Fx.Eq[i]).ToString("+0;-0;0"); PresetLabel(); });
        }
        eqBody.Children.Add(bars);
        host.Children.Add(eqCard);

        // tone + space cards, side by side
        var toneCard = MakeCard("Tone", out var tone);
        // "0.#" prints one decimal only when needed: 4.5 shows "4.5" and 6 shows "6". Every tone
        // and space slider writes its Fx field and reapplies effects through FxChanged.
        AddSlider(tone, "Bass boost", -12, 18, Fx.Bass, v => v.ToString("0.#"), v => { Fx.Bass = v; FxChanged(); }, 0.5, get: () => Fx.Bass);
        AddSlider(tone, "Treble", -12, 15, Fx.Treble, v => v.ToString("0.#"), v => { Fx.Treble = v; FxChanged(); }, 0.5, get: () => Fx.Treble);
        AddSlider(tone, "Volume boost", 0, 400, Fx.Boost, v => Math.Round(v) + "%", v => { Fx.Boost = v; FxChanged(); }, 5, get: () => Fx.Boost);
        // Within ±0.03 the readout shows "C", otherwise the side and a percentage: -0.25 shows "L
        // 25". Stored values under 0.04 in size become exactly 0, so a near-centre position counts
        // as centred.
        AddSlider(tone, "Balance L/R", -1, 1, Fx.Balance, v => Math.Abs(v) < 0.03 ? "C" : (v < 0 ? "L " : "R ") + Math.Round(Math.Abs(v) * 100), v => { Fx.Balance = Math.Abs(v) < 0.04 ? 0 : v; FxChanged(); }, 0.05, get: () => Fx.Balance);
        var spaceCard = MakeCard("Space", out var sp);
        AddSlider(sp, "Reverb (hall)", 0, 100, Fx.Reverb, v => Math.Round(v) + "%", v => { Fx.Reverb = v; FxChanged(); }, 1, get: () => Fx.Reverb);
        AddSlider(sp, "Echo", 0, 100, Fx.Echo, v => Math.Round(v) + "%", v => { Fx.Echo = v; FxChanged(); }, 1, get: () => Fx.Echo);
        AddSlider(sp, "Stereo width", 0, 200, Fx.Width, v => Math.Round(v) + "%", v => { Fx.Width = v; FxChanged(); }, 1, get: () => Fx.Width);
        AddSlider(sp, "8D rotate speed", 0, 100, Fx.EightD, v => Math.Round(v) + "", v => { Fx.EightD = v; FxChanged(); }, 1, get: () => Fx.EightD);
        var speedCard = MakeCard("Speed", out var sc);
        // Speed is rounded to two decimals and applied directly. OnStateChanged then updates the
        // speed text on the transport bar.
        AddSlider(sc, "Playback speed", 0.25, 3, Fx.Speed, v => v.ToString("0.00") + "x", v => { Fx.Speed = Math.Round(v, 2); ctl.ApplyFx(); OnStateChanged(); }, 0.05, get: () => Fx.Speed);

        speedPills.Clear();
        // Pill ids are the speeds formatted with "0.##" (0.25 gives "0.25", 1.0 gives "1", 2.5
        // gives "2.5"). The same ids are parsed back both to find the pill within 0.01 of Fx.Speed
        // and to pass to SetSpeed.
        sc.Children.Add(Pills("fxspeed", new[] { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0 }.Select(x => (x.ToString("0.##"), x.ToString("0.##") + "x")), id => Math.Abs(Fx.Speed - double.Parse(id)) < 0.01, id => SetSpeed(double.Parse(id)), speedPills));
        // Re-checks the pill closest to Fx.Speed. A slider speed between the pill values, such as
        // 1.1, leaves no pill matching.
        fxRefreshers.Add(() => { foreach (var (id, rb) in speedPills) rb.IsChecked = Math.Abs(Fx.Speed - double.Parse(id)) < 0.01; });
        AddSwitch(sc, "Keep voice pitch (no chipmunk)", Fx.Pitch, v => { Fx.Pitch = v; FxChanged(); }, get: () => Fx.Pitch);
        var extraCard = MakeCard("Extras", out var ex);
        AddSwitch(ex, "Karaoke (remove vocals)", Fx.Karaoke, v => { Fx.Karaoke = v; FxChanged(); }, get: () => Fx.Karaoke);
        AddSwitch(ex, "Loudness / night mode (compressor)", Fx.Loud, v => { Fx.Loud = v; FxChanged(); }, get: () => Fx.Loud);
        AddSwitch(ex, "Mono", Fx.Mono, v => { Fx.Mono = v; FxChanged(); }, get: () => Fx.Mono);

        // All four cards share one CardGrid so they reflow into columns together. The empty
        // 20-pixel Border that follows only adds bottom spacing.
        host.Children.Add(CardGrid(toneCard, spaceCard, speedCard, extraCard));
        host.Children.Add(new Border { Height = 20 });
    }

    void ApplyPreset(string name)
    {
        // Unknown names are ignored. The ten gains are copied into the existing Fx.Eq array rather
        // than replacing it, so the preset array needs at least ten entries.
        if (!Presets.All.TryGetValue(name, out var v)) return;
        Fx.Preset = name;
        for (int i = 0; i < 10; i++) Fx.Eq[i] = v[i];
        // Fx.Preset is set before the refresh so the band refreshers relabel the picker with the
        // new name. Effects are applied after the controls are updated.
        RefreshFx(); ctl.ApplyFx(); Osd("Equalizer: " + name);
    }

    // ---------------- Themes page ----------------
    void BuildThemesPage()
    {
        // Adds one clickable card per theme in Theme.All, numbered from 1, then builds the
        // visualizer mode pills. Each card's Tag holds the theme id so MarkThemes can outline the
        // active one.
        ThemeGrid.Children.Clear();
        int n = 0;
        static Color C(string hex) => Theme.C(hex);
        foreach (var t in Theme.All)
        {
            n++;
            string id = t.Id;
            var ac = C(t.Ac);
            // The card background is the theme's own Bg colour, so light themes get dark name text
            // and the others get white.
            var nameColor = t.Light ? new SolidColorBrush(C("#111111")) : Brushes.White;
            // The thumbnail is the accent colour at alpha 34 of 255, a faint tint behind the
            // accent-coloured circle and triangle.
            var thumb = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(34, ac.R, ac.G, ac.B)),
                Height = 96
            };
            // circle + triangle
            var gr = new Grid { Width = 46, Height = 46, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            gr.Children.Add(new Ellipse { Stroke = new SolidColorBrush(ac), StrokeThickness = 3.5 });
            // Stretch.None keeps the path at its literal coordinates: a triangle centred inside
            // the 46-pixel circle.
            gr.Children.Add(new Path { Fill = new SolidColorBrush(ac), Data = Geometry.Parse("M 17,13 L 17,33 L 34,23 Z"), Stretch = Stretch.None });
            thumb.Child = gr;
            // swatch
            var sw = new Grid { Height = 4, Margin = new Thickness(0, 9, 0, 0) };
            // The swatch is a dimmed accent track at alpha 68 with a fixed 100-pixel full-accent
            // bar on its left.
            sw.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(Color.FromArgb(68, ac.R, ac.G, ac.B)) });
            sw.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(ac), HorizontalAlignment = HorizontalAlignment.Left, Width = 100 });

            var stack = new StackPanel();
            stack.Children.Add(thumb);
            stack.Children.Add(new TextBlock { Text = n + ". " + t.Name, Foreground = nameColor, FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 9, 0, 0) });
            stack.Children.Add(sw);
            var card = new Border
            {
                Width = 200, Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(12),
                CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
                Child = stack, Tag = id,
                Background = new SolidColorBrush(C(t.Bg))
            };
            // A click anywhere on the card applies the theme, stores and saves its id in the
            // settings, moves the outline and shows a toast.
            card.MouseLeftButtonUp += (_, __) =>
            {
                Theme.Apply(id);
                S.Theme = id; ctl.SaveSettings();
                MarkThemes();
                Toast_Show("Theme: " + t.Name);
            };
            ThemeGrid.Children.Add(card);
        }
        // Card widths are refitted every time the grid changes size.
        ThemeGrid.SizeChanged += (_, __) => FitThemeCards();
        MarkThemes();

        VizPills.Children.Clear();
        var modes = new[] { ("bars", "Bars"), ("mirror", "Mirror bars"), ("wave", "Wave"), ("circle", "Circle"), ("off", "Off") };
        foreach (var (id, txt) in modes)
        {
            // IsChecked is set before the Checked handler is attached, so building the pills does
            // not fire it. Viz.Mode is set separately below for that reason.
            var rb = new RadioButton { Style = (Style)FindResource("Pill"), Content = txt, GroupName = "viz", IsChecked = S.Viz == id, Tag = id };
            // Checked also fires for changes made from code. It stores the mode, applies it to the
            // visualizer, saves settings and redraws.
            rb.Checked += (_, _) => { S.Viz = id; Viz.Mode = id; ctl.SaveSettings(); Viz.Redraw(); };
            VizPills.Children.Add(rb);
        }
        Viz.Mode = S.Viz;

        // Re-marks the cards whenever the theme changes. The outline brush is looked up from the
        // new theme's resources.
        Theme.Changed += () => { MarkThemes(); };
    }
    void MarkThemes()
    {
        // Only the card whose Tag equals the current theme id gets the accent border; the rest go
        // transparent.
        foreach (var card in ThemeGrid.Children.OfType<Border>())
            card.BorderBrush = (string)card.Tag == Theme.Current.Id ? (Brush)FindResource("AcBrush") : Brushes.Transparent;
    }

    // ---------------- Pop-up (PiP) ----------------
    bool pip;
    /// <summary>
    /// Window size and state saved when pop-up mode is entered and restored when it is left.
    /// </summary>
    double pipW, pipH;
    WindowState pipState;

    /// <summary>
    /// Entering leaves fullscreen first, records state and size, switches to the Now page, hides
    /// the navigation and metadata row, and pins a 520×400 window on top. Leaving shows them again
    /// with the same 230-pixel nav width that ToggleFullscreen uses and restores the saved size and
    /// state.
    /// </summary>
    void TogglePip()
    {
        if (!pip)
        {
            if (fullscreen) ToggleFullscreen();
            pip = true;
            pipState = WindowState; pipW = Width; pipH = Height;
            // Width and Height set while maximized only change the restore bounds, so the window
            // goes to Normal before it is resized.
            WindowState = WindowState.Normal;
            GoNow();
            NavCol.Width = new GridLength(0); Nav.Visibility = Visibility.Collapsed; MetaRow.Height = new GridLength(0);
            Topmost = true;
            Width = 520; Height = 400;
            Toast_Show("Pop-up mode – press P or the button in More to go back");
        }
        else
        {
            pip = false; Topmost = false;
            NavCol.Width = new GridLength(230); Nav.Visibility = Visibility.Visible; MetaRow.Height = GridLength.Auto;
            Width = pipW; Height = pipH;
            WindowState = pipState;
        }
    }

    /// <summary>
    /// Current rotation of the video image in degrees.
    /// </summary>
    double rot;
    void RotateVideo()
    {
        // Steps through 0, 90, 180 and 270 degrees: 270 + 90 = 360, which wraps to 0.
        rot = (rot + 90) % 360;
        // LayoutTransform, unlike RenderTransform, makes layout reserve the rotated bounds, so a
        // quarter turn lays out a landscape frame as portrait.
        VideoImg.LayoutTransform = new RotateTransform(rot);
        Osd("Rotate " + rot + "°");
    }

    // ---------------- More page ----------------
    Dictionary<string, TextBlock>? moreInfo;

    /// <summary>
    /// Builds the More page as one CardGrid of sleep timer, A-B repeat, video, playback, sound
    /// output, shortcuts and about cards. Most settings are written to S and saved right away.
    /// </summary>
    void BuildMorePage()
    {
        var host = MorePanel;
        host.Children.Clear();
        // moreInfo holds the sleep and A-B status texts that OnStateChanged fills. It stays null
        // until this page is built, which OnStateChanged checks for.
        moreInfo = new Dictionary<string, TextBlock>();
        host.Children.Add(new TextBlock { Text = "More", Style = (Style)FindResource("H1"), Margin = new Thickness(0, 0, 0, 16) });

        // sleep timer
        var sleepCard = MakeCard("Sleep timer", out var slb);
        // The ids are minute counts or "eot" and are passed to ctl.SetSleep as strings. Only "Off"
        // starts checked, and no keep list is given, so these pills are never re-checked from
        // code.
        slb.Children.Add(Pills("sleep", new[] { ("Off", "Off"), ("15", "15 min"), ("30", "30 min"), ("45", "45 min"), ("60", "1 hour"), ("90", "1.5 hour"), ("eot", "End of track") }, id => id == "Off", id => ctl.SetSleep(id)));
        var sleepInfo = new TextBlock { Style = (Style)FindResource("Muted"), Text = "Off" };
        moreInfo["sleep"] = sleepInfo;
        slb.Children.Add(sleepInfo);

        // AB repeat
        var abCard = MakeCard("A-B repeat", out var abb);
        var abRow = new WrapPanel();
        // The buttons only call the controller. OnStateChanged fills the status text below from
        // ctl.AbA and ctl.AbB, and RedrawAb draws the marks on the seek bar.
        abRow.Children.Add(Btn("Set A", () => ctl.SetA()));
        abRow.Children.Add(Btn("Set B", () => ctl.SetB()));
        abRow.Children.Add(Btn("Clear", () => ctl.ClearAB()));
        abb.Children.Add(abRow);
        var abInfo = new TextBlock { Style = (Style)FindResource("Muted"), Text = "Off" };
        moreInfo["ab"] = abInfo;
        abb.Children.Add(abInfo);

        // Video
        var vidCard = MakeCard("Video", out var vb);
        // Sets VideoImg.Stretch directly: fit is Uniform (letterboxed), fill is UniformToFill
        // (cropped) and stretch is Fill (distorted). The choice is not saved, and Fit starts
        // checked.
        vb.Children.Add(Pills("aspect", new[] { ("fit", "Fit"), ("fill", "Fill / crop"), ("stretch", "Stretch") }, id => id == "fit", id => VideoImg.Stretch = id == "fit" ? Stretch.Uniform : id == "fill" ? Stretch.UniformToFill : Stretch.Fill));
        var vrow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        vrow.Children.Add(Btn("Load subtitle", LoadSubtitleDialog, "cc"));
        vrow.Children.Add(Btn("Screenshot", Screenshot, "camera"));
        vrow.Children.Add(Btn("Pop-up (PiP)", TogglePip));
        vrow.Children.Add(Btn("Rotate", RotateVideo));
        vb.Children.Add(vrow);
        // The delay is set in seconds and converted to milliseconds for the engine: 1.5 becomes
        // 1500. These sliders have no getter, so RefreshFx does not touch them.
        AddSlider(vb, "Subtitle delay (s)", -10, 10, S.SubDelay, v => v.ToString("0.0"), v => { S.SubDelay = v; engine.SubDelayMs = (long)(v * 1000); ctl.SaveSettings(); }, 0.1);
        // Only saved here. The engine gets a line count derived from SubSize only when the
        // constructor creates it.
        AddSlider(vb, "Subtitle size", 14, 48, S.SubSize, v => Math.Round(v) + "px", v => { S.SubSize = (int)Math.Round(v); ctl.SaveSettings(); }, 1);
        AddSlider(vb, "Audio sync", -500, 500, S.AudioSyncMs, v => Math.Round(v) + " ms", v => { S.AudioSyncMs = (int)Math.Round(v); engine.AudioSyncMs = S.AudioSyncMs; ctl.SaveSettings(); }, 10);
        // Pushes the saved sync value into the engine while the page is built.
        engine.AudioSyncMs = S.AudioSyncMs;

        var playbackCard = MakeCard("Playback", out var pb);
        AddSwitch(pb, "Resume from last position", S.Resume, v => { S.Resume = v; ctl.SaveSettings(); });
        AddSwitch(pb, "Auto play next", S.AutoNext, v => { S.AutoNext = v; ctl.SaveSettings(); });
        AddSwitch(pb, "Louder video sound (auto boost)", S.VBoost, v => { S.VBoost = v; ctl.ApplyFx(); ctl.SaveSettings(); });
        // The step runs from 5 to 60 seconds in fives. It also relabels the back and forward
        // buttons right away.
        AddSlider(pb, "Seek step (s)", 5, 60, S.SeekStep, v => Math.Round(v) + "", v => { S.SeekStep = (int)Math.Round(v); ctl.SaveSettings(); BackTxt.Text = FwdTxt.Text = S.SeekStep.ToString(); }, 5);

        var aoutCard = MakeCard("Sound output", out var ao);
        // Only saved here. The engine reads S.AudioOut when the constructor creates it, which is
        // why the toast asks for a restart.
        ao.Children.Add(Pills("aout", new[] { ("wasapi", "Standard (WASAPI)"), ("waveout", "Compatibility (WaveOut)") }, id => S.AudioOut == id, id => { S.AudioOut = id; ctl.SaveSettings(); Toast_Show("Restart IxviNix to use this sound output"); }));
        ao.Children.Add(new TextBlock { Text = "If you hear crackling, choose Compatibility and restart the player.", Style = (Style)FindResource("Muted") });

        var keyCard = MakeCard("Keyboard shortcuts", out var kb);
        kb.Children.Add(new TextBlock { Style = (Style)FindResource("Muted"), Text = "Space play/pause · ←/→ seek · ↑/↓ volume · N next · P previous · F fullscreen · M mute · [ ] speed · S screenshot · L loop · H shuffle · J/K audio sync · Ctrl+O open" });

        var aboutCard = MakeCard("About", out var abBody);
        abBody.Children.Add(new TextBlock { Style = (Style)FindResource("Muted"), Text = "IxviNix 2.1.1 · Black theme media player with VLC engine, equalizer, effects, album art and 10 themes. By Sam Ortega." });
        // Shows the folder that Storage writes settings and the log to.
        abBody.Children.Add(new TextBlock { Text = "Settings & log: " + Storage.Dir, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutBrush"), FontSize = 11 });

        host.Children.Add(CardGrid(sleepCard, abCard, vidCard, playbackCard, aoutCard, keyCard, aboutCard));
        host.Children.Add(new Border { Height = 20 });
    }

    // ---------------- tile sizing ----------------
    void FitThemeCards()
    {
        // Same column math as CardGrid, but with 14-pixel gaps and 170-pixel cards. Example: w =
        // 800 gives cols = floor(814 / 184) = 4 and cw = floor((800 - 56) / 4) = 186.
        double w = ThemeGrid.ActualWidth;
        if (w < 200) return;
        int cols = Math.Max(1, (int)Math.Floor((w + 14) / 184.0));
        double cw = Math.Floor((w - cols * 14) / cols);
        foreach (var c in ThemeGrid.Children.OfType<Border>()) c.Width = cw;
    }

    /// <summary>
    /// Publishes a tile width and an art height as application resources under wKey and hKey, so
    /// anything that looks those keys up resizes with the list. ratio sets the art height from the
    /// width less 16. Example: ActualWidth 1000 and min 190 give w = 978, cols = floor(978 / 204) =
    /// 4, width floor(230.5 + 14) - 14 = 230, and at ratio 1 a height of 214.
    /// </summary>
    internal static void FitList(ListBox lb, double min, string wKey, string hKey, double ratio)
    {
        // 22 pixels are taken off the list's width before the columns are worked out, and widths
        // under 100 leave the resources unchanged.
        double w = lb.ActualWidth - 22;
        if (w < 100) return;
        int cols = Math.Max(1, (int)Math.Floor(w / (min + 14)));
        double cw = Math.Floor((w - cols * 14) / cols + 14) - 14;
        Application.Current.Resources[wKey] = cw;
        Application.Current.Resources[hKey] = Math.Round((cw - 16) * ratio);
    }
}
