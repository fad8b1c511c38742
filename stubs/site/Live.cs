// Part of the site's stand-in (see Program.cs): the direct, its streams and free quota, and the
// VAST ads with their pixels. The pictures are blank placeholder clips.
using System.Text;
using System.Text.Json.Nodes;

namespace StandInSite;

public static class Live
{
    sealed record Channel(string Key, string Emoji, string Title, string Accent, bool VipOnly, bool OffAir = false);

    static readonly Channel[] Channels =
    [
        new("live24", "📺", "Live 24/24", "#3CE0FF", false),
        new("prime", "🌟", "Prime", "#FF39D4", false),
        new("coulisses", "👑", "Coulisses VIP", "#FFD23F", true),
        new("nuit", "🌙", "Nuit blanche", "#7AA2FF", false, OffAir: true),
    ];

    const int GateSeconds = 3;
    /// <summary>Pixels received, by "tag:event" or "tag:error:code".</summary>
    public static readonly Dictionary<string, int> Pixels = new();
    static readonly Dictionary<string, long> Pings = new();
    static readonly Dictionary<string, int> Queue = new();
    static readonly Dictionary<string, string> Watching = new();
    static string MediaDir => Path.Combine(AppContext.BaseDirectory, "media");

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/live.php", (HttpContext c, string? p, string? sa) => State(c, p, sa));

        // Ends the gate's wait once it is over.
        app.MapGet("/sys/grant_wait.php", (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            lock (Store.Gate)
            {
                if (me.GateUntil is not { } until || DateTime.UtcNow < until.AddSeconds(-1))
                    return Store.Err(403, "wait", "Patiente encore un peu.");
                me.Granted = true;
                return Results.Json(new { ok = true });
            }
        });

        app.MapGet("/sys/viewers.php", (HttpContext c) =>
        {
            lock (Store.Gate)
            {
                if (Store.Me(c) is { } me) Pings[me.Pseudo] = Store.Now;
                return Results.Json(new { online = Pings.Values.Count(t => Store.Now - t < 90) });
            }
        });

        app.MapGet("/sys/stream.php", (HttpContext c, string? n) => Store.Me(c) is not { } me ? Store.NotLogged()
            : n != me.Nonce ? Store.Err(403, "stale", "Flux expiré.")
            : Results.Json(new { url = Stream(c, me, "1080"), url_eco = Stream(c, me, "480") }));

