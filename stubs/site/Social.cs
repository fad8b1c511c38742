// Part of the site's stand-in (see Program.cs): private messages, friends, notifications and
// support tickets. Social posts carry the session's csrf token; a wrong one is answered 403.
using System.Text.Json.Nodes;

namespace StandInSite;

public static class Social
{
    sealed class Conv
    {
        public int Id;
        public required string A, B;
        public readonly List<(long Id, string From, string Body, long At)> Msgs = new();
        public readonly Dictionary<string, long> Read = new();
        public readonly HashSet<string> BlockedBy = new();
        public string Other(string me) => me == A ? B : A;
    }

    sealed class Ticket
    {
        public int Id;
        public required string Owner, Cat, Subject;
        public string Status = "open";
        public long Updated = Store.Now;
        public readonly List<(bool Staff, long Ts, string Body, List<int> Photos)> Msgs = new();
    }

    static readonly List<Conv> Convs = new();
    static readonly List<(int Id, string From, string To)> Requests = new();
    static readonly HashSet<string> Friendships = new();
    static readonly List<Ticket> Tickets = new();
    static readonly Dictionary<int, (string Owner, byte[] Bytes, string Type)> Photos = new();
    static int _lastConv, _lastRequest, _lastTicket = 100, _lastPhoto;
    static long _lastDm;
    const int FriendLimit = 50, MaxPhotos = 4, MaxPhotoBytes = 5 * 1024 * 1024;

    static readonly (string Key, string Emoji, string Label)[] Cats =
    [
        ("compte", "👤", "Mon compte"), ("paiement", "💳", "Paiement et abonnement"), ("technique", "🛠️", "Problème technique"),
        ("signalement", "🚩", "Signaler un membre"), ("autre", "💬", "Autre"),
    ];
    static readonly Dictionary<string, string> StatusLabels = new() { ["open"] = "🟢 Ouvert", ["answered"] = "💬 Répondu", ["closed"] = "✅ Résolu" };

    static readonly (string K, string Icon, string Text, int Ago, string Href, bool Sticky)[] Notifs =
    [
        ("msg", "✉️", "Marco t'a écrit un message.", 300, "/account/messages.php", false),
        ("friend", "👥", "Lina veut devenir ton amie.", 3600, "/account/amis.php", false),
        ("live", "🔴", "Le prime commence !", 7200, "/live.php", false),
        ("replay", "🎬", "Le replay de Prime est en ligne.", 90000, "/replays.php", false),
        ("ticket", "🎧", "Le support a répondu à ton ticket.", 180000, "/account/signalements.php", false),
        ("offer", "👑", "Découvre les offres VIP.", 260000, "/account/subscription.php", true),
    ];

    static bool IsMember(string pseudo) => Store.Members.Contains(pseudo, StringComparer.OrdinalIgnoreCase) || Store.Accounts.ContainsKey(pseudo);
    static string Name(string pseudo) => Store.Members.FirstOrDefault(m => m.Equals(pseudo, StringComparison.OrdinalIgnoreCase)) ?? Store.Accounts[pseudo].Pseudo;
    static string Pair(string a, string b) => string.Join('|', new[] { a.ToLowerInvariant(), b.ToLowerInvariant() }.Order());
    static IEnumerable<Conv> Mine(string me) => Convs.Where(c => c.A == me || c.B == me);

    static Conv Open(string a, string b)
    {
        var conv = Mine(a).FirstOrDefault(c => c.Other(a) == b);
        if (conv == null) Convs.Add(conv = new Conv { Id = ++_lastConv, A = a, B = b });
        return conv;
    }

    static Ticket NewTicket(string owner, string cat, string subject, string body, List<int> photos)
    {
        var t = new Ticket { Id = ++_lastTicket, Owner = owner, Cat = cat, Subject = subject };
        t.Msgs.Add((false, Store.Now, body, photos));
        Tickets.Add(t);
        return t;
    }

