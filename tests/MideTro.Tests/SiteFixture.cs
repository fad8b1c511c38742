using System.Net;
using Microsoft.AspNetCore.Builder;
using MideTro;
using StandInSite;

namespace MideTro.Tests;

/// <summary>
/// Starts the stand-in site on a free loopback port and points the app at it, with a data folder
/// of its own, before Site is first touched.
/// </summary>
public sealed class SiteFixture : IAsyncLifetime
{
    WebApplication? _app;
    public static string Address { get; private set; } = "";

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("midetro-tests").FullName);
        _app = StandIn.Build([]);
        _app.Urls.Add("http://127.0.0.1:0");
        await _app.StartAsync();
        Address = _app.Urls.First();
        Environment.SetEnvironmentVariable("MIDETRO_SITE", Address);
        Environment.SetEnvironmentVariable("MIDETRO_UPDATES", Address + "/app/win/latest.json");
    }

    public async Task DisposeAsync() { if (_app != null) await _app.DisposeAsync(); }

    /// <summary>Signs in on the stand-in's form, as the web window does, and hands the cookie to Site.</summary>
    public static async Task<Site.StoredCookie> SignIn(string pseudo)
    {
        using var web = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() });
        var answer = await web.PostAsync(Address + "/login.php", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["pseudo"] = pseudo, ["password"] = "secret", ["redirect"] = "/account/",
        }));
        Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
        var sid = answer.Headers.GetValues("Set-Cookie").Single().Split(';')[0].Split('=', 2);
        // A session cookie, as WebView2 gives it: no expiry (DateTime.MinValue).
        var cookie = new Site.StoredCookie(sid[0], sid[1], new Uri(Address).Host, "/", false, true, DateTime.MinValue);
        Site.ClearCookies();
        Site.SetCookie(cookie);
        return cookie;
    }
}

[CollectionDefinition("site")]
public sealed class SiteCollection : ICollectionFixture<SiteFixture>;
