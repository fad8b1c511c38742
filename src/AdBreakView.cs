/*
 * Plays an ad break of up to _count VAST ads in sequence over a VideoHost. LoadAd takes one ad
 * from the tag cascade and plays it, while Progress, fed by player ticks, sends impression, start
 * and quartile tracking and drives the badge and skip button. Media end, failure, skip and a
 * 10-second stall timer all lead to Next, which resets per-ad state and loads the following ad or
 * finishes. Finish runs the done callback once, and Dispose stops the break without it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MideTro;

/// <summary>Coupure publicitaire : enchaîne les annonces en cascade VAST.
/// Sans aucune annonce disponible, la coupure se termine aussitôt.</summary>
public sealed class AdBreakView : ContentControl, IDisposable
{
    private readonly List<string> _tags;
    private readonly int _count;
    private readonly bool _short;
    private readonly int _skipSec;           // seuil pour passer, prioritaire sur celui de l'annonce
    private readonly Action _done;
    private readonly VideoHost _video = new VideoHost();
    private readonly TextBlock _badge = Ui.Text("Publicité…", 13, bold: true);
    private readonly Button _skip;
    private readonly Button _more;
    private VastAd _ad;
    private int _idx;
    private double _pos;
    private bool _finished;
    /// <summary>
    /// Tracking events already sent for the current ad; Next clears the set before the next ad.
    /// </summary>
    private readonly HashSet<string> _fired = new();
    private readonly Stopwatch _watch = new();
    private readonly System.Windows.Threading.DispatcherTimer _stall = new()
        { Interval = TimeSpan.FromSeconds(10) };

    public AdBreakView(JsonNode ads, int count, bool preferShort, Action onVip, Action done)
    {
        _tags = ads.Strings("tags");
        _count = count;
        _short = preferShort;
        _skipSec = ads.I("skip_sec");
        _done = done;
        Content = _video;
        _skip = Ui.Btn("Passer ⏭", () => { Fire("skip"); Next(); }, "BtnGhost");
        _skip.Visibility = Visibility.Collapsed;
        _more = Ui.Btn("En savoir plus ↗", () =>
        {
            if (_ad is null) return;
            _ = Vast.Ping(_ad.ClickTracking);
            Ui.OpenBrowser(_ad.ClickThrough);
        }, "BtnGhost");
        _more.Visibility = Visibility.Collapsed;
        var vip = Ui.Btn("👑 " + (ads.S("vip_pitch") != "" ? ads.S("vip_pitch") : "Marre des pubs ? Passe VIP"),
            onVip, "BtnGold");
        _video.Overlay.Children.Add(new Border
        {
            Child = _badge, Background = Ui.Hex("#99000000"), Padding = new Thickness(10, 5, 10, 5),
            CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12),
        });
        var row = new DockPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12), LastChildFill = false };
        DockPanel.SetDock(_more, Dock.Left);
        DockPanel.SetDock(_skip, Dock.Right);
        DockPanel.SetDock(vip, Dock.Bottom);
        vip.Margin = new Thickness(0, 8, 0, 0);
        row.Children.Add(vip);
        row.Children.Add(_more);
        row.Children.Add(_skip);
        _video.Overlay.Children.Add(row);

        _video.Ended += () => { Fire("complete"); Next(); };
        // On failure the ad's error URLs are pinged with a code, then the break moves on as after
        // a normal end.
        _video.Failed += () => { if (_ad is not null) _ = Vast.Ping(_ad.Errors, "405"); Next(); };
        _video.Tick += Progress;
        // Média muet : Failed ne part jamais, le minuteur (10 s) prend le relais.
        _stall.Tick += (_, _) =>
        {
            _stall.Stop();
            if (_ad is not null && !_fired.Contains("start"))
            { _ = Vast.Ping(_ad.Errors, "402"); Next(); }
        };
        Loaded += async (_, _) => await LoadAd();
    }

    private async Task LoadAd()
    {
        _badge.Text = "Publicité…";
        _ad = await Vast.FromCascade(_tags, _short);
        // The break may have ended or been disposed while the cascade was awaited.
        if (_finished) return;
        // An empty cascade ends the whole break, not just this slot.
        if (_ad is null) { Finish(); return; }
        _stall.Start();
        _video.Play(_ad.MediaUrl, "https://midetro.live/", 0);
    }

    private void Progress(double t)
    {
        if (_ad is null) return;
        if (t > 0 && !_watch.IsRunning) _watch.Start(); // le chargement avant lecture ne compte pas comme visionnage
        // The position used is the larger of the player's time and the wall-clock time since the
        // first positive tick. A player stuck at 3 s after 5 s elapsed gives 5, so the countdown
        // and quartiles still advance.
        t = Math.Max(t, _watch.Elapsed.TotalSeconds);
        _pos = t;
        // Add succeeds only on the first positive tick of each ad; recording "start" also keeps
        // the stall timer from reporting an error.
        if (t > 0 && _fired.Add("start"))
        {
            _stall.Stop();
            _ = Vast.Ping(_ad.Impressions);
            Fire("creativeView");
            _ = Vast.Ping(_ad.Tracking.GetValueOrDefault("start"));
            _more.Visibility = _ad.ClickThrough != "" ? Visibility.Visible : Visibility.Collapsed;
        }
        // For a 30 s ad these fire at 7.5, 15 and 22.5 s. Fire sends each only once, and a jump
        // may send several in one tick.
        if (t >= _ad.Duration * 0.25) Fire("firstQuartile");
        if (t >= _ad.Duration * 0.50) Fire("midpoint");
        if (t >= _ad.Duration * 0.75) Fire("thirdQuartile");
        // The counter appears only for multi-ad breaks, e.g. "Publicité 2/3 · 13 s" at 17.2 s of a
        // 30 s ad.
        string n = _count > 1 ? $"{_idx + 1}/{_count} " : "";
        _badge.Text = $"Publicité {n}· {Math.Max(0, Math.Ceiling(_ad.Duration - _pos))} s";
        // A positive break-level skip_sec overrides the ad's own offset; with neither, the skip
        // button stays hidden.
        double? offset = _skipSec > 0 ? _skipSec : _ad.SkipOffset;
        if (offset is not double off) return;
        _skip.Visibility = Visibility.Visible;
        _skip.IsEnabled = _pos >= off;
        _skip.Content = _skip.IsEnabled ? "Passer ⏭" : $"Passer dans {Math.Max(1, Math.Ceiling(off - _pos))} s";
    }

    /// <summary>Espions VAST : chaque événement part une seule fois.</summary>
    private void Fire(string ev)
    {
        if (_ad is not null && _fired.Add(ev)) _ = Vast.Ping(_ad.Tracking.GetValueOrDefault(ev));
    }

    private async void Next()
    {
        // A null _ad means no ad is playing, so a second trigger, such as Ended after a skip, is
        // ignored. Clearing _ad before awaiting Stop also covers triggers that arrive during the
        // stop.
        if (_finished || _ad is null) return;
        _stall.Stop();
        _ad = null;
        _pos = 0;
        _watch.Reset();
        _fired.Clear();
        _skip.Visibility = _more.Visibility = Visibility.Collapsed;
        await _video.Stop();
        if (++_idx >= _count) Finish();
        else await LoadAd();
    }

    private void Finish()
    {
        if (_finished) return;
        _finished = true;
        _stall.Stop();
        _done();
    }

    public void Dispose()
    {
        // Sets _finished without calling _done, so a pending LoadAd returns and later Next or
        // Finish calls do nothing.
        _finished = true;
        _stall.Stop();
        _video.Dispose();
    }
}
