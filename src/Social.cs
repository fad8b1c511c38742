using System.Text.Json.Nodes;

namespace MideTro;

/// <summary>Actions sociales : jeton CSRF ajouté aux POST.</summary>
public static class Social
{
    private static string _csrf = "";

    /// <summary>Récupère le token (mis en cache, rafraîchi sur un 403).</summary>
    public static async Task<string> Csrf(bool force = false)
    {
        // Empty means the token has not been fetched yet. The cached token is reused until a
        // refresh is forced.
        if (_csrf != "" && !force) return _csrf;
        var me = await Site.Api("/sys/friends.php");
        _csrf = me.S("csrf");
        return _csrf;
    }

    /// <summary>Action sociale : ajoute le jeton automatiquement, retente si expiré.</summary>
    public static async Task<JsonNode> Post(string path, params (string, string)[] fields)
    {
        try { return await Site.Form(path, fields.Append(("csrf", await Csrf())).ToArray()); }
        catch (ApiError e) when (e.Status == 403)
        {
            // Only one retry with a fresh token; a second 403 or any other error reaches the
            // caller.
            return await Site.Form(path, fields.Append(("csrf", await Csrf(true))).ToArray());
        }
    }
}