    /// <summary>What a new member finds: a friend request, a message and an answered ticket.</summary>
    public static void Welcome(string pseudo)
    {
        Requests.Add((++_lastRequest, "Lina", pseudo));
        Open("Marco", pseudo).Msgs.Add((++_lastDm, "Marco", "Salut ! Tu regardes le prime ce soir ?", Store.Now - 300));
        var t = NewTicket(pseudo, "paiement", "Question sur mon abonnement", "Comment passer VIP depuis l'appli ?", new());
        t.Msgs.Add((true, Store.Now, "Depuis le menu, « Passer VIP » ouvre les offres.", new()));
        t.Status = "answered";
    }

    static IResult? CsrfRefused(Account me, IFormCollection form) =>
        form["csrf"] == me.Csrf ? null : Results.Json(new { error = "csrf", msg = "Session expirée, recharge la page." }, statusCode: 403);

    static IResult Msg(string msg, int status = 200, string error = "") =>
        Results.Json(status == 200 ? new JsonObject { ["msg"] = msg } : new JsonObject { ["error"] = error, ["msg"] = msg }, statusCode: status);

    static object TicketView(Ticket t) => new { id = t.Id, emoji = Cats.First(c => c.Key == t.Cat).Emoji, subject = t.Subject, status = t.Status, status_label = StatusLabels[t.Status] };

