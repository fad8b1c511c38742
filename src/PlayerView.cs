/*
 * Lays a YouTube-style control layer over a VLC video host: a bottom bar, a live badge, a
 * buffering spinner and a centred glyph that flashes after each action, all wired to the host's
 * player. Callers give the stream list and duration, then call Play. Replay, the quality menu and
 * the mini-player restart from the selected quality URL, or from the last played URL when there is
 * no list. Three dispatcher timers do the timing: one hides the bar after 3 s without activity,
 * one delays a single click so a double click can win, and one opens the last built settings menu.
 * The volume is saved to a text file, and Dispose stops the timers, closes the mini window and
 * unhooks the window's key handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.WPF;

namespace MideTro;

/// <summary>Superpose VLC et une barre qui s'efface, façon YouTube.</summary>
public sealed class PlayerView : ContentControl, IDisposable
{
    public readonly VideoHost Video = new();
    public Button PlayButton => _play;
    public Button SettingsButton { get; }
    public Button MiniButton { get; }
    public Slider SeekBar => _seek;

    /// <summary>
    /// Holds the last volume as a plain integer. It is read once in the constructor and rewritten
    /// on every slider change.
    /// </summary>
    private static readonly string VolumeFile = Path.Combine(Site.DataDir, "volume.txt");

    /// <summary>
    /// These flags decide which controls exist. Live without DVR hides the seek bar and both jump
    /// buttons, and DVR shows the back-to-live button. Tick also formats the time text differently
    /// for each case.
    /// </summary>
    private readonly bool _live, _dvr;
    private readonly string _referer;
    /// <summary>
    /// Entries are unique by URL and never have an empty URL, as SetQualities enforces. _quality
    /// indexes into this list.
    /// </summary>
    private readonly List<Quality> _qualities = [];

    private readonly Grid _chrome = new();
    private readonly Border _bar;
    /// <summary>
    /// The value is in seconds. Maximum starts at 1 and is later set by SetDuration and by Tick.
    /// </summary>
    private readonly Slider _seek = new() { Style = (Style)Application.Current.Resources["Seek"], Minimum = 0, Maximum = 1, Margin = new(0, 0, 0, 4) };
    private readonly Slider _volume = new()
    {
        Style = (Style)Application.Current.Resources["Seek"], Minimum = 0, Maximum = 100,
        Width = 96, VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// _flash is the large centred glyph. It starts invisible and Flash fades it out after each
    /// action.
    /// </summary>
    private readonly TextBlock _time = Ui.Text(""), _flash = Ui.Text("", 44);
    private readonly Button _play, _mute;
    private readonly Button _liveBtn;
    private readonly FrameworkElement _spinner;
    private readonly Border _badge;
    /// <summary>
    /// Wake restarts this timer. On tick it hides the bar only while playing and while the pointer
    /// is not over the seek bar.
    /// </summary>
    private readonly DispatcherTimer _idle = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// A second click within these 230 ms stops the timer in OnClick, so the single-click Toggle
    /// never runs.
    /// </summary>
    private readonly DispatcherTimer _click = new() { Interval = TimeSpan.FromMilliseconds(230) };
    /// <summary>
    /// Opens Settings 180 ms after ShowSettings builds it.
    /// </summary>
    private readonly DispatcherTimer _settingsTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };

    // L'état du lecteur. Le mini-lecteur et les réglages ont besoin des mêmes valeurs.
    private string _url = "";
    /// <summary>
    /// Seconds given by SetDuration. When it is 0 or less, Tick falls back to the player's own
    /// length.
    /// </summary>
    private double _duration;
    /// <summary>
    /// The chosen speed, reapplied in the Started handler whenever it differs from 1.
    /// </summary>
    private double _speed = 1;
    /// <summary>
    /// _dragging stops Tick from moving the thumb during a drag and stops the mouse-up seek.
    /// _barShown makes Wake and Sleep animate only on a real change of state.
    /// </summary>
    private bool _dragging, _barShown = true;
    private int _quality;

    public PlayerView(bool live, bool dvr, string referer)
    {
        _live = live;
        _dvr = dvr;
        _referer = referer;
        Content = Video;

        var p = Video.Player;

        _badge = new Border
        {
            Background = Ui.Res("Red"), CornerRadius = new(7), Padding = new(9, 3, 9, 3),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new(14),
            Child = Ui.Text("● EN DIRECT", 11.5, bold: true),
            Visibility = live ? Visibility.Visible : Visibility.Collapsed,
        };

        _spinner = Spinner();
        _flash.HorizontalAlignment = HorizontalAlignment.Center;
        _flash.VerticalAlignment = VerticalAlignment.Center;
        _flash.IsHitTestVisible = false;
        _flash.Opacity = 0;

        _play = Icon("⏸", Toggle, "Lecture ou pause (Espace)");
        _mute = Icon("🔊", ToggleMute, "Couper le son (M)");
        _liveBtn = Ui.Btn("Revenir au direct", GoLive, "BtnChip", new(8, 0, 0, 0));
        _liveBtn.Visibility = dvr ? Visibility.Visible : Visibility.Collapsed;

        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(_play);
        // En direct sans DVR, « reculer » n'a pas de sens ; avec un DVR, c'est l'inverse.
        if (!live || dvr)
        {
            left.Children.Add(Icon("↺ 10", () => Jump(-10), "Reculer de 10 s (flèche gauche)"));
            left.Children.Add(Icon("30 ↻", () => Jump(30), "Avancer de 30 s (flèche droite)"));
        }
        left.Children.Add(_mute);
        left.Children.Add(_volume);
        _time.VerticalAlignment = VerticalAlignment.Center;
        _time.Margin = new(12, 0, 0, 0);
        left.Children.Add(_time);
        left.Children.Add(_liveBtn);

        var right = new StackPanel { Orientation = Orientation.Horizontal };
        SettingsButton = Icon("⚙", ShowSettings, "Qualité, vitesse, langue et sous-titres");
        MiniButton = Icon("⧉", ToggleMini, "Mini-lecteur par-dessus les autres fenêtres (I)");
        right.Children.Add(SettingsButton);
        right.Children.Add(MiniButton);
        right.Children.Add(Icon("⛶", () => MainWindow.Current.SetFullscreen(!MainWindow.Current.IsFull), "Plein écran (F)"));
        DockPanel.SetDock(right, Dock.Right);

        var dock = new DockPanel();
        dock.Children.Add(right);
        dock.Children.Add(left);

        // Sur le direct sans DVR, la barre de progression n'a pas de sens.
        if (live && !dvr) _seek.Visibility = Visibility.Collapsed;
        // The gradient runs at 90 degrees from almost transparent at the top to 0xE6 black at the
        // bottom, so the controls sit on the darkest part.
        _bar = new()
        {
            VerticalAlignment = VerticalAlignment.Bottom, Padding = new(14, 22, 14, 10),
            Background = new LinearGradientBrush(Color.FromArgb(0x01, 0, 0, 0), Color.FromArgb(0xE6, 0, 0, 0), 90),
            Child = Ui.Stack(_seek, dock),
        };

        _chrome.Children.Add(_badge);
        _chrome.Children.Add(_spinner);
        _chrome.Children.Add(_flash);
        _chrome.Children.Add(_bar);
        Video.Overlay.Children.Add(_chrome);

        // The seek runs only when the drag completes. SeekTo turns the slider's seconds into
        // milliseconds.
        _seek.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _dragging = true));
        _seek.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { _dragging = false; SeekTo(_seek.Value); }));
        // Ça couvre le simple clic qui ne déclenche pas de drag.
        _seek.PreviewMouseLeftButtonUp += (_, _) => { if (!_dragging) SeekTo(_seek.Value); };

        // The saved volume is applied before ValueChanged is hooked. Setting it here therefore
        // neither rewrites the file nor clears mute.
        _volume.Value = ReadVolume();
        p.Volume = (int)_volume.Value;
        // Le volume passe par le player et se retrouve d'une session à l'autre.
        _volume.ValueChanged += (_, e) =>
        {
            // Any volume change also unmutes. Errors while writing the file are swallowed, so the
            // slider keeps working without a writable data folder.
            p.Volume = (int)e.NewValue;
            p.Mute = false;
            ShowMute();
            try { File.WriteAllText(VolumeFile, ((int)e.NewValue).ToString()); } catch { }
        };

        // Each start hides the spinner, shows the pause glyph and reapplies a non-default speed.
        Video.Started += () =>
        {
            _spinner.Visibility = Visibility.Collapsed;
            _play.Content = Glyph("⏸");
            if (_speed != 1) p.SetRate((float)_speed);
        };
        // The argument is a cache percentage; any value below 100 keeps the spinner visible.
        Video.Buffering += cache => _spinner.Visibility = cache < 100 ? Visibility.Visible : Visibility.Collapsed;
        Video.Tick += Tick;

        var ov = Video.Overlay;
        ov.MouseMove += (_, _) => Wake();
        ov.MouseLeave += (_, _) => { if (p.IsPlaying) Sleep(); };
        // The wheel moves the volume 5 steps per notch, clamped to 0–100. It goes through the
        // slider, so the new value is also saved.
        ov.MouseWheel += (_, e) => _volume.Value = Math.Clamp(_volume.Value + (e.Delta > 0 ? 5 : -5), 0, 100);
        ov.MouseLeftButtonDown += OnClick;

        _idle.Tick += (_, _) => { _idle.Stop(); if (p.IsPlaying && !_seek.IsMouseOver) Sleep(); };
        _click.Tick += (_, _) => { _click.Stop(); Toggle(); };
        _settingsTimer.Tick += (_, _) => { _settingsTimer.Stop(); if (Settings is not null) Settings.IsOpen = true; };
        _idle.Start();

        // Active is the most recently built view. Dispose clears it only if it still points at
        // this instance.
        Active = this;
        // Les touches sont écoutées sur la fenêtre qui contient le lecteur.
        ov.Loaded += (_, _) =>
        {
            // Keys are taken from the hosting window, which is only reachable once the overlay is
            // in the tree.
            var window = Window.GetWindow(ov);
            if (window is not null) window.PreviewKeyDown += OnKey;
        };
    }

    public static PlayerView? Active { get; private set; }

    /// <summary>
    /// Builds an emoji-capable text block so that glyphs such as 🔊 render in colour inside buttons.
    /// </summary>
    private static object Glyph(string text) => new Emoji.Wpf.TextBlock { Text = text };

    private Button Icon(string text, Action click, string tip)
    {
        var b = Ui.Btn(text, click, "BtnIcon");
        b.ToolTip = tip;
        return b;
    }

    /// <summary>
    /// A dashed ring that turns once per second forever. It is not hit-testable, so clicks reach
    /// the overlay underneath.
    /// </summary>
    private static FrameworkElement Spinner()
    {
        var e = new System.Windows.Shapes.Ellipse
        {
            Width = 52, Height = 52, StrokeThickness = 4,
            Stroke = Ui.Res("Brand"), StrokeDashArray = [10, 6],
            RenderTransformOrigin = new(.5, .5), RenderTransform = new RotateTransform(),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        e.RenderTransform.BeginAnimation(RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        return e;
    }

    /// <summary>
    /// A missing file or a non-integer falls back to 90, and other values are clamped; for example,
    /// "150" gives 100.
    /// </summary>
    private static int ReadVolume()
    {
        // 90 seulement la première fois : à partir de là, c'est le volume que
        // l'utilisateur a choisi pour lui-même, d'une fenêtre à l'autre.
        try { return Math.Clamp(int.Parse(File.ReadAllText(VolumeFile)), 0, 100); }
        catch { return 90; }
    }

    // ---------- Chargement ----------

    public void SetQualities(IEnumerable<Quality> list, int selected = 0)
    {
        // Entries with an empty URL are dropped, and only the first entry per URL is kept. An
        // empty list still gives _quality 0, because Math.Max(0, -1) is 0; readers guard that case
        // with Count > 0.
        _qualities.Clear();
        // Les mêmes flux aux mêmes URLs : inutile d'en charger deux fois.
        _qualities.AddRange(list.Where(q => q.Url != "").DistinctBy(q => q.Url));
        _quality = Math.Clamp(selected, 0, Math.Max(0, _qualities.Count - 1));
    }

    public void SetDuration(double seconds)
    {
        _duration = seconds;
        // Maximum is at least 1, so a zero or unknown duration still leaves the slider a valid
        // range.
        _seek.Maximum = Math.Max(1, seconds);
    }

    public void Play(string url, double startAt = 0)
    {
        // Remembered as the fallback for Replay and CurrentUrl when there is no quality list.
        _url = url;
        _spinner.Visibility = Visibility.Visible;
        Video.Play(url, _referer, startAt);
    }

    /// <summary>Reprend la lecture depuis le début (changement de qualité).</summary>
    public void Replay() => Play(_qualities.Count > 0 ? _qualities[_quality].Url : _url, 0);

    // ---------- Contrôles ----------

    private void Toggle()
    {
        var p = Video.Player;
        // IsPlaying is read before Pause, because LibVLCSharp's Pause toggles the pause state. The
        // button then shows the next available action, and the flash shows the new state.
        var wasPlaying = p.IsPlaying;
        p.Pause();
        _play.Content = Glyph(wasPlaying ? "▶" : "⏸");
        Flash(wasPlaying ? "⏸" : "▶");
        Wake();
    }

    private void ToggleMute()
    {
        Video.Player.Mute = !Video.Player.Mute;
        ShowMute();
    }

    private void ShowMute()
    {
        var p = Video.Player;
        // Muted or zero volume shows 🔇, below 40 shows 🔉, and anything else shows 🔊.
        _mute.Content = Glyph(p.Mute || _volume.Value == 0 ? "🔇" : _volume.Value < 40 ? "🔉" : "🔊");
    }

    private void Jump(double seconds)
    {
        var p = Video.Player;
        // Jumps do nothing on streams the player cannot seek. Time is in milliseconds; for
        // example, at 4 s a -10 jump gives max(0, -6000), so 0.
        if (!p.IsSeekable) return;
        // Jamais au-delà du début : reculer de 10 s en dessous de 0 fait bugger VLC.
        p.Time = Math.Max(0, p.Time + (long)(seconds * 1000));
        Flash(seconds < 0 ? "↺ 10" : "30 ↻");
    }

    private void SeekTo(double seconds)
    {
        var p = Video.Player;
        // Turns the slider's seconds into the player's milliseconds, for example 90.5 becomes
        // 90500.
        if (p.IsSeekable) p.Time = (long)(seconds * 1000);
    }

    private void GoLive()
    {
        // Reopens the current stream from offset 0, through the same path as a quality change.
        Replay();
        Flash("🔴");
    }

    private void Flash(string text)
    {
        _flash.Text = text;
        // Fades from 0.95 to 0 over 550 ms. A new call replaces any running fade on the same
        // property.
        _flash.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(.95, 0, TimeSpan.FromMilliseconds(550))
            { EasingFunction = new System.Windows.Media.Animation.QuadraticEase() });
    }

    private void Tick(double t)
    {
        var p = Video.Player;
        // The supplied duration wins; otherwise Length is turned from milliseconds to seconds, so
        // 125000 becomes 125.
        var total = _duration > 0 ? _duration : p.Length / 1000.0;
        if (total > 0 && !_dragging)
        {
            _seek.Maximum = Math.Max(1, total);
            _seek.Value = Math.Min(t, total);
        }
        // VOD shows "elapsed / total". Live with DVR shows the lag behind the end only above 15 s;
        // for example, total 600 and t 540 gives "-1:00". Live without DVR never updates the text.
        if (!_live) _time.Text = Fmt(t) + " / " + Fmt(total);
        else if (_dvr && total > 0) _time.Text = total - t > 15 ? "-" + Fmt(total - t) : "";
    }

    private static string Fmt(double s)
    {
        var ts = TimeSpan.FromSeconds(Math.Max(0, s));
        // Negative input shows as 0, and hours appear only from 3600 s; for example, 65 gives
        // "1:05" and 3725 gives "1:02:05".
        return ts.ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    }

    // ---------- Activité ----------

    public void Wake()
    {
        // Brings back the cursor, fades the bar in if it was hidden, and restarts the 3 s
        // countdown to hiding.
        Video.Overlay.Cursor = null;
        if (!_barShown)
        {
            _barShown = true;
            _bar.IsHitTestVisible = true;
            _bar.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(130)));
        }
        _idle.Stop();
        _idle.Start();
    }

    private void Sleep()
    {
        if (!_barShown) return;
        _barShown = false;
        // Hit testing is turned off, so the invisible buttons cannot take clicks while the bar is
        // hidden.
        _bar.IsHitTestVisible = false;
        _bar.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(260)));
        Video.Overlay.Cursor = Cursors.None;
    }

    /// <summary>Clic simple : pause (différée pour laisser au double-clic une chance) ; double : plein écran.</summary>
    private void OnClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the bar belong to its own buttons and must not start the pause timer.
        if (_bar.IsMouseOver) return; // clic dans la barre : ce sont les boutons qui valent action
        if (e.ClickCount == 2)
        {
            _click.Stop();
            MainWindow.Current.SetFullscreen(!MainWindow.Current.IsFull);
            return;
        }
        // The timer's tick calls Toggle only if no second click arrives within 230 ms.
        _click.Start();
    }

    public void OnKey(object sender, KeyEventArgs e)
    {
        // Keys already handled elsewhere, or typed into a text box, are left alone. Unlisted keys
        // return without being marked handled.
        if (e.Handled || Keyboard.FocusedElement is TextBoxBase) return;

        switch (e.Key)
        {
            case Key.Space or Key.K: Toggle(); break;
            case Key.Left: Jump(-10); break;
            case Key.Right: Jump(30); break;
            case Key.Up: _volume.Value = Math.Min(100, _volume.Value + 5); break;
            case Key.Down: _volume.Value = Math.Max(0, _volume.Value - 5); break;
            // Escape acts only in fullscreen. Otherwise it falls to the default case and passes
            // through.
            case Key.Escape when MainWindow.Current.IsFull:
                MainWindow.Current.SetFullscreen(false);
                break;
            case Key.F: MainWindow.Current.SetFullscreen(!MainWindow.Current.IsFull); break;
            case Key.M: ToggleMute(); break;
            case Key.I: ToggleMini(); break;
            default: return;
        }
        // Marking the key handled keeps the window from acting on it too, and the key press counts
        // as activity.
        e.Handled = true;
        Wake();
    }

    // ---------- Réglages ----------

    /// <summary>Le dernier menu de réglages construit, ouvert peu après par le minuteur.</summary>
    public ContextMenu? Settings { get; private set; }

    private void ShowSettings()
    {
        // A new menu is built on every call, so ticks and track lists reflect the current state.
        // Quality appears only with two or more entries, and speed only for non-live streams.
        var menu = new ContextMenu();
        var p = Video.Player;

        if (_qualities.Count > 1)
        {
            var sub = new MenuItem { Header = "Qualité" };
            for (var i = 0; i < _qualities.Count; i++)
            {
                var label = _qualities[i].Label;
                // The for-loop variable is shared between iterations, so the click handler needs
                // its own copy.
                var i2 = i;
                var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = i == _quality };
                // A quality change restarts playback from 0 through Replay.
                item.Click += (_, _) => { _quality = i2; Replay(); };
                sub.Items.Add(item);
            }
            menu.Items.Add(sub);
        }

        if (!_live)
        {
            var speed = new MenuItem { Header = "Vitesse" };
            foreach (var rate in new double[] { .75, 1, 1.25, 1.5, 2 })
            {
                var item = new MenuItem
                {
                    Header = rate == 1 ? "Normale" : "x" + rate.ToString(Ui.Fr), IsCheckable = true, IsChecked = rate == _speed,
                };
                // The rate is remembered so that the Started handler can reapply it after a
                // restart.
                item.Click += (_, _) => { _speed = rate; p.SetRate((float)rate); };
                speed.Items.Add(item);
            }
            menu.Items.Add(speed);
        }

        AddTracks(menu, "Langue", p.AudioTrackDescription.Select(t => (t.Id, t.Name)).ToList(), p.AudioTrack, id => p.SetAudioTrack(id));
        AddTracks(menu, "Sous-titres", p.SpuDescription.Select(t => (t.Id, t.Name)).ToList(), p.Spu, id => p.SetSpu(id));

        // A disabled placeholder is used when no section applies, so the menu never opens empty.
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "Aucun réglage pour ce flux", IsEnabled = false });
        // Restarting the timer means rapid clicks open only the last menu built.
        Settings = menu;
        _settingsTimer.Stop();
        _settingsTimer.Start();
    }

    private static void AddTracks(ContextMenu menu, string title, List<(int Id, string? Name)> tracks, int current, Action<int> pick)
    {
        // Track id -1 is the "off" entry. Audio needs at least two real tracks to get a submenu,
        // while subtitles need one.
        var real = tracks.Where(t => t.Id != -1).ToList(); // -1 = désactivé
        // Une seule langue n'a pas besoin d'un sous-menu.
        if (real.Count < 2 && title == "Langue") return;
        if (real.Count == 0) return;

        var sub = new MenuItem { Header = title };
        // All entries are listed, including -1, which lets the user turn subtitles off. A null
        // name shows as "Piste".
        foreach (var (id, name) in tracks)
        {
            var item = new MenuItem { Header = name ?? "Piste", IsCheckable = true, IsChecked = id == current };
            item.Click += (_, _) => pick(id);
            sub.Items.Add(item);
        }
        menu.Items.Add(sub);
    }

    // ---------- Mini-lecteur ----------

    private Window? _mini;

    public bool MiniOpen => _mini is not null;

    public bool IsPlaying => Video.Player.IsPlaying;

    private void ToggleMini()
    {
        // Closing goes through the Closed handler below, which moves the video back.
        if (_mini is not null) { _mini.Close(); return; }

        var view = new VideoView();
        // The position is captured now, before the window exists, so that playback can resume
        // there.
        var at = Video.Player.Time / 1000.0;
        // The window sits 20 px from the bottom-right of the work area: Right-500 for a width of
        // 480, and Bottom-320 for a height of 300.
        _mini = new Window
        {
            Title = "MideTro.live", Width = 480, Height = 300, Topmost = true, Background = Brushes.Black, Content = view,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual,
            Left = SystemParameters.WorkArea.Right - 500, Top = SystemParameters.WorkArea.Bottom - 320,
        };
        // La vidéo migre dans la fenêtre une fois celle-ci chargée.
        _mini.Loaded += (_, _) =>
        {
            // The video moves into the new view and restarts at the saved time. Live streams
            // restart at 0.
            Video.MoveTo(view);
            Video.Play(CurrentUrl, _referer, _live ? 0 : at);
        };
        _mini.Closed += (_, _) =>
        {
            // Clearing _mini lets MiniOpen and ToggleMini see the window as gone. The time is read
            // before the move back so playback can resume where the mini window stopped.
            _mini = null;
            // Fermée par Dispose : la vidéo ne revient pas.
            if (_closing) return;
            var t = Video.Player.Time / 1000.0;
            Video.MoveBack();
            Video.Play(CurrentUrl, _referer, _live ? 0 : t);
        };
        _mini.Show();
    }

    /// <summary>
    /// Same choice as Replay: the selected quality if a list exists, otherwise the last URL played.
    /// </summary>
    private string CurrentUrl => _qualities.Count > 0 ? _qualities[_quality].Url : _url;

    private bool _closing;

    // ---------- Cycle de vie ----------

    public void Dispose()
    {
        // _closing must be set before the mini window closes, or its Closed handler would move the
        // video back and restart it.
        _closing = true;
        if (Active == this) Active = null;
        _idle.Stop();
        _click.Stop();
        _settingsTimer.Stop();
        _mini?.Close();
        var window = Window.GetWindow(Video.Overlay);
        // Removes the key handler so that the window stops calling into a disposed view.
        if (window is not null) window.PreviewKeyDown -= OnKey;
        Video.Dispose();
    }
}
