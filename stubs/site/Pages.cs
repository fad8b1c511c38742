// Part of the site's stand-in (see Program.cs): sign-in, the account and its web pages, the
// chat's rules, the app's free preview and the update feed.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace StandInSite;

/// <summary>
/// Serves sign-in and registration as the same form, where any non-empty pseudo and password get a
/// session cookie from Store.SignIn, then the account pages, the daily app-time gate and an update
/// feed signed with an RSA key generated anew at each start.
/// </summary>
public static class Pages
{
    static readonly Dictionary<string, (string Title, string Text)> AccountPages = new()
    {
        ["/account/"] = ("Mon espace", "Ton compte gratuit. Abonnement, appareils et sécurité sont dans les pages ci-dessous."),
        ["/account/subscription.php"] = ("Mon abonnement", "Compte gratuit : aucun abonnement actif."),
        ["/account/devices.php"] = ("Mes appareils", "Cet appareil est le seul connecté."),
        ["/account/security.php"] = ("Sécurité", "Ici, la connexion accepte tout mot de passe."),
        ["/account/phone.php"] = ("Vérification du numéro", "Aucune vérification par SMS n'est demandée ici."),
    };

    static readonly (string Name, string Price)[] Offers =
        [("👑 VIP", "4,99 € / mois"), ("💎 VIP+", "9,99 € / mois"), ("📡 Pass Live", "2,99 € / mois")];

    /// <summary>The update feed: signed with the stand-in's own key, never the maker's.</summary>
    static readonly RSA FeedKey = RSA.Create(2048);
    static readonly byte[] Installer = Encoding.UTF8.GetBytes("stand-in installer\n");
    const string FeedVersion = "99.0.0", FeedFile = "MideTro.live-setup-99.0.0.exe";

    static IResult Html(string title, string body, int status = 200) => Results.Content(
        $"<!doctype html><html lang=\"fr\"><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title>" +
        $"<body style=\"font-family:sans-serif;background:#0B0E22;color:#E9EBF7\"><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</body></html>",
        "text/html; charset=utf-8", Encoding.UTF8, status);

    static IResult SignInForm(string path, string title, string redirect, string error) => Html(title,
        (error == "" ? "" : $"<p style=\"color:#EF4444\">{WebUtility.HtmlEncode(error)}</p>") +
        $"<form method=\"post\" action=\"{path}\"><input type=\"hidden\" name=\"redirect\" value=\"{WebUtility.HtmlEncode(redirect)}\">" +
        "<p><label>Pseudo <input name=\"pseudo\"></label></p><p><label>Mot de passe <input name=\"password\" type=\"password\"></label></p>" +
        $"<p><button>{WebUtility.HtmlEncode(title)}</button></p></form>", error == "" ? 200 : 400);

    public static void Map(WebApplication app)
    {
        foreach (var (path, title) in new[] { ("/login.php", "Connexion"), ("/register.php", "Créer un compte") })
        {
            app.MapGet(path, (string? redirect) => SignInForm(path, title, redirect ?? "", ""));
            app.MapPost(path, async (HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                string pseudo = form["pseudo"].ToString().Trim(), password = form["password"].ToString(), redirect = form["redirect"].ToString();
                if (pseudo == "" || password == "")
                    return SignInForm(path, title, redirect, "Le pseudo et le mot de passe sont obligatoires.");
                c.Response.Cookies.Append("sid", Store.SignIn(pseudo), new CookieOptions { HttpOnly = true, Path = "/", SameSite = SameSiteMode.Lax });
                // Only a path of this site is followed.
                return Results.Redirect(redirect.StartsWith('/') && !redirect.StartsWith("//") ? redirect : "/account/");
            });
        }

        app.MapGet("/logout.php", (HttpContext c) =>
        {
            Store.SignOut(c);
            c.Response.Cookies.Delete("sid");
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/v1/me.php", (HttpContext c) => Store.Me(c) is { } me
            ? Results.Json(new
            {
                logged = true,
                user = new
                {
                    pseudo = me.Pseudo, avatar = "", staff = false, vip_plus = false,
                    vip = new { active = false, label = "", permanent = false, until = 0 },
                },
            })
            : Results.Json(new { logged = false }));

        // Free accounts get GateMinutes a day in the app; POST add counts the seconds used.
        app.MapMethods("/api/v1/app_gate.php", ["GET", "POST"], async (HttpContext c) =>
        {
            if (Store.Me(c) is not { } me) return Store.NotLogged();
            int add = c.Request.HasFormContentType && int.TryParse((await c.Request.ReadFormAsync())["add"], out var a) ? a : 0;
            lock (Store.Gate)
            {
                if (add > 0) me.GateUsed += add;
                // With GateMinutes at 10 and 540 seconds used, 60 remain; from 600 seconds used,
                // remaining stays 0 and locked is true.
                int remaining = Math.Max(0, Store.GateMinutes * 60 - me.GateUsed);
                return Results.Json(new { exempt = false, locked = remaining == 0, remaining, mins = Store.GateMinutes });
            }
        });

        foreach (var (path, page) in AccountPages)
            app.MapGet(path, (HttpContext c) => Store.Me(c) is { } me
                ? Html(page.Title, $"<p>{WebUtility.HtmlEncode(me.Pseudo)}</p><p>{WebUtility.HtmlEncode(page.Text)}</p>" +
                    string.Concat(AccountPages.Select(p => $"<a href=\"{p.Key}\">{WebUtility.HtmlEncode(p.Value.Title)}</a> · ")) +
                    "<a href=\"/abonnement/\">Les offres</a>")
                : Results.Redirect("/login.php?redirect=" + Uri.EscapeDataString(path)));

        // Nothing can be bought here: every account stays free (unpaid).
        app.MapGet("/abonnement/", () => Html("Les offres",
            string.Concat(Offers.Select(o => $"<h2>{WebUtility.HtmlEncode(o.Name)}</h2><p>{o.Price}</p>")) +
            "<p>L'achat n'est pas possible ici : aucun paiement n'est pris, le compte reste gratuit.</p>"));

        // The chat's rules, linked from its welcome message.
        app.MapGet("/regles/chat.php", () => Html("Règlement du chat", "<p>Reste courtois : pas d'insulte, pas de spam, pas de lien douteux.</p>"));

        app.MapGet("/app/win/latest.json", () =>
        {
            string sha = Convert.ToHexStringLower(SHA256.HashData(Installer));
            var signature = FeedKey.SignData(Encoding.UTF8.GetBytes($"{FeedVersion}|{FeedFile}|{sha}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Results.Json(new { version = FeedVersion, file = FeedFile, sha256 = sha, signature = Convert.ToBase64String(signature) });
        });
        app.MapGet("/app/win/" + FeedFile, () => Results.Bytes(Installer, "application/octet-stream"));
    }
}