    public static void Map(WebApplication app)
    {
        app.MapGet("/sys/dm.php", (HttpContext http, string? a, string? p, int? c, long? since) =>
        {
            if (Store.Me(http) is not { } me) return Store.NotLogged();
            string self = me.Pseudo;
            lock (Store.Gate)
                switch (a)
                {
                    case "list":
                        return Results.Json(new
                        {
                            convs = Mine(self).Where(x => x.Msgs.Count > 0).OrderByDescending(x => x.Msgs[^1].Id).Select(x => new
                            {
                                id = x.Id, with = new { name = x.Other(self), avatar = "" },
                                unread = x.Msgs.Count(m => m.From != self && m.Id > x.Read.GetValueOrDefault(self)),
                                mine = x.Msgs[^1].From == self, last = x.Msgs[^1].Body,
                            }),
                        });
                    case "who":
                        p = p?.Trim() ?? "";
                        if (!IsMember(p)) return Results.Json(new { can = false, conv = 0, why = "Aucun membre ne porte ce pseudo." });
                        string other = Name(p);
                        if (other == self) return Results.Json(new { can = false, conv = 0, why = "Tu ne peux pas t'écrire à toi-même." });
                        var existing = Mine(self).FirstOrDefault(x => x.Other(self) == other);
                        return existing is { BlockedBy.Count: > 0 }
                            ? Results.Json(new { can = false, conv = existing.Id, why = "Cette conversation est bloquée." })
                            : Results.Json(new { can = true, conv = existing?.Id ?? 0, why = "" });
                    case "thread":
                        var thread = Mine(self).FirstOrDefault(x => x.Id == c);
                        if (thread == null) return Store.Err(404, "unknown", "Conversation introuvable.");
                        if (thread.Msgs.Count > 0) thread.Read[self] = thread.Msgs[^1].Id;
                        return Results.Json(new
                        {
                            msgs = thread.Msgs.Where(m => m.Id > (since ?? 0)).Select(m => new
                            {
                                id = m.Id, mine = m.From == self, deleted = false, body = m.Body,
                                when = DateTimeOffset.FromUnixTimeSeconds(m.At).ToLocalTime().ToString("dd/MM HH:mm"),
                            }),
                        });
                    default:
                        return Store.Err(400, "bad_action", "Action inconnue.");
                }
        });

        app.MapPost("/sys/dm.php", async (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            var form = await c.Request.ReadFormAsync();
            if (CsrfRefused(me, form) is { } refused) return refused;
            string self = me.Pseudo, action = form["a"].ToString();
            lock (Store.Gate)
            {
                Conv? conv = int.TryParse(form["c"], out var id) ? Mine(self).FirstOrDefault(x => x.Id == id) : null;
                if (action == "send" && conv == null && form["to"].ToString() is { Length: > 0 } to)
                {
                    if (!IsMember(to)) return Msg("Aucun membre ne porte ce pseudo.", 404, "unknown");
                    if (Name(to) == self) return Msg("Tu ne peux pas t'écrire à toi-même.", 400, "self");
                    conv = Open(self, Name(to));
                }
                if (conv == null) return Msg("Conversation introuvable.", 404, "unknown");
                switch (action)
                {
                    case "send":
                        string body = form["body"].ToString().Trim();
                        if (body == "") return Msg("Message vide.", 400, "empty");
                        if (conv.BlockedBy.Count > 0) return Msg("Cette conversation est bloquée.", 403, "blocked");
                        conv.Msgs.Add((++_lastDm, self, body, Store.Now));
                        return Results.Json(new { conv = conv.Id });
                    case "report":
                        return Msg("Conversation signalée à la modération.");
                    case "block":
                        conv.BlockedBy.Add(self);
                        return Msg($"{conv.Other(self)} ne peut plus t'écrire.");
                    default:
                        return Msg("Action inconnue.", 400, "bad_action");
                }
            }
        });

        app.MapGet("/sys/friends.php", (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            lock (Store.Gate)
            {
                var friends = Store.Members.Concat(Store.Accounts.Values.Select(x => x.Pseudo)).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(n => Friendships.Contains(Pair(n, me.Pseudo))).ToList();
                return Results.Json(new
                {
                    csrf = me.Csrf, count = friends.Count, limit = FriendLimit,
                    @in = Requests.Where(r => r.To == me.Pseudo).Select(r => new { id = r.Id, name = r.From, avatar = "" }),
                    friends = friends.Select(n => new { name = n, avatar = "", online = Store.Accounts.ContainsKey(n) }),
                });
            }
        });

        app.MapPost("/sys/friends.php", async (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            var form = await c.Request.ReadFormAsync();
            if (CsrfRefused(me, form) is { } refused) return refused;
            string self = me.Pseudo;
            lock (Store.Gate)
            {
                int.TryParse(form["uid"], out var uid);
                var request = Requests.FirstOrDefault(r => r.Id == uid && r.To == self);
                switch (form["a"].ToString())
                {
                    case "add":
                        string to = form["to"].ToString().Trim();
                        if (!IsMember(to)) return Msg("Aucun membre ne porte ce pseudo.", 404, "unknown");
                        to = Name(to);
                        if (to == self) return Msg("Tu ne peux pas t'ajouter toi-même.", 400, "self");
                        if (Friendships.Contains(Pair(to, self))) return Msg($"{to} fait déjà partie de tes amis.", 409, "already");
                        if (Requests.Any(r => r.From == self && r.To == to)) return Msg($"Demande déjà envoyée à {to}.", 409, "already");
                        if (Friendships.Count(f => f.Split('|').Contains(self.ToLowerInvariant())) >= FriendLimit)
                            return Msg("Ta liste d'amis est pleine.", 403, "limit");
                        Requests.Add((++_lastRequest, self, to));
                        return Msg($"Demande envoyée à {to}.");
                    case "accept":
                        if (request == default) return Msg("Demande introuvable.", 404, "unknown");
                        Requests.Remove(request);
                        Friendships.Add(Pair(request.From, self));
                        return Msg($"{request.From} fait maintenant partie de tes amis.");
                    case "decline":
                        if (request == default) return Msg("Demande introuvable.", 404, "unknown");
                        Requests.Remove(request);
                        return Msg("Demande refusée.");
                    default:
                        return Msg("Action inconnue.", 400, "bad_action");
                }
            }
        });

        app.MapGet("/sys/notifs.php", (HttpContext c) => Store.Me(c) is not { } me ? Store.NotLogged() : Results.Json(new
        {
            csrf = me.Csrf,
            items = Notifs.Select(n => new { k = n.K, icon = n.Icon, text = n.Text, ts = Store.Now - n.Ago, href = n.Href, sticky = n.Sticky, seen = me.NotifsSeen.Contains(n.K) }),
        }));

        // Marks the k[] notifications seen; sticky ones stay.
        app.MapPost("/sys/notifs.php", async (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            var form = await c.Request.ReadFormAsync();
            if (CsrfRefused(me, form) is { } refused) return refused;
            if (form["a"] != "seen") return Store.Err(400, "bad_action", "Action inconnue.");
            lock (Store.Gate)
                return Results.Json(new { seen = form["k[]"].Count(k => Notifs.Any(n => n.K == k && !n.Sticky) && me.NotifsSeen.Add(k!)) });
        });

        app.MapGet("/api/v1/tickets.php", (HttpContext c, int? id) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            lock (Store.Gate)
            {
                var mine = Tickets.Where(t => t.Owner == me.Pseudo).ToList();
                if (id == null)
                    return Results.Json(new
                    {
                        csrf = me.Csrf,
                        tickets = mine.OrderByDescending(t => t.Updated).Select(t => new
                        {
                            id = t.Id, emoji = Cats.First(x => x.Key == t.Cat).Emoji, subject = t.Subject, status_label = StatusLabels[t.Status], updated_at = t.Updated,
                        }),
                        cats = Cats.Select(x => new { key = x.Key, emoji = x.Emoji, label = x.Label }),
                    });
                var ticket = mine.FirstOrDefault(t => t.Id == id);
                if (ticket == null) return Store.Err(404, "unknown", "Ticket introuvable.");
                return Results.Json(new
                {
                    csrf = me.Csrf, can_reply = ticket.Status != "closed", ticket = TicketView(ticket),
                    msgs = ticket.Msgs.Select(m => new { staff = m.Staff, ts = m.Ts, body = m.Body, photos = m.Photos }),
                });
            }
        });

