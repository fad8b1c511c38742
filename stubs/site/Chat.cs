// Part of the site's stand-in (see Program.cs): the chat of the direct, one in-memory room per
// channel, with its quiz, VIP poll and VIP draw, and the websocket that pushes new messages.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandInSite;

/// <summary>
/// Keeps all chat messages of every room in one static list guarded by Store.Gate, numbered by a
/// running id, and serves them through one POST endpoint whose action field picks the work; fetch
/// returns messages after since_id, capped at the last 150, plus deleted ids and per-viewer
/// reaction counts. The quiz and the poll share rounds from Round and store answers keyed by room,
/// round start and pseudo, so each pseudo keeps one answer or vote per round. A socket first needs
/// a one-use token from wstoken; Push then sends new messages, deletions and presence counts to
/// open sockets, one batch at a time through Sending.
/// </summary>
public static class Chat
{
    sealed class Message
    {
        public long Id, ReplyTo;
        public required string Room, Type, Pseudo, Text;
        public string Role = "";
        public DateTime At = DateTime.Now;
        public bool Deleted;
        public readonly Dictionary<string, HashSet<string>> Reacts = new();
    }

    sealed record Quiz(string Question, string[] Choices, string Answer);

    const int MaxLen = 300, Cycle = 600;
    static readonly List<Message> Messages = new();
    static long _lastId;
    static readonly string DrawCode = "VIP-" + RandomNumberGenerator.GetHexString(6);
    static readonly HashSet<string> DrawEntries = new();
    static readonly Dictionary<string, string> Answers = new(), Votes = new(), WsTokens = new();
    static readonly Dictionary<WebSocket, (string Room, string Pseudo)> Sockets = new();
    static readonly SemaphoreSlim Sending = new(1);
    static readonly Quiz[] Quizzes =
    [
        new("Combien de candidats sont entrés dans la maison ?", ["12", "16", "20"], "B"),
        new("De quelle couleur est le salon ?", ["Rose", "Cyan", "Or"], "A"),
    ];
    static readonly string[] PollOptions = ["Lina", "Marco", "Sofia"];

    static Chat()
    {
        Post("pub", "system", "MideTro", "Bienvenue dans le chat du direct ! Le règlement : /regles/chat.php");
        Post("pub", "user", "Lina", "Salut tout le monde 👋").Role = "mod";
        Post("pub", "user", "Marco", "Ce soir c'est la finale 🔥");
        Post("pub", "system", "MideTro", $"🎁 Concours VIP : tape le code {DrawCode} pour tenter de gagner un mois de VIP !");
        Post("prime", "system", "MideTro", "Le chat de Prime est ouvert.");
    }

    static Message Post(string room, string type, string pseudo, string text, long replyTo = 0)
    {
        var m = new Message { Id = ++_lastId, Room = room, Type = type, Pseudo = pseudo, Text = text, ReplyTo = replyTo };
        Messages.Add(m);
        return m;
    }

    /// <summary>VIP rooms refuse free accounts, and every account here is free.</summary>
    static string? Refusal(string room) => room switch
    {
        "vip" or "coulisses" => "vip_only",
        "vipplus" => "vipplus_only",
        _ => null,
    };

    static JsonObject View(Message m, string viewer)
    {
        var reply = Messages.FirstOrDefault(x => x.Id == m.ReplyTo);
        var reacts = new JsonObject();
        foreach (var (emoji, who) in m.Reacts.Where(r => r.Value.Count > 0))
            reacts[emoji] = new JsonObject { ["n"] = who.Count, ["me"] = who.Contains(viewer) };
        return new JsonObject
        {
            ["id"] = m.Id, ["type"] = m.Type, ["pseudo"] = m.Pseudo, ["role"] = m.Role, ["donor"] = "",
            ["time"] = m.At.ToString("HH:mm"), ["avatar"] = "", ["message"] = m.Text,
            ["reply_to"] = m.ReplyTo, ["reply_pseudo"] = reply?.Pseudo ?? "",
            ["reply_excerpt"] = reply == null ? "" : reply.Text[..Math.Min(60, reply.Text.Length)],
            ["reactions"] = reacts,
        };
    }

    /// <summary>
    /// With Cycle 600 and Store.Now 1000, started is 1000 / 600 * 600 = 600 and left is 600 + 600 -
    /// 1000 = 200; Game then shows Quizzes[600 / 600 % 2], the second quiz.
    /// </summary>
    static (long Started, int Left) Round() { long started = Store.Now / Cycle * Cycle; return (started, (int)(started + Cycle - Store.Now)); }

