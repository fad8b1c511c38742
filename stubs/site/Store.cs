// Part of the site's stand-in (see Program.cs): members, sessions and the helpers of every part.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandInSite;

/// <summary>A member with a session: what each part of the site keeps for it.</summary>
public sealed class Account
{
    public required string Pseudo;
    public readonly string Csrf = Store.Token();
    public readonly string Nonce = Store.Token();
    public long Day;
    public int GateUsed, LiveUsed, ReplaysUsed, Catchup = 2;
    public DateTime? GateUntil;
    public bool Granted;
    public DateTime? ReplayWait, Cooldown;
    public bool ReplayClaimed;
    public readonly List<Recording> Recordings = new();
    public readonly HashSet<string> NotifsSeen = new();

    /// <summary>Daily counters start again each day.</summary>
    public Account Today()
    {
        long day = Store.Now / 86400;
        if (day != Day) { Day = day; GateUsed = LiveUsed = ReplaysUsed = 0; }
        return this;
    }
}

public sealed record Recording(string Id, string Label, long Start, long End);

public static class Store
{
    /// <summary>One lock for all the state: the stand-in serves one person at a time.</summary>
    public static readonly object Gate = new();
    public static readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, string> Sessions = new();
    /// <summary>Other members, there before anyone signs in.</summary>
    public static readonly string[] Members = ["Lina", "Marco", "Sofia", "Noah"];
    public const int GateMinutes = 20, LiveFreeSeconds = 600, ReplaysPerDay = 3;

    public static string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string Root(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    public static IResult Err(int status, string code, string message, object? more = null)
    {
        var body = new JsonObject { ["error"] = code, ["message"] = message };
        if (more != null)
            foreach (var (k, v) in JsonSerializer.SerializeToNode(more)!.AsObject()) body[k] = v?.DeepClone();
        return Results.Json(body, statusCode: status);
    }

    public static IResult NotLogged() => Err(401, "not_logged", "Connecte-toi pour continuer.");

    public static Account? Me(HttpContext c)
    {
        lock (Gate)
            return c.Request.Cookies["sid"] is { } sid && Sessions.TryGetValue(sid, out var pseudo)
                ? Accounts[pseudo].Today() : null;
    }

    /// <summary>Opens a session for the nickname, making the member on its first sign-in.</summary>
    public static string SignIn(string pseudo)
    {
        lock (Gate)
        {
            if (!Accounts.ContainsKey(pseudo))
            {
                Accounts[pseudo] = new Account { Pseudo = pseudo };
                Social.Welcome(pseudo);
            }
            var sid = Token();
            Sessions[sid] = Accounts[pseudo].Pseudo;
            return sid;
        }
    }

    public static void SignOut(HttpContext c)
    {
        lock (Gate) if (c.Request.Cookies["sid"] is { } sid) Sessions.Remove(sid);
    }

    public static string Str(JsonNode? n, string key) => n?[key]?.ToString() ?? "";
    public static long Num(JsonNode? n, string key) => long.TryParse(Str(n, key), out var v) ? v : 0;
}