        app.MapPost("/api/v1/tickets.php", async (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            var form = await c.Request.ReadFormAsync();
            if (form["csrf"] != me.Csrf) return Store.Err(403, "csrf", "Session expirée, recharge la page.");
            string body = form["body"].ToString().Trim();
            if (form.Files.Count > MaxPhotos) return Store.Err(400, "too_many_photos", $"{MaxPhotos} photos maximum.");
            if (form.Files.Any(f => f.Length > MaxPhotoBytes)) return Store.Err(413, "photo_too_big", "5 Mo maximum par photo.");
            var files = new List<(byte[] Bytes, string Type)>();
            foreach (var f in form.Files)
            {
                using var copy = new MemoryStream();
                await f.CopyToAsync(copy);
                files.Add((copy.ToArray(), Path.GetExtension(f.FileName).ToLowerInvariant() switch
                {
                    ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp", _ => "application/octet-stream",
                }));
            }
            lock (Store.Gate)
            {
                List<int> Keep() => files.Select(f => { Photos[++_lastPhoto] = (me.Pseudo, f.Bytes, f.Type); return _lastPhoto; }).ToList();
                switch (form["a"].ToString())
                {
                    case "create":
                        string cat = form["cat"].ToString(), subject = form["subject"].ToString().Trim();
                        if (Cats.All(x => x.Key != cat)) return Store.Err(400, "bad_cat", "Choisis une catégorie.");
                        if (subject == "" || body == "") return Store.Err(400, "empty", "Le sujet et le message sont obligatoires.");
                        string target = form["target"].ToString().Trim();
                        return Results.Json(new { id = NewTicket(me.Pseudo, cat, subject, target == "" ? body : $"{body}\n\nMembre concerné : {target}", Keep()).Id });
                    case "reply":
                        var ticket = Tickets.FirstOrDefault(t => t.Owner == me.Pseudo && t.Id.ToString() == form["id"]);
                        if (ticket == null) return Store.Err(404, "unknown", "Ticket introuvable.");
                        if (ticket.Status == "closed") return Store.Err(403, "closed", "Ce ticket est résolu.");
                        if (body == "" && files.Count == 0) return Store.Err(400, "empty", "Écris un message.");
                        ticket.Msgs.Add((false, Store.Now, body, Keep()));
                        ticket.Status = "open";
                        ticket.Updated = Store.Now;
                        return Results.Json(new { id = ticket.Id });
                    default:
                        return Store.Err(400, "bad_action", "Action inconnue.");
                }
            }
        });

        app.MapGet("/ticket_file.php", (HttpContext c, int? id) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            lock (Store.Gate)
                return id is { } key && Photos.TryGetValue(key, out var photo) && photo.Owner == me.Pseudo
                    ? Results.Bytes(photo.Bytes, photo.Type) : Store.Err(404, "unknown", "Photo introuvable.");
        });
    }
}
