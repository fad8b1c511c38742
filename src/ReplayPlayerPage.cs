/*
 * Shows one replay. On load it asks the server whether the viewer is premium; other viewers of a
 * non-recording item first go through a free-access step: a start call, optional preroll ads, a
 * countdown to the server's deadline, then a claim call. Open fetches the stream source and the
 * saved resume position, and Play builds a new player. Progress then saves the position and
 * interrupts playback with ad breaks, rebuilding the player after each one. _ads, _deadline and
 * _alive are shared across these steps, and Dispose stops them all.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MideTro;

/// <summary>
/// Lecteur de replay. Le serveur indique le temps d'attente de l'accès gratuit ;
/// le décompte sert d'attente, puis l'appel claim le confirme.
/// </summary>
public sealed class ReplayPlayerPage : UserControl, IDisposable, IFullscreen
{
    /// <summary>
    /// Maps server error codes to messages; codes not listed here, such as "x", get the generic
    /// message in Fail.
    /// </summary>
    private static readonly Dictionary<string, string> Errors = new()
    {
        ["daily_limit"] = "Tu as regardé tes replays gratuits du jour. Le compteur repart demain, en VIP c'est illimité.",
        ["cooldown"] = "Patiente encore un peu avant d'ouvrir un autre replay gratuit.",
        ["not_public_yet"] = "Ce replay arrive bientôt en gratuit. Les VIP l'ont déjà.",
        ["preparing"] = "Ce replay est encore en préparation. Réessaie dans quelques minutes.",
        ["unavailable"] = "Ce replay n'est pas disponible.",
        ["kind_locked"] = "Ce type de replay n'est pas encore ouvert.",
        ["wait_required"] = "L'accès gratuit a expiré. Recommence.",
        ["email_unverified"] = "Confirme ton adresse e-mail pour regarder les replays.",
        ["phone_required"] = "Une vérification de ton numéro est demandée pour ce compte.",
        ["member_required"] = "Connecte-toi pour regarder les replays.",
        ["too_many_devices"] = "Trop d'appareils regardent en même temps sur ce compte.",
        ["unknown"] = "Replay introuvable.",
    };

    private readonly JsonNode _item;
    private readonly string _vid;
    private readonly ContentControl _stage = new();
    private readonly DockPanel _top = new() { Margin = new Thickness(14, 10, 14, 10) };
    private readonly TextBlock _meta = Ui.Text("", 13, "Muted");
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(500) };

    private JsonNode _ads;
    private PlayerView _video;
    private AdBreakView _ad;
    private bool _alive = true;
    private string _src = "";
    /// <summary>
    /// Moment from which the free access may be claimed; it is the current time when the server
    /// already granted access.
    /// </summary>
    private DateTime _deadline;
    private double _pos;
    private double _dur;
    /// <summary>
    /// Seconds of playback counted since the last mid-roll break, fed by Progress.
    /// </summary>
    private double _watched;
    /// <summary>
    /// Previous reported time, used to measure how far playback moved between two ticks.
    /// </summary>
    private double _last;

    public ReplayPlayerPage(JsonNode item)
    {
        _item = item;
        _vid = item.S("vid");
        _dur = item.I("duration");
        // Recording items go back to the recordings list, and Start opens them without the
        // free-access step.
        var from = item.B("recording") ? "recordings" : "replays";
        var back = Ui.Btn(from == "recordings" ? "‹ Enregistrements" : "‹ Replays",
            () => MainWindow.Current.Go(from), "BtnGhost", new Thickness(0, 0, 12, 0));
        DockPanel.SetDock(back, Dock.Left);
        _top.Children.Add(back);
        _top.Children.Add(Ui.Stack(Ui.Text(item.S("label"), 16, bold: true), _meta));
        DockPanel.SetDock(_top, Dock.Top);

        Content = new DockPanel { Children = { _top, _stage } };
        _stage.Content = Info("Ouverture…");
        _clock.Tick += (_, _) => Countdown();
        Loaded += (_, _) => Start();
    }

    private static FrameworkElement Info(string text) =>
        MainWindow.Center(Ui.Text(text, 18, bold: true));

    /// <summary>
    /// Replaces the stage with an error panel. For "cooldown" with in = 125 in the error data, the
    /// wait shows as ceil(125 / 60) = 3 min.
    /// </summary>
    private void Fail(string code, JsonNode extra = null)
    {
        var message = Errors.GetValueOrDefault(code, "Impossible d'ouvrir ce replay.");
        if (code == "cooldown" && extra.I("in") > 0)
            message += $" (encore {(int)Math.Ceiling(extra.I("in") / 60.0)} min)";
        _stage.Content = MainWindow.Center(
            Ui.Text("⚠️", 34),
            Ui.Text(message, 16, "", false, new Thickness(0, 8, 0, 14)),
            Ui.Btn("Retour aux replays", () => MainWindow.Current.Go("replays"), "Btn"));
    }

    private async Task Start()
    {
        try
        {
            var peek = await Site.Api("/api/v1/replays.php?peek=1", null, "https://midetro.example/replays.php");
            _ads = peek["ads"];
            // Premium viewers and recordings skip the start, countdown and claim steps.
            if (peek.B("premium") || _item.B("recording"))
            {
                await Open();
                return;
            }
            JsonNode r;
            // A refusal from the server arrives as an ApiError whose code selects the message
            // shown.
            try { r = await Site.Form("/sys/replay_access.php?a=start", ("a", "start")); }
            catch (ApiError error) { Fail(error.Code, error.Data); return; }

            // With remaining = 30 and no grant, the claim becomes possible 30 s from now.
            _deadline = DateTime.Now.AddSeconds(r.B("granted") ? 0 : r.I("remaining"));
            var preroll = _ads.I("replay_preroll");
            // Preroll ads run only when a count is set and tags exist. The wait keeps running
            // during the ads, and AfterAds decides whether any countdown is still needed.
            if (preroll > 0 && _ads.Items("tags").Count > 0)
            {
                ShowAds(preroll, false, AfterAds);
                return;
            }
            if (r.B("granted")) { await Open(); return; }
            // Countdown runs every 500 ms from here until the deadline passes.
            _clock.Start();
        }
        catch { Fail("x"); }
    }

    private void AfterAds()
    {
        // If the ads outlasted the deadline, the claim happens at once; otherwise the remaining
        // wait is shown.
        if (DateTime.Now >= _deadline) Claim();
        else { _stage.Content = Info("Accès gratuit…"); _clock.Start(); }
    }

    private void Countdown()
    {
        // With 2.3 s left the screen shows "3 s"; with -0.4 s it shows 0, stops the timer and
        // claims, so the claim is made only once.
        var left = (_deadline - DateTime.Now).TotalSeconds;
        _stage.Content = Info($"Accès gratuit dans {Math.Max(0, (int)Math.Ceiling(left))} s");
        if (left <= 0) { _clock.Stop(); Claim(); }
    }

    private async Task Claim()
    {
        // A failed claim is ignored: Open still runs, and if access was refused the error comes
        // back there as an ApiError.
        try { await Site.Form("/sys/replay_access.php?a=claim", ("a", "claim")); } catch { }
        await Open();
    }

    private async Task Open()
    {
        try
        {
            var response = await Site.Api($"/sys/vod_open.php?v={_vid}", null, "https://midetro.example/replays.php");
            // An empty source is treated as the too-many-devices case.
            if (response.S("src") == "") { Fail("too_many_devices"); return; }
            // A positive duration from the server replaces the one from the item.
            if (response.I("duration") > 0) _dur = response.I("duration");
            _src = Site.Abs(response.S("src"));
            // The position saved for this vid becomes the starting point.
            _pos = Resume.Get(_vid);
            var freeLeft = response["remaining"] != null
                ? $" · {response.I("remaining")} replay(s) gratuit(s) restant(s) aujourd'hui" : "";
            _meta.Text = (response.S("tier") == "hd" ? "HD" : "480p") + freeLeft;
            Play();
        }
        catch (ApiError error) { Fail(error.Code, error.Data); }
        catch { Fail("x"); }
    }

    private void Play()
    {
        // A new player is built on every call, because a mid-roll break disposes the previous one;
        // reaching the end resets the saved position to 0.
        _video = new PlayerView(false, false, "https://midetro.example/replays.php");
        _video.Video.Tick += Progress;
        _video.Video.Ended += () => Resume.Set(_vid, _pos = 0);
        _video.Video.Failed += () => Fail("x");
        _video.SetDuration(_dur);
        _stage.Content = _video;
        _video.Play(KeyProxy.Wrap(_src), _pos);
    }

    private void Progress(double t)
    {
        _pos = t;
        var delta = t - _last;
        _last = t;
        // Only small forward steps count as watched time: going from 100 to 100.5 adds 0.5, while
        // a seek from 100 to 400 or any backward step adds nothing.
        if (delta > 0 && delta < 3) _watched += delta;
        // Saves whenever the whole second is a multiple of 10, so several ticks within that second
        // each save.
        if ((int)t % 10 == 0) Resume.Set(_vid, t);

        var every = _ads.I("replay_mid_mins");
        // replay_mid_mins = 15 means a break after 900 s of counted playback; a value of zero or
        // less, or no tags, turns mid-rolls off.
        if (_ads == null || every <= 0 || _ads.Items("tags").Count == 0 || _watched < every * 60) return;
        _watched = 0;
        // The position is saved before the player closes, so that the player rebuilt by Play
        // resumes there.
        Resume.Set(_vid, t);
        CloseVideo();
        ShowAds(_ads.I("break_ads"), true, Play);
    }

    private void ShowAds(int count, bool preferShort, Action then)
    {
        // The end of the break is posted to the dispatcher: the break view is disposed, and the
        // next step runs only if the page has not been disposed in the meantime.
        _ad = new AdBreakView(_ads, count, preferShort,
            MainWindow.Current.OpenVip,
            () => Dispatcher.BeginInvoke(new Action(() =>
            {
                _ad?.Dispose();
                _ad = null;
                if (_alive) then();
            })));
        _stage.Content = _ad;
    }

    private void CloseVideo()
    {
        _video?.Dispose();
        _video = null;
    }

    /// <summary>
    /// The header bar is hidden while in fullscreen.
    /// </summary>
    public void OnFullscreen(bool on) => _top.Visibility = on ? Visibility.Collapsed : Visibility.Visible;

    public void Dispose()
    {
        _alive = false;
        _clock.Stop();
        // Positions of 5 s or less are not saved when the page is left.
        if (_pos > 5) Resume.Set(_vid, _pos);
        CloseVideo();
        _ad?.Dispose();
    }
}