    static JsonObject Game()
    {
        var (started, left) = Round();
        var quiz = Quizzes[started / Cycle % Quizzes.Length];
        var choices = new JsonObject();
        for (int i = 0; i < quiz.Choices.Length; i++) choices[((char)('A' + i)).ToString()] = quiz.Choices[i];
        return new JsonObject { ["started"] = started, ["type"] = "quiz", ["question"] = quiz.Question, ["prompt"] = "", ["left"] = left, ["mcq"] = true, ["choices"] = choices };
    }

    static JsonObject Poll(string room, string pseudo)
    {
        var (started, left) = Round();
        string prefix = $"{room}/{started}/";
        var votes = Votes.Where(v => v.Key.StartsWith(prefix)).Select(v => int.Parse(v.Value)).ToList();
        var poll = new JsonObject
        {
            ["q"] = "Qui mérite de rester cette semaine ?", ["opts"] = new JsonArray(PollOptions.Select(o => (JsonNode)o).ToArray()),
            ["counts"] = new JsonArray(PollOptions.Select((_, i) => (JsonNode)votes.Count(v => v == i)).ToArray()),
            ["total"] = votes.Count, ["closed"] = false, ["left"] = left,
        };
        if (Votes.TryGetValue(prefix + pseudo, out var mine)) poll["mine"] = int.Parse(mine);
        return poll;
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/chat/api.php", async (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            var body = await JsonNode.ParseAsync(c.Request.Body);
            string action = Store.Str(body, "action"), pseudo = me.Pseudo;
            lock (Store.Gate)
            {
                var target = Messages.FirstOrDefault(m => m.Id == Store.Num(body, "msg_id") && !m.Deleted);
                // react and report take the room from the targeted message rather than from
                // channel, so the VIP check below is made against the message's own room.
                string room = action is "react" or "report" ? target?.Room ?? "" : Store.Str(body, "channel");
                if (room == "") room = "pub";
                if (Refusal(room) is { } refused)
                    return Store.Err(403, refused, refused == "vip_only" ? "Salon réservé aux VIP." : "Salon réservé aux VIP+.");
                switch (action)
                {
                    case "boot":
                        return Results.Json(new { me = new { pseudo, is_vip = false, is_vip_plus = false }, maxlen = MaxLen, emojis = new { mine = Array.Empty<string>() } });
                    case "fetch":
                        long since = Store.Num(body, "since_id");
                        var inRoom = Messages.Where(m => m.Room == room).ToList();
                        var updates = new JsonObject();
                        foreach (var m in inRoom.Where(m => m.Id <= since && !m.Deleted && m.Reacts.Count > 0))
                            updates[m.Id.ToString()] = View(m, pseudo)["reactions"]!.DeepClone();
                        return Results.Json(new JsonObject
                        {
                            ["messages"] = new JsonArray(inRoom.Where(m => m.Id > since && !m.Deleted).TakeLast(150).Select(m => (JsonNode)View(m, pseudo)).ToArray()),
                            ["deleted_ids"] = new JsonArray(inRoom.Where(m => m.Deleted).Select(m => (JsonNode)m.Id).ToArray()),
                            ["react_updates"] = updates,
                            ["online"] = Sockets.Values.Count(s => s.Room == room),
                            ["game"] = Game(), ["cpoll"] = Poll(room, pseudo),
                        });
                    case "send":
                        string text = Store.Str(body, "message").Trim();
                        if (text == "") return Store.Err(400, "empty", "Message vide.");
                        if (text.Length > MaxLen) return Store.Err(400, "too_long", $"{MaxLen} caractères maximum.");
                        if (text.StartsWith('/'))
                        {
                            string command = text.Split(' ')[0].ToLowerInvariant(), rest = text[command.Length..].Trim();
                            if (command == "/hype") return Sent(Post(room, "system", pseudo, $"⚡ {pseudo} lance la hype !"), "⚡ Hype envoyée !");
                            if (command != "/voix") return Store.Err(400, "unknown_command", "Commande inconnue.");
                            if (rest == "") return Store.Err(400, "empty_question", "Écris ta question après /voix.");
                            return Sent(Post(room, "system", pseudo, $"❓ Question de {pseudo} pour La Voix : {rest}"), "❓ Question envoyée à La Voix.");
                        }
                        long replyTo = Store.Num(body, "reply_to");
                        return Sent(Post(room, "user", pseudo, text, Messages.Any(m => m.Id == replyTo && m.Room == room) ? replyTo : 0), "");
                    case "react":
                        string emoji = Store.Str(body, "emoji");
                        if (target == null) return Store.Err(404, "unknown", "Message introuvable.");
                        if (emoji == "" || emoji.Length >= 12) return Store.Err(400, "bad_emoji", "Réaction invalide.");
                        var who = target.Reacts.TryGetValue(emoji, out var set) ? set : target.Reacts[emoji] = new();
                        if (!who.Remove(pseudo)) who.Add(pseudo);
                        return Results.Json(new { ok = true });
                    case "report":
                        // The stand-in's moderation takes every report: the message is removed.
                        if (target == null) return Store.Err(404, "unknown", "Message introuvable.");
                        target.Deleted = true;
                        _ = Push(target.Room, _ => new JsonObject { ["ev"] = "del", ["id"] = target.Id });
                        return Results.Json(new { ok = true });
                    case "quiz_answer":
                        var game = Game();
                        string answer = Store.Str(body, "answer"), key = $"{room}/{game["started"]}/{pseudo}";
                        if (Answers.ContainsKey(key)) return Store.Err(409, "already", "Tu as déjà répondu à cette question.", new { already = true });
                        if (game["choices"]![answer] == null) return Store.Err(400, "bad_answer", "Réponse inconnue.");
                        Answers[key] = answer;
                        string right = Quizzes[Store.Num(game, "started") / Cycle % Quizzes.Length].Answer;
                        return Results.Json(new { won = answer == right, info = answer == right ? "🎉 Bonne réponse !" : $"Raté : c'était la réponse {right}." });
                    case "poll_state":
                        return Results.Json(new { cpoll = Poll(room, pseudo) });
                    case "poll_vote":
                        long opt = Store.Num(body, "opt");
                        string vote = $"{room}/{Round().Started}/{pseudo}";
                        if (opt < 0 || opt >= PollOptions.Length) return Store.Err(400, "bad_option", "Choix inconnu.");
                        if (Votes.ContainsKey(vote)) return Store.Err(409, "already", "Tu as déjà voté.");
                        Votes[vote] = opt.ToString();
                        return Results.Json(new { cpoll = Poll(room, pseudo) });
                    case "vipcode":
                        if (Store.Str(body, "code") != DrawCode) return Store.Err(400, "bad_code", "Ce code ne correspond à aucun tirage.");
                        if (!DrawEntries.Add(pseudo)) return Store.Err(409, "already", "Tu participes déjà à ce tirage.");
                        return Results.Json(new { info = "🎁 Tu participes au tirage au sort !" });
                    case "wstoken":
                        string token = Store.Token();
                        WsTokens[token] = pseudo;
                        return Results.Json(new { token, url = (c.Request.IsHttps ? "wss://" : "ws://") + c.Request.Host + "/chat/ws" });
                    default:
                        return Store.Err(400, "unknown_action", "Action inconnue.");
                }
            }
        });

        app.Map("/chat/ws", async (HttpContext c, string? token, string? ch) =>
        {
            string room = ch ?? "pub", pseudo;
            lock (Store.Gate)
                if (!c.WebSockets.IsWebSocketRequest || token == null || !WsTokens.Remove(token, out pseudo!) || Refusal(room) != null)
                {
                    c.Response.StatusCode = 403;
                    return;
                }
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            lock (Store.Gate) Sockets[ws] = (room, pseudo);
            await Presence();
            var buffer = new byte[4096];
            try { while ((await ws.ReceiveAsync(buffer, c.RequestAborted)).MessageType != WebSocketMessageType.Close) { } }
            catch (Exception) { /* the app went away */ }
            lock (Store.Gate) Sockets.Remove(ws);
            await Presence();
        });
    }

    static IResult Sent(Message m, string info)
    {
        _ = Push(m.Room, viewer => new JsonObject { ["ev"] = "msg", ["msg"] = View(m, viewer) });
        return Results.Json(new { ok = true, id = m.Id, info });
    }

    static Task Presence()
    {
        int Count(string room) => Sockets.Values.Count(s => s.Room == room);
        return Push(null, _ => new JsonObject { ["ev"] = "n", ["pub"] = Count("pub"), ["vip"] = Count("vip"), ["vipplus"] = Count("vipplus") });
    }

    /// <summary>Sends an event to the sockets of a room, or of every room when room is null.</summary>
    static async Task Push(string? room, Func<string, JsonObject> ev)
    {
        List<(WebSocket Ws, string Text)> targets;
        lock (Store.Gate)
            targets = Sockets.Where(s => room == null || s.Value.Room == room).Select(s => (s.Key, ev(s.Value.Pseudo).ToJsonString())).ToList();
        await Sending.WaitAsync();
        try
        {
            foreach (var (ws, text) in targets)
                try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
                catch (Exception) { /* closed meanwhile */ }
        }
        finally { Sending.Release(); }
    }
}
