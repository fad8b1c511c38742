/*
 * Loads the live state from the site API and shows one screen in a central stage, chosen by the
 * returned "state": playback, a timed gate, a queue, a quota, VIP or account wall, or an off-air
 * message. Load stops any player and ad break, fetches, and hands off to Render, which rebuilds
 * the channel buttons and info panel before choosing the screen; many buttons and timers call Load
 * again. Four DispatcherTimers share the page state: a gate countdown, a heartbeat that also
 * spends free quota, a mid-stream ad timer and a queue poll. Stream failures re-sign the URLs with
 * a growing delay, and _alive stops async callbacks after Dispose.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json.Nodes;

namespace MideTro;

/// <summary>La page Direct : une chaîne qui passe en permanence, avec ses publicités.</summary>
public sealed class LivePage : UserControl, IDisposable, IFullscreen
{
    readonly Grid _layout = new();
    /// <summary>
    /// Holds whichever screen is current; each new message, gate, ad break or player replaces the
    /// previous one.
    /// </summary>
    readonly ContentControl _stage = new();
    readonly WrapPanel _channels = new() { Margin = new Thickness(12, 10, 12, 0) };
    readonly StackPanel _info   = new() { Margin = new Thickness(14, 8, 14, 8) };
    readonly ChatView _chat     = new();

    /// <summary>
    /// Runs only while the gate countdown is shown: ShowGate starts it, and GateTick at zero or
    /// Render stops it.
    /// </summary>
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Heartbeat during playback; each tick pings viewers and, when the free quota applies, spends
    /// 30 s of it.
    /// </summary>
    readonly DispatcherTimer _beat  = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Interval is set in StartPlay from break_mins; each tick starts a mid-stream ad break.
    /// </summary>
    readonly DispatcherTimer _adTimer = new();
    /// <summary>
    /// Re-runs Load while the queue screen is up; Render stops it before choosing the next screen.
    /// </summary>
    readonly DispatcherTimer _queue = new() { Interval = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Last live-state response; Render, StartPlay and SetQualities assume it is non-null once a
    /// Load has succeeded.
    /// </summary>
    JsonNode? _st;
    string _chan = "";      // "" = la chaîne en cours
    string _sa = "";        // mode spécial demandé
    /// <summary>
    /// Set once an ad break completes, after which Render skips the preroll for the rest of this
    /// page's life.
    /// </summary>
    bool _adsSeen;
    /// <summary>
    /// Cleared by Dispose; async continuations check it before touching the page.
    /// </summary>
    bool _alive = true;

    DateTime _gateEnd;
    TextBlock? _gateText;
    PlayerView? _video;
    AdBreakView? _ad;
    TextBlock? _quotaText;
    /// <summary>
    /// _remaining is free quota in seconds; _retries counts consecutive stream failures and resets
    /// when the video starts.
    /// </summary>
    int _remaining, _retries;
    /// <summary>
    /// Main and economy stream URLs; Resign overwrites them with freshly signed ones.
    /// </summary>
    string _hd = "", _ecoUrl = "";

    public LivePage()
    {
        _layout.ColumnDefinitions.Add(new ColumnDefinition());
        // Fixed 360 px chat column; OnFullscreen shrinks it to zero and back.
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });

        var lefts = new DockPanel();
        DockPanel.SetDock(_channels, Dock.Top);
        DockPanel.SetDock(_info, Dock.Bottom);
        lefts.Children.Add(_channels);
        lefts.Children.Add(_info);
        // Added last so the DockPanel lets it fill the space between the channel row and the info
        // panel.
        lefts.Children.Add(_stage);

        Grid.SetColumn(_chat, 1);
        _layout.Children.Add(lefts);
        _layout.Children.Add(_chat);
        Content = _layout;

        _stage.Content = Message("Chargement…");

        _clock.Tick += (_, _) => GateTick();
        _beat.Tick += (_, _) => Beat();
        _adTimer.Tick += (_, _) => StartBreak();
        _queue.Tick += (_, _) => Load();
        Loaded += (_, _) => Load();
    }

    async Task Load()
    {
        // Stopping first keeps an old player or ad break from running behind whatever screen this
        // load ends on.
        StopVideo(); DisposeAd();
        try
        {
            var qs = new List<string>();
            // E.g. channel "a b" with mode "live24" gives "/api/v1/live.php?p=a%20b&sa=live24";
            // with both empty there is no query string.
            if (_chan != "") qs.Add("p=" + Uri.EscapeDataString(_chan));
            if (_sa != "")   qs.Add("sa=" + _sa);
            var url = "/api/v1/live.php" + (qs.Count > 0 ? "?" + string.Join('&', qs) : "");
            _st = await Site.Api(url, null, "https://midetro.example/live.php");
        }
        catch (ApiError e) when (e.Code == "too_many_devices")
        {
            _stage.Content = Message("👥 Trop d'appareils regardent sur ce compte",
                JsonExt.S(e.Data, "message"), ("Réessayer", () => Load()));
            return;
        }
        catch
        {
            _stage.Content = Message("⚠️ Impossible de joindre le direct", "Vérifie ta connexion.",
                ("Réessayer", () => Load()));
            return;
        }
        // A Dispose during the await leaves _alive false, so a closed page is not rendered.
        if (!_alive) return;
        Render();
    }

    void Render()
    {
        var st = _st!;
        var state = JsonExt.S(st, "state");
        // Stops polling and countdown left from the previous state; the queue and gate branches
        // restart their own timer.
        _queue.Stop(); _clock.Stop();

        BuildChannels(st);
        BuildInfo(st);

        var ads = st["ads"];
        // A preroll needs a positive count, at least one tag, and no break completed yet on this
        // page.
        var playAds = ads != null && JsonExt.I(ads, "preroll") > 0 && JsonExt.Items(ads, "tags").Count > 0 && !_adsSeen;

        switch (state)
        {
            case "gate":
                // Positive "remaining" wins over "wait": remaining 0 and wait 45 ends the gate 45
                // s from now. The deadline is fixed before the preroll, so ad time counts against
                // it.
                var wait = JsonExt.I(st, "remaining") > 0 ? JsonExt.I(st, "remaining") : JsonExt.I(st, "wait");
                _gateEnd = DateTime.Now.AddSeconds(wait);
                if (playAds) ShowAds(ads!, JsonExt.I(ads!, "preroll"), false, ShowGate);
                else ShowGate();
                break;
            case "play":
                if (playAds) ShowAds(ads!, JsonExt.I(ads!, "preroll"), false, StartPlay);
                else StartPlay();
                break;
            case "queue":
                _stage.Content = Message(
                    $"⏳ Le direct est complet : tu es n°{JsonExt.I(st, "position")} dans la file",
                    "Ta place avance toute seule, garde l'appli ouverte. Les VIP entrent sans attendre.",
                    ("Passer VIP", () => MainWindow.Current.OpenVip()));
                _queue.Start();
                break;
            case "free_limit":
                _stage.Content = Message(
                    "⏱️ Ton Live 24/24 gratuit du jour est terminé",
                    JsonExt.S(st, "message"),
                    ("📡 Pass Live", () => MainWindow.Current.Web("/abonnement/?src=live_quota&offre=live_pass#offre-live_pass", "Pass Live", false)),
                    ("👑 Passer VIP", () => MainWindow.Current.OpenVip()),
                    ("🎬 Replays", () => MainWindow.Current.Go("replays")));
                break;
            case "vip_only":
                _stage.Content = Message("👑 Ce direct est réservé aux VIP", "",
                    ("Voir les offres", () => MainWindow.Current.OpenVip()));
                break;
            case "member_wall":
                _stage.Content = Wall(st);
                break;
            default:
                // Any unlisted state lands here; "next.at" is Unix seconds shown as local HH:mm.
                var nxt = st["next"];
                var hint = nxt == null ? "Reviens plus tard, ou regarde les replays."
                    : $"Prochain rendez-vous : {JsonExt.S(nxt, "label")} à " +
                      DateTimeOffset.FromUnixTimeSeconds(JsonExt.L(nxt, "at")).ToLocalTime().ToString("HH:mm");
                _stage.Content = Message("🌙 Pas de direct pour le moment", hint,
                    ("Voir les replays", () => MainWindow.Current.Go("replays")));
                break;
        }
    }

    FrameworkElement Wall(JsonNode st)
    {
        switch (JsonExt.S(st, "reason"))
        {
            case "unverified":
                return Message("✉️ Confirme ton adresse e-mail",
                    "Clique sur le lien reçu par e-mail pour regarder.", ("C'est fait, réessayer", () => Load()));
            case "phone_required":
                return Message("📱 Vérifie ton numéro", "Une vérification par SMS est demandée pour ce compte.",
                    ("Vérifier", () => MainWindow.Current.Web("/account/phone.php", "Vérification", false)),
                    ("Réessayer", () => Load()));
            case "banned":
                var bu = JsonExt.L(st, "ban_until");
                // A ban_until of 0 or missing shows the support hint instead of an end date.
                var sub = bu > 0 ? "Jusqu'au " + DateTimeOffset.FromUnixTimeSeconds(bu).ToLocalTime().ToString("g", Ui.Fr)
                                 : "Contacte le support si tu penses que c'est une erreur.";
                return Message("🚫 Accès suspendu", sub);
            default:
                return Message("🔒 Connecte-toi pour regarder", "", ("Réessayer", () => Load()));
        }
    }

    void BuildChannels(JsonNode st)
    {
        _channels.Children.Clear();
        var chans = JsonExt.Items(st, "channels");
        // Compared with each channel key to highlight the active button and make clicking it do
        // nothing.
        var current = JsonExt.S(st["program"], "key");

        // The channel row appears only with two or more channels.
        if (chans.Count >= 2)
            foreach (var c in chans)
            {
                var key = JsonExt.S(c, "key");
                _channels.Children.Add(Ui.Btn(JsonExt.S(c, "emoji") + " " + JsonExt.S(c, "title"),
                    () => { if (key != current) { _chan = key; _sa = ""; Load(); } }, key == current ? "Btn" : "BtnGhost",
                    new Thickness(0, 0, 8, 0)));
            }

        // Mode chips need both sa_dual and sa_special true.
        if (!JsonExt.B(st, "sa_dual") || !JsonExt.B(st, "sa_special")) return;

        var pref = JsonExt.S(st, "sa_pref");
        void Add(string key, string label) => _channels.Children.Add(Ui.Btn(label,
            () => { if (key != pref) { _sa = key; Load(); } }, key == pref ? "BtnChip" : "BtnChipOff",
            new Thickness(8, 8, 0, 0)));
        // Uses the server's label when non-empty, otherwise "Émission".
        Add("tf1",   "🔴 " + (JsonExt.S(st, "sa_label_tf1") != "" ? JsonExt.S(st, "sa_label_tf1") : "Émission"));
        Add("live24", "📺 Live 24/24");
    }

    void BuildInfo(JsonNode st)
    {
        _info.Children.Clear();
        var prog = st["program"];
        _chat.SetRoom(JsonExt.S(prog, "chat"), JsonExt.S(prog, "emoji"), JsonExt.S(prog, "title"), JsonExt.S(prog, "accent"));

        // Top-level title wins when non-empty, otherwise the program's title.
        var title = JsonExt.S(st, "title") != "" ? JsonExt.S(st, "title") : JsonExt.S(prog, "title");
        _info.Children.Add(Ui.Text(JsonExt.S(prog, "emoji") + " " + title, 18, "", true));
        _info.Children.Add(Ui.Text((JsonExt.B(st, "emission") ? "🔴 Émission en cours" : "Antenne continue")
                                 + (JsonExt.B(st, "grace") ? " · fin du direct" : ""), 13, "Muted"));

        // Reset on every render so ShowQuota writes nothing when the quota does not apply.
        _quotaText = null;
        var quota = st["free_quota"];
        if (quota != null && JsonExt.B(quota, "applies"))
        {
            _remaining = JsonExt.I(quota, "remaining");
            _quotaText = Ui.Text("", 13, "Gold", true);
            _info.Children.Add(_quotaText);
            ShowQuota();
        }
        if (!JsonExt.B(st, "premium"))
            _info.Children.Add(Ui.Text("👑 " + (JsonExt.S(st, "quality") == "480p" ? "480p avec pubs" : "Version gratuite")
                                       + " : passe VIP pour la HD, zéro pub et le rembobinage.", 12.5, "Gold"));
    }

    void ShowQuota()
    {
        if (_quotaText != null)
            _quotaText.Text = $"⏱️ Live 24/24 gratuit : il te reste {Math.Max(1, (int)Math.Ceiling(_remaining / 60.0))} min aujourd'hui";
    }

    void ShowAds(JsonNode ads, int count, bool preferShort, Action then)
    {
        // Any break still on screen is disposed before the new one replaces it.
        DisposeAd();
        _ad = new AdBreakView(ads, count, preferShort, () => MainWindow.Current.OpenVip(), () =>
        {
            _adsSeen = true;
            // Queued on the dispatcher so the ad view is disposed after its own callback returns;
            // the next step runs only if the page is still alive.
            Dispatcher.BeginInvoke(() => { DisposeAd(); if (_alive) then(); });
        });
        _stage.Content = _ad;
    }

    void DisposeAd() { _ad?.Dispose(); _ad = null; }

    void ShowGate()
    {
        _gateText = Ui.Text("", 20); _gateText.TextAlignment = TextAlignment.Center;
        _stage.Content = MainWindow.Center(
            _gateText,
            Ui.Text("Beaucoup de monde en ce moment : l'accès gratuit est échelonné. Les VIP entrent immédiatement.",
                    14, "Soft", false, new Thickness(0, 8, 0, 16)),
            Ui.Btn("Passer VIP", () => MainWindow.Current.OpenVip()));
        _clock.Start();
        // Immediate tick so the countdown text appears without waiting a second.
        GateTick();
    }

    async void GateTick()
    {
        // E.g. 4.2 s left shows 5 s; at or past the deadline it shows 0 and goes on.
        var left = (_gateEnd - DateTime.Now).TotalSeconds;
        if (_gateText != null) _gateText.Text = $"⏱️ Accès au direct dans {Math.Max(0, (int)Math.Ceiling(left))} s";
        if (left > 0) return;
        _clock.Stop();
        // A failed grant is ignored; Load runs either way and the new state decides.
        try { await Site.Api("/sys/grant_wait.php", null, "https://midetro.example/live.php"); } catch { }
        await Load();
    }

    void StartPlay()
    {
        var s = _st!["stream"];
        // No stream object in the state gives a retry screen instead of a player.
        if (s == null) { _stage.Content = Message("⚠️ Flux indisponible", "", ("Réessayer", () => Load())); return; }
        _hd     = JsonExt.S(s, "url");
        _ecoUrl = JsonExt.S(s, "url_eco");

        BuildPlayer();

        var ads = _st?["ads"];
        // Breaks are scheduled only when not paused and tags exist; break_mins of 0 or 2 still
        // gives 3 minutes.
        if (ads != null && !JsonExt.B(ads, "breaks_paused") && JsonExt.Items(ads, "tags").Count > 0)
        {
            _adTimer.Interval = TimeSpan.FromMinutes(Math.Max(3, JsonExt.I(ads, "break_mins")));
            _adTimer.Start();
        }
        _beat.Start();
        // Pings at once, then every 30 s.
        Beat();
    }

    void BuildPlayer()
    {
        _video = new PlayerView(true, JsonExt.B(_st, "dvr"), "https://midetro.example/live.php");
        // A start resets the failure count; failure and end both go to Resign, its task discarded.
        _video.Video.Started += () => _retries = 0;
        _video.Video.Failed += () => _ = Resign();
        _video.Video.Ended += () => _ = Resign();
        SetQualities();
        _stage.Content = _video;
        _video.Replay();
    }

    static string Label(string url)
    {
        // Picks the label from path markers; any URL without them is labelled "HD 1080p".
        if (url.Contains("/480/") || url.Contains("_low/")) return "480p";
        if (url.Contains("/720/") || url.Contains("_mid/")) return "720p";
        return "HD 1080p";
    }

    void SetQualities()
    {
        var mid = JsonExt.S(_st!["stream"], "url_mid");
        // Empty URLs are dropped and duplicates merged, so identical main and mid URLs give one
        // entry. "Auto" is added only with two or more entries.
        var list = new[] { _hd, mid, _ecoUrl }.Where(u => u != "").Distinct()
                     .Select(u => new Quality(Label(u), u)).ToList();
        if (list.Count > 1)
            list.Insert(0, new Quality("Auto",
                KeyProxy.Wrap(Site.Abs("/sys/hls_master.php?n=") +
                              Uri.EscapeDataString(JsonExt.S(_st!["stream"], "nonce")))));
        _video?.SetQualities(list);
    }

    /// <summary>
    /// Rebuilds the list first so URLs refreshed by Resign are the ones replayed.
    /// </summary>
    void PlayCurrent() { SetQualities(); _video?.Replay(); }

    async Task Resign()
    {
        if (!_alive || _video == null) return;
        // The seventh consecutive failure gives up and reloads the whole live state.
        if (++_retries > 6) { await Load(); return; }
        try
        {
            var n = await Site.Api("/sys/stream.php?n=" + Uri.EscapeDataString(JsonExt.S(_st!["stream"], "nonce")),
                                   null, "https://midetro.example/live.php");
            // Only non-empty fields overwrite the stored URLs; a 403 reloads the page state and
            // other errors are ignored.
            if (JsonExt.S(n, "url") != "")     _hd = JsonExt.S(n, "url");
            if (JsonExt.S(n, "url_eco") != "") _ecoUrl = JsonExt.S(n, "url_eco");
        }
        catch (ApiError e) when (e.Status == 403) { await Load(); return; }
        catch { }
        // Waits one second per consecutive failure: the third retry waits 3 s.
        await Task.Delay(Math.Min(8000, 1000 * _retries));
        if (_alive && _video != null) PlayCurrent();
    }

    async void Beat()
    {
        // Ping failures are ignored so they never interrupt playback.
        try { await Site.Api("/sys/viewers.php?ping=1&on=live", null, "https://midetro.example/live.php"); } catch { }

        var quota = _st?["free_quota"];
        // Quota is spent only while a player exists and the quota applies.
        if (quota == null || !JsonExt.B(quota, "applies") || _video == null) return;
        try
        {
            await Site.Json("/sys/live_free_tick.php",
                new { sec = 30, antenna = JsonExt.S(quota, "antenna") },
                "https://midetro.example/live.php");
            // The local count drops only after the server accepts the tick; at zero or below the
            // state is reloaded.
            _remaining -= 30;
            ShowQuota();
            if (_remaining <= 0) await Load();
        }
        catch (ApiError e) when (e.Code == "live_free_limit") { await Load(); }
        catch { }
    }

    void StartBreak()
    {
        var ads = _st?["ads"];
        // Does nothing without ads or while no player is shown.
        if (ads == null || _video == null) return;
        _adTimer.Stop();
        StopVideo();
        // Plays break_ads spots, preferring short ones, then StartPlay builds a new player and
        // restarts the timers.
        ShowAds(ads, JsonExt.I(ads, "break_ads"), true, StartPlay);
    }

    void StopVideo()
    {
        // The ad timer and heartbeat stop with the player so neither fires against a disposed one.
        _adTimer.Stop(); _beat.Stop();
        _video?.Dispose(); _video = null;
    }

    /// <summary>
    /// Centred title and subtitle, with one button per action in the given order.
    /// </summary>
    static FrameworkElement Message(string title, string text = "", params (string, Action)[] actions)
    {
        var btns = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        foreach (var (label, act) in actions) btns.Children.Add(Ui.Btn(label, act, "Btn", new Thickness(4)));
        return MainWindow.Center(Ui.Text(title, 20), Ui.Text(text, 14, "Soft", false, new Thickness(0, 8, 0, 0)), btns);
    }

    public void OnFullscreen(bool on)
    {
        var v = on ? Visibility.Collapsed : Visibility.Visible;
        // Fullscreen collapses everything but the stage and gives the chat column zero width.
        _info.Visibility = _channels.Visibility = _chat.Visibility = v;
        _layout.ColumnDefinitions[1].Width = on ? new GridLength(0) : new GridLength(360);
    }

    public void Dispose()
    {
        // Cleared first so pending async completions see the page as closed.
        _alive = false;
        _clock.Stop(); _queue.Stop();
        StopVideo(); DisposeAd();
        _chat.Dispose();
    }
}
