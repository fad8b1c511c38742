/*
 * All exchanges with the site go through one shared HttpClient whose cookie jar holds the session.
 * Api, Form, Json and Upload each build a request on an address resolved by Abs and hand it to
 * Send, which parses the answer as JSON. Raw uses the same client but returns the status, bytes
 * and content type untouched. Load fills the jar from session.json and Save writes it back, while
 * Plain is a second client that neither sends nor stores cookies.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MideTro;

/// <summary>
/// The site the app talks to: one HTTP client with the session's cookie jar, kept on disk, and
/// the JSON calls of the pages. A non-2xx answer throws ApiError.
/// </summary>
public static class Site
{
    /// <summary>The site address: the setting MIDETRO_SITE, else the public site.</summary>
    public static readonly string Base =
        (Environment.GetEnvironmentVariable("MIDETRO_SITE") is { Length: > 0 } set ? set : "https://midetro.example").TrimEnd('/');

    /// <summary>
    /// CreateDirectory makes the folder on first use and returns the existing one otherwise, so
    /// files under DataDir can be written without further checks.
    /// </summary>
    public static readonly string DataDir = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MideTro.live")).FullName;

    public static readonly string Version = typeof(Site).Assembly.GetName().Version!.ToString(3);

    public static readonly string UserAgent = $"MideTro.live/{Version} (Windows)";

    static readonly string CookieFile = Path.Combine(DataDir, "session.json");
    static readonly CookieContainer Jar = new();
    /// <summary>
    /// Static initializers run from top to bottom, so UserAgent must stay above the two clients or
    /// NewClient would read it before it is set. Http shares Jar, so every call through Send and
    /// Raw carries and updates the session cookies.
    /// </summary>
    static readonly HttpClient Http = NewClient(new HttpClientHandler { CookieContainer = Jar });

    /// <summary>Without cookies: VAST tags and their pixels.</summary>
    public static readonly HttpClient Plain = NewClient(new HttpClientHandler { UseCookies = false });

    /// <summary>
    /// This is a plain copy of a cookie's fields, so the jar can be turned into JSON and rebuilt by
    /// SetCookie.
    /// </summary>
    public sealed record StoredCookie(string Name, string Value, string Domain, string Path, bool Secure, bool HttpOnly, DateTime Expires);

    static HttpClient NewClient(HttpClientHandler handler)
    {
        var client = new HttpClient(handler);
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    /// <summary>"" stays "", an absolute address stays, a relative one is put on the site.</summary>
    public static string Abs(string url) =>
        url == "" || Uri.IsWellFormedUriString(url, UriKind.Absolute) ? url : Base + (url.StartsWith('/') ? url : "/" + url);

    /// <summary>
    /// A null token becomes default, meaning no cancellation; Form, Json and Upload never pass one.
    /// </summary>
    public static Task<JsonNode> Api(string path, CancellationToken? cancel = null, string? referer = null) =>
        Send(new HttpRequestMessage(HttpMethod.Get, Abs(path)), referer, cancel ?? default);

    public static Task<JsonNode> Form(string path, params (string, string)[] fields) =>
        Send(new HttpRequestMessage(HttpMethod.Post, Abs(path))
        {
            Content = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))),
        }, null, default);

    public static Task<JsonNode> Json(string path, object body, string? referer = null) =>
        Send(new HttpRequestMessage(HttpMethod.Post, Abs(path))
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        }, referer, default);

    /// <summary>Multipart POST of the fields and of the picture files, each as photos[].</summary>
    public static Task<JsonNode> Upload(string path, IEnumerable<string> files, params (string, string)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        foreach (var file in files)
        {
            var part = new ByteArrayContent(File.ReadAllBytes(file));
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Each file is read whole into memory, and its part carries only the file name, not
            // its folder.
            form.Add(part, "photos[]", Path.GetFileName(file));
        }
        return Send(new HttpRequestMessage(HttpMethod.Post, Abs(path)) { Content = form }, null, default);
    }

    /// <summary>GET of any address with the session: status, bytes and type, whatever the status.</summary>
    public static async Task<(int, byte[], string)> Raw(string url)
    {
        // The url does not go through Abs, and this client has no BaseAddress, so the caller must
        // pass an absolute address.
        using var r = await Http.GetAsync(url);
        return ((int)r.StatusCode, await r.Content.ReadAsByteArrayAsync(),
            r.Content.Headers.ContentType?.ToString() ?? "application/octet-stream");
    }

    static async Task<JsonNode> Send(HttpRequestMessage request, string? referer, CancellationToken cancel)
    {
        // Disposing the request also disposes its content once the answer has been read.
        using var _ = request;
        if (referer != null) request.Headers.Referrer = new Uri(referer);
        using var r = await Http.SendAsync(request, cancel);
        string text = await r.Content.ReadAsStringAsync(cancel);
        JsonNode? body;
        // An empty or non-JSON body becomes null instead of throwing, so an HTML error page still
        // reaches the status check.
        try { body = text.Trim() == "" ? null : JsonNode.Parse(text); } catch (JsonException) { body = null; }
        if (!r.IsSuccessStatusCode)
        {
            int status = (int)r.StatusCode;
            // The code is body.S("error") when that has text, else "http_" plus the status, so a
            // bare 502 gives http_502.
            throw new ApiError(body.S("error") is { Length: > 0 } code ? code : "http_" + status, status, body);
        }
        // A 2xx answer with an empty or unparsable body yields an empty JsonObject, so callers
        // never receive null.
        return body ?? new JsonObject();
    }

    public static IEnumerable<StoredCookie> Cookies() =>
        Jar.GetAllCookies().Select(c => new StoredCookie(c.Name, c.Value, c.Domain, c.Path, c.Secure, c.HttpOnly, c.Expires));

    public static void SetCookie(StoredCookie c) =>
        Jar.Add(new Cookie(c.Name, c.Value, c.Path, c.Domain)
        {
            Secure = c.Secure, HttpOnly = c.HttpOnly, Expires = c.Expires,
        });

    public static void ClearCookies()
    {
        // CookieContainer has no clear method, so each cookie is marked Expired, and the jar stops
        // sending it.
        foreach (Cookie c in Jar.GetAllCookies()) c.Expired = true;
    }

    /// <summary>Keeps the jar in DataDir, so a session outlives a restart.</summary>
    public static void Save()
    {
        // Failures are logged rather than thrown, so a failed write does not stop the app.
        try { File.WriteAllText(CookieFile, JsonSerializer.Serialize(Cookies().ToList())); }
        catch (Exception e) { Ui.Log("session: " + e.Message); }
    }

    public static void Load()
    {
        try
        {
            if (!File.Exists(CookieFile)) return;
            // A missing file means no stored session, and null JSON counts as an empty list. A
            // corrupt file is logged and skipped, but any cookies set before the failing point
            // stay in the jar.
            foreach (var c in JsonSerializer.Deserialize<List<StoredCookie>>(File.ReadAllText(CookieFile)) ?? new())
                SetCookie(c);
        }
        catch (Exception e) { Ui.Log("session: " + e.Message); }
    }
}