        app.MapGet("/sys/hls_master.php", (HttpContext c, string? n) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            if (n != me.Nonce) return Store.Err(403, "stale", "Flux expiré.");
            var m = new StringBuilder("#EXTM3U\n");
            foreach (var (q, bw, size) in new[] { ("480", 800000, "854x480"), ("720", 1800000, "1280x720"), ("1080", 3500000, "1920x1080") })
                m.Append($"#EXT-X-STREAM-INF:BANDWIDTH={bw},RESOLUTION={size}\n/live/{Watching.GetValueOrDefault(me.Pseudo, "live24")}/{q}/index.m3u8\n");
            return Results.Text(m.ToString(), "application/vnd.apple.mpegurl");
        });

        // A live playlist that slides every 4 s over the same placeholder segment.
        app.MapGet("/live/{chan}/{q}/index.m3u8", () =>
        {
            long seq = Store.Now / 4 - 2;
            var m = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:4\n#EXT-X-MEDIA-SEQUENCE:{seq}\n");
            for (long s = seq; s < seq + 3; s++) m.Append($"#EXTINF:4.0,\n/media/clip.ts?s={s}\n");
            return Results.Text(m.ToString(), "application/vnd.apple.mpegurl");
        });
        app.MapGet("/media/clip.ts", () => Results.File(Path.Combine(MediaDir, "clip.ts"), "video/mp2t"));
        // Each ad's clip lasts as long as its VAST Duration.
        app.MapGet("/media/ad{seconds:int}.mp4", (int seconds) => Results.File(Path.Combine(MediaDir, $"ad{seconds}.mp4"), "video/mp4"));

        app.MapPost("/sys/live_free_tick.php", async (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            var body = await JsonNode.ParseAsync(c.Request.Body);
            lock (Store.Gate)
            {
                if (me.LiveUsed >= Store.LiveFreeSeconds)
                    return Store.Err(403, "live_free_limit", "Ton Live 24/24 gratuit du jour est terminé.");
                me.LiveUsed += (int)Math.Clamp(Store.Num(body, "sec"), 0, 60);
                return Results.Json(new { remaining = Math.Max(0, Store.LiveFreeSeconds - me.LiveUsed) });
            }
        });

        app.MapGet("/vast/tag.php", (HttpContext c, string? t) => Vast(Store.Root(c), t ?? "") is { } xml
            ? Results.Text(xml, "application/xml") : Results.NotFound());
        app.MapGet("/vast/px.php", (string? t, string? e, string? code) =>
        {
            lock (Pixels)
            {
                string key = $"{t}:{e}" + (code is null ? "" : ":" + code);
                Pixels[key] = Pixels.GetValueOrDefault(key) + 1;
            }
            return Results.NoContent();
        });
    }

    static string Stream(HttpContext c, Account me, string q) =>
        $"{Store.Root(c)}/live/{Watching.GetValueOrDefault(me.Pseudo, "live24")}/{q}/index.m3u8";

    static IResult State(HttpContext c, string? p, string? sa)
    {
        var chan = Channels.FirstOrDefault(x => x.Key == p) ?? Channels[0];
        var st = new JsonObject
        {
            ["program"] = new JsonObject { ["key"] = chan.Key, ["chat"] = chan.Key == "live24" ? "pub" : chan.Key, ["emoji"] = chan.Emoji, ["title"] = chan.Title, ["accent"] = chan.Accent },
            ["channels"] = new JsonArray(Channels.Select(x => (JsonNode)new JsonObject { ["key"] = x.Key, ["emoji"] = x.Emoji, ["title"] = x.Title }).ToArray()),
        };
        IResult Reply(string state, JsonObject? more = null)
        {
            st["state"] = state;
            foreach (var (k, v) in more ?? new JsonObject()) st[k] = v?.DeepClone();
            return Results.Json(st);
        }
        if (Store.Me(c) is not { } me) return Reply("member_wall");
        if (chan.VipOnly) return Reply("vip_only");
        if (chan.OffAir)
        {
            long at = (Store.Now / 86400 + 1) * 86400 - 3600;
            return Reply("off", new JsonObject { ["next"] = new JsonObject { ["label"] = chan.Title, ["at"] = at } });
        }
        bool special = chan.Key == "prime";
        string pref = special ? (sa is "tf1" or "live24" ? sa : "tf1") : "";
        lock (Store.Gate)
        {
            // A first visit of a free account waits a few seconds, then grant_wait lets it in.
            if (!me.Granted)
            {
                me.GateUntil ??= DateTime.UtcNow.AddSeconds(GateSeconds);
                return Reply("gate", new JsonObject { ["remaining"] = (int)Math.Ceiling(Math.Max(0, (me.GateUntil.Value - DateTime.UtcNow).TotalSeconds)) });
            }
            if (me.LiveUsed >= Store.LiveFreeSeconds)
                return Reply("free_limit", new JsonObject { ["message"] = $"Les {Store.LiveFreeSeconds / 60} minutes gratuites du jour sont passées. Reviens demain, ou passe VIP." });
            // The emission of Prime is crowded: a free account first waits its turn in the queue.
            if (pref == "tf1")
            {
                string key = me.Pseudo + "/" + chan.Key;
                int position = Queue.TryGetValue(key, out var q) ? q - 1 : 2;
                Queue[key] = position;
                if (position > 0) return Reply("queue", new JsonObject { ["position"] = position });
            }
            Watching[me.Pseudo] = chan.Key;
            var root = Store.Root(c);
            return Reply("play", new JsonObject
            {
                ["title"] = pref == "tf1" ? "Prime : l'émission en direct" : "",
                ["emission"] = pref == "tf1", ["grace"] = false, ["premium"] = false, ["quality"] = "480p", ["dvr"] = false,
                ["free_quota"] = new JsonObject { ["applies"] = true, ["remaining"] = Store.LiveFreeSeconds - me.LiveUsed, ["antenna"] = chan.Key },
                ["ads"] = new JsonObject
                {
                    ["preroll"] = 1, ["break_mins"] = 3, ["break_ads"] = 2, ["breaks_paused"] = false, ["skip_sec"] = 0,
                    ["vip_pitch"] = "Marre des pubs ? Passe VIP", ["tags"] = Tags(root),
                },
                ["stream"] = new JsonObject
                {
                    ["url"] = Stream(c, me, "1080"), ["url_mid"] = Stream(c, me, "720"), ["url_eco"] = Stream(c, me, "480"), ["nonce"] = me.Nonce,
                },
                ["sa_dual"] = special, ["sa_special"] = special, ["sa_pref"] = pref, ["sa_label_tf1"] = special ? "L'émission" : "",
            });
        }
    }

    /// <summary>The cascade: a wrapper whose chain dies, a wrapper to an ad, then a pod of two ads.</summary>
    public static JsonArray Tags(string root) =>
        new(new[] { "dead", "wrap", "pod" }.Select(t => (JsonNode)$"{root}/vast/tag.php?t={t}").ToArray());

    static string Px(string root, string tag, string ev) => $"<![CDATA[{root}/vast/px.php?t={tag}&e={ev}]]>";

    static string Trackers(string root, string tag) =>
        $"<Impression>{Px(root, tag, "impression")}</Impression>" +
        $"<Error><![CDATA[{root}/vast/px.php?t={tag}&e=error&code=[ERRORCODE]]]></Error>";

    static string Events(string root, string tag) =>
        "<TrackingEvents>" + string.Concat(new[] { "creativeView", "start", "firstQuartile", "midpoint", "thirdQuartile", "complete", "skip" }
            .Select(e => $"<Tracking event=\"{e}\">{Px(root, tag, e)}</Tracking>")) + "</TrackingEvents>";

    static string InLine(string root, string id, int seconds, string skip) =>
        $"<Ad id=\"{id}\"><InLine><AdSystem>stand-in</AdSystem><AdTitle>{id}</AdTitle>{Trackers(root, id)}" +
        $"<Creatives><Creative><Linear{(skip == "" ? "" : $" skipoffset=\"{skip}\"")}><Duration>00:00:{seconds:00}</Duration>{Events(root, id)}" +
        $"<VideoClicks><ClickThrough><![CDATA[{root}/abonnement/?src=ad]]></ClickThrough><ClickTracking>{Px(root, id, "click")}</ClickTracking></VideoClicks>" +
        $"<MediaFiles><MediaFile type=\"video/mp4\" apiFramework=\"VPAID\" width=\"1280\" height=\"720\"><![CDATA[{root}/media/vpaid.js]]></MediaFile>" +
        string.Concat(new[] { 640, 1200, 1920 }.Select(w => $"<MediaFile delivery=\"progressive\" type=\"video/mp4\" width=\"{w}\"><![CDATA[{root}/media/ad{seconds}.mp4?w={w}]]></MediaFile>")) +
        "</MediaFiles></Linear></Creative></Creatives></InLine></Ad>";

    static string? Vast(string root, string tag)
    {
        string Wrapper(string next) =>
            $"<Ad id=\"{tag}\"><Wrapper><AdSystem>stand-in</AdSystem>{Trackers(root, tag)}<VASTAdTagURI><![CDATA[{root}/vast/tag.php?t={next}]]></VASTAdTagURI>" +
            $"<Creatives><Creative><Linear>{Events(root, tag)}<VideoClicks><ClickTracking>{Px(root, tag, "click")}</ClickTracking></VideoClicks></Linear></Creative></Creatives></Wrapper></Ad>";
        string? ads = tag switch
        {
            "dead" => Wrapper("gone"),
            "wrap" => Wrapper("main"),
            "main" => InLine(root, "main", 20, "00:00:05"),
            "pod" => InLine(root, "long", 15, "25%") + InLine(root, "short", 8, ""),
            _ => null,
        };
        return ads == null ? null : $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><VAST version=\"4.0\">{ads}</VAST>";
    }
}
