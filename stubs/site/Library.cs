// Part of the site's stand-in (see Program.cs): replays with their free daily access, the
// encrypted VOD playlists that the app reads through its relay, and the recordings.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandInSite;

/// <summary>
/// Builds replays from the current date instead of storing them: each program has four a month, and
/// Find rebuilds one from its vid alone. A free replay takes three calls in order: replay_access
/// start, then claim once AccessWait has passed, then vod_open, which spends the claim, counts a
/// daily use, starts the cooldown and adds the vid to Opened; the playlist and key endpoints answer
/// only for vids in that set. Every segment request returns the same clip, encrypted once with a
/// random key and a fixed IV. Recordings are two-hour slots, booked or recovered against a quota of
/// three.
/// </summary>
public static class Library
{
    sealed record Program(string Key, string Emoji, string Title);
    sealed record Item(string Vid, string Label, string Kind, string Date, int Duration, bool Ready, bool Dead, string DeadReason, long PublicIn);

    static readonly Program[] Programs = [new("prime", "🌟", "Prime"), new("quoti", "📺", "Quotidienne"), new("after", "🌙", "After")];
    static readonly CultureInfo Fr = new("fr-FR");
    const int AccessWait = 3, CooldownSeconds = 60, RecordingQuota = 3, Segment = 4;
    static readonly byte[] Key = RandomNumberGenerator.GetBytes(16);
    static readonly byte[] Iv = new byte[16];
    static readonly Lazy<byte[]> Encrypted = new(() =>
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        return aes.EncryptCbc(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "media", "clip.ts")), Iv);
    });
    static readonly Dictionary<string, HashSet<string>> Opened = new();

    static DateTime Month(int back) { var now = DateTime.UtcNow; return new DateTime(now.Year, now.Month, 1).AddMonths(-back); }

    /// <summary>Four replays a program and month: one to watch, one not public yet, one in preparation, one gone.</summary>
    static IEnumerable<Item> Items(Program p, DateTime month) => Enumerable.Range(1, 4).Select(i =>
    {
        var day = month.AddDays(i * 5);
        // At Store.Now 7800, item 2 gets PublicIn 3600 - 7800 % 3600 = 3000, so vod_open refuses
        // it until the next multiple of 3600; durations run from 4200 for i = 1 to 6000 for i = 4.
        return new Item($"{p.Key}-{month:yyyy-MM}-{i}", $"{p.Title} du {day.ToString("d MMMM", Fr)}", p.Title, day.ToString("yyyy-MM-dd"),
            3600 + i * 600, i != 3, i == 4, i == 4 ? "Les droits de ce replay ont expiré." : "", i == 2 ? 3600 - Store.Now % 3600 : 0);
    });

    static Item? Find(string vid)
    {
        var m = Regex.Match(vid, @"^(\w+)-(\d{4})-(\d{2})-\d$");
        var p = Programs.FirstOrDefault(x => x.Key == m.Groups[1].Value);
        return m.Success && p != null ? Items(p, new DateTime(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), 1)).FirstOrDefault(i => i.Vid == vid) : null;
    }

    static IEnumerable<Recording> Slots() => Enumerable.Range(1, 6).Select(k =>
    {
        long start = (Store.Now / 7200 + k) * 7200;
        return new Recording("s" + start, "Live 24/24 · " + DateTimeOffset.FromUnixTimeSeconds(start).ToLocalTime().ToString("HH:mm"), start, start + 7200);
    });

    static IEnumerable<Recording> Recoverable(Account me) => Enumerable.Range(0, 2).Select(k =>
    {
        long start = Store.Now / 86400 * 86400 - 86400 + (20 + 2 * k) * 3600;
        return new Recording("c" + start, "Live 24/24 · hier " + DateTimeOffset.FromUnixTimeSeconds(start).ToLocalTime().ToString("HH:mm"), start, start + 7200);
    }).Where(r => me.Recordings.All(x => x.Id != r.Id));

    static string Status(Recording r) =>
        Store.Now < r.Start ? "scheduled" : Store.Now < r.End ? "recording" : Store.Now < r.End + 60 ? "processing" : "ready";

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/replays.php", (HttpContext c, string? p, string? mois, string? peek) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            if (peek == "1")
                return Results.Json(new JsonObject
                {
                    ["premium"] = false,
                    ["ads"] = new JsonObject
                    {
                        ["replay_preroll"] = 1, ["replay_mid_mins"] = 10, ["break_ads"] = 1, ["skip_sec"] = 5,
                        ["vip_pitch"] = "Les replays sans pub avec le VIP", ["tags"] = Live.Tags(Store.Root(c)),
                    },
                });
            var program = Programs.FirstOrDefault(x => x.Key == p) ?? Programs[0];
            var months = Enumerable.Range(0, 2).Select(Month).ToList();
            var month = months.FirstOrDefault(m => m.ToString("yyyy-MM") == mois, months[0]);
            return Results.Json(new
            {
                program = new { key = program.Key },
                month = new { ym = month.ToString("yyyy-MM") },
                programs = Programs.Select(x => new { key = x.Key, emoji = x.Emoji, title = x.Title }),
                months = months.Select(m => new { ym = m.ToString("yyyy-MM"), label = m.ToString("MMMM yyyy", Fr) }),
                quota = new { remaining = Math.Max(0, Store.ReplaysPerDay - me.ReplaysUsed), limit = Store.ReplaysPerDay },
                items = Items(program, month).Select(i => new
                {
                    vid = i.Vid, label = i.Label, kind = i.Kind, date = i.Date, duration = i.Duration,
                    ready = i.Ready, dead = i.Dead, dead_reason = i.DeadReason, public_in = i.PublicIn,
                }),
            });
        });

        // Free access to a replay: start a short wait, then claim it once the wait is over.
        app.MapPost("/sys/replay_access.php", async (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            string a = (await c.Request.ReadFormAsync())["a"].ToString();
            var now = DateTime.UtcNow;
            lock (Store.Gate)
            {
                if (a == "claim")
                {
                    // The claim is accepted from one second before the wait ends: a wait started
                    // at t with AccessWait 3 can be claimed from t + 2.
                    if (me.ReplayWait is not { } wait || now < wait.AddSeconds(-1))
                        return Store.Err(403, "wait_required", "L'attente n'est pas terminée.");
                    me.ReplayWait = null;
                    me.ReplayClaimed = true;
                    return Results.Json(new { granted = true, remaining = 0 });
                }
                if (a != "start") return Store.Err(400, "bad_action", "Action inconnue.");
                if (me.ReplaysUsed >= Store.ReplaysPerDay) return Store.Err(403, "daily_limit", "Plus de replay gratuit aujourd'hui.");
                if (me.Cooldown > now)
                    return Store.Err(429, "cooldown", "Patiente avant le prochain replay.", new { @in = (int)Math.Ceiling((me.Cooldown.Value - now).TotalSeconds) });
                if (me.ReplayClaimed) return Results.Json(new { granted = true, remaining = 0 });
                me.ReplayWait = now.AddSeconds(AccessWait);
                return Results.Json(new { granted = false, remaining = AccessWait });
            }
        });

        app.MapGet("/sys/vod_open.php", (HttpContext c, string? v) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            v ??= "";
            lock (Store.Gate)
            {
                int duration;
                if (v.StartsWith("rec-"))
                {
                    var rec = me.Recordings.FirstOrDefault(r => "rec-" + r.Id == v);
                    if (rec == null) return Store.Err(404, "unknown", "Enregistrement introuvable.");
                    if (Status(rec) != "ready") return Store.Err(409, "preparing", "Enregistrement pas encore prêt.");
                    duration = (int)(rec.End - rec.Start);
                }
                else
                {
                    var item = Find(v);
                    if (item == null) return Store.Err(404, "unknown", "Replay introuvable.");
                    if (item.Dead) return Store.Err(410, "unavailable", item.DeadReason);
                    if (!item.Ready) return Store.Err(409, "preparing", "Replay en préparation.");
                    if (item.PublicIn > 0) return Store.Err(403, "not_public_yet", "Bientôt en gratuit.");
                    if (!me.ReplayClaimed) return Store.Err(403, "wait_required", "Accès gratuit à demander d'abord.");
                    me.ReplayClaimed = false;
                    me.ReplaysUsed++;
                    me.Cooldown = DateTime.UtcNow.AddSeconds(CooldownSeconds);
                    duration = item.Duration;
                }
                (Opened.TryGetValue(me.Pseudo, out var set) ? set : Opened[me.Pseudo] = new()).Add(v);
                string src = "/sys/vod_pl.php?v=" + Uri.EscapeDataString(v);
                // The free replays left are told for a replay only, not for a recording.
                return v.StartsWith("rec-") ? Results.Json(new { src, duration, tier = "sd" })
                    : Results.Json(new { src, duration, tier = "sd", remaining = Store.ReplaysPerDay - me.ReplaysUsed });
            }
        });

        // The replay's playlists and key: only for a session that opened it.
        bool Allowed(HttpContext c, string? v)
        {
            lock (Store.Gate) return Store.Me(c) is { } me && v != null && Opened.TryGetValue(me.Pseudo, out var set) && set.Contains(v);
        }
        app.MapGet("/sys/vod_pl.php", (HttpContext c, string? v, string? q) =>
        {
            if (!Allowed(c, v)) return Store.Err(403, "forbidden", "Replay non ouvert.");
            string vid = Uri.EscapeDataString(v!);
            if (q == null)
                return Results.Text($"#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=854x480\nvod_pl.php?v={vid}&q=480\n", "application/vnd.apple.mpegurl");
            int duration = Find(v!)?.Duration ?? 7200;
            var m = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:{Segment}\n#EXT-X-PLAYLIST-TYPE:VOD\n");
            m.Append($"#EXT-X-KEY:METHOD=AES-128,URI=\"vod_key.php?v={vid}\",IV=0x{Convert.ToHexString(Iv)}\n");
            for (int s = 0; s < duration / Segment; s++) m.Append($"#EXTINF:{Segment}.0,\n/media/vod.ts?v={vid}&s={s}\n");
            return Results.Text(m.Append("#EXT-X-ENDLIST\n").ToString(), "application/vnd.apple.mpegurl");
        });
        app.MapGet("/sys/vod_key.php", (HttpContext c, string? v) =>
            Allowed(c, v) ? Results.Bytes(Key, "application/octet-stream") : Store.Err(403, "forbidden", "Replay non ouvert."));
        app.MapGet("/media/vod.ts", () => Results.Bytes(Encrypted.Value, "video/mp2t"));

        app.MapGet("/api/v1/recordings.php", (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            lock (Store.Gate)
                return Results.Json(new
                {
                    enabled = true,
                    quota = new { remaining = Math.Max(0, RecordingQuota - me.Recordings.Count), quota = RecordingQuota },
                    mine = me.Recordings.Select(r => new
                    {
                        id = r.Id, status = Status(r), label = r.Label, start_ts = r.Start, end_ts = r.End,
                        vod_id = Status(r) == "ready" ? "rec-" + r.Id : "", expire_at = r.End + 7 * 86400,
                    }),
                    recoverable = Recoverable(me).Select(r => new { id = r.Id, label = r.Label, start_ts = r.Start, end_ts = r.End }),
                    catchup = new { remaining = me.Catchup },
                    slots = Slots().Select(r => new { program = "live24", start_ts = r.Start, end_ts = r.End, label = r.Label, scene = "salon" }),
                });
        });

        app.MapPost("/api/v1/recordings.php", async (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            var body = await JsonNode.ParseAsync(c.Request.Body);
            string id = Store.Str(body, "id");
            lock (Store.Gate)
                switch (Store.Str(body, "action"))
                {
                    case "book":
                        var slot = Slots().FirstOrDefault(s => s.Start == Store.Num(body, "start_ts"));
                        if (slot == null) return Store.Err(400, "bad_slot", "Ce créneau n'est plus disponible.");
                        if (me.Recordings.Any(r => r.Id == slot.Id)) return Store.Err(409, "already", "Ce créneau est déjà programmé.");
                        if (me.Recordings.Count >= RecordingQuota) return Store.Err(403, "quota", "Plus de place pour un enregistrement.");
                        me.Recordings.Add(slot);
                        return Results.Json(new { message = "Enregistrement programmé." });
                    case "recover":
                        var past = Recoverable(me).FirstOrDefault(r => r.Id == id);
                        if (past == null) return Store.Err(404, "unknown", "Ce créneau ne peut pas être récupéré.");
                        if (me.Catchup <= 0) return Store.Err(403, "catchup", "Plus de rattrapage disponible.");
                        if (me.Recordings.Count >= RecordingQuota) return Store.Err(403, "quota", "Plus de place pour un enregistrement.");
                        me.Catchup--;
                        me.Recordings.Add(past);
                        return Results.Json(new { message = "Enregistrement récupéré." });
                    case "cancel":
                        return me.Recordings.RemoveAll(r => r.Id == id) > 0
                            ? Results.Json(new { message = "Enregistrement retiré." })
                            : Store.Err(404, "unknown", "Enregistrement introuvable.");
                    default:
                        return Store.Err(400, "bad_action", "Action inconnue.");
                }
        });
    }
}
