using System.Net;
using System.Text.Json.Nodes;
using MideTro;

namespace MideTro.Tests;

[Collection("site")]
public sealed class AccountTests
{
    [Fact]
    public async Task SignInFormRefusesAnEmptyFieldThenGivesACookieThatSiteSends()
    {
        // A bare HttpClient with no cookies posts the form directly, so this checks the page's own
        // refusal: an empty password gives 400 with the "obligatoires" text in the HTML and no
        // session cookie.
        using var web = new HttpClient { BaseAddress = new Uri(SiteFixture.Address) };
        var refused = await web.PostAsync("/login.php", new FormUrlEncodedContent(new Dictionary<string, string> { ["pseudo"] = "Ana", ["password"] = "" }));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("obligatoires", await refused.Content.ReadAsStringAsync());

        await SiteFixture.SignIn("Ana");
        var me = await Site.Api("/api/v1/me.php");
        Assert.True(me.B("logged"));
        Assert.Equal("Ana", me["user"].S("pseudo"));
        Assert.False(me["user"]?["vip"].B("active"));
    }

    [Fact]
    public async Task SessionIsSavedAndLoadedAgain()
    {
        await SiteFixture.SignIn("Bruno");
        // Save keeps the session cookie, so clearing the cookies signs the client out until Load
        // brings the same session back.
        Site.Save();
        Site.ClearCookies();
        Assert.False((await Site.Api("/api/v1/me.php")).B("logged"));

        Site.Load();
        Assert.Equal("Bruno", (await Site.Api("/api/v1/me.php"))["user"].S("pseudo"));
    }

    [Fact]
    public async Task SignOutEndsTheSession()
    {
        var cookie = await SiteFixture.SignIn("Chloe");
        // After logout.php and clearing cookies, the client holds nothing; putting the old cookie
        // back must still fail, which proves the site dropped the session itself.
        await Site.Api("/logout.php");
        Site.ClearCookies();
        Assert.Empty(Site.Cookies());
        Assert.False((await Site.Api("/api/v1/me.php")).B("logged"));
        // The site forgot the session too: the old cookie no longer signs in.
        Site.SetCookie(cookie);
        Assert.False((await Site.Api("/api/v1/me.php")).B("logged"));
        Assert.True(Version.Parse(Site.Version) < Version.Parse("99.0"));
    }

    [Fact]
    public async Task FreePreviewCountsUsedTimeThenLocks()
    {
        await SiteFixture.SignIn("Dina");
        var gate = await Site.Api("/api/v1/app_gate.php");
        Assert.False(gate.B("exempt"));
        int left = gate.I("remaining");

        // Worked example: if the gate first reports left = 600, adding 30 gives 570; adding the
        // other 570 reaches 0, which must set locked, and a later plain GET stays locked.
        Assert.Equal(left - 30, (await Site.Form("/api/v1/app_gate.php", ("add", "30"))).I("remaining"));
        var locked = await Site.Form("/api/v1/app_gate.php", ("add", (left - 30).ToString()));
        Assert.True(locked.B("locked"));
        Assert.Equal(0, locked.I("remaining"));
        Assert.True((await Site.Api("/api/v1/app_gate.php")).B("locked"));
    }

    [Fact]
    public async Task RefusalReachesTheCallerAsApiErrorAndUiErrPicksItsText()
    {
        await SiteFixture.SignIn("Elias");
        // Elias has no conversation 999, so the site answers 404 with error "unknown"; ApiError
        // carries that code and status, and Ui.Err shows the site's msg.
        var coded = await Assert.ThrowsAsync<ApiError>(() => Site.Api("/sys/dm.php?a=thread&c=999"));
        Assert.Equal(("unknown", 404), (coded.Code, coded.Status));
        Assert.Equal("Conversation introuvable.", Ui.Err(coded));

        // A path with no route has no JSON body, so the code becomes "http_<status>", Data is null
        // and Ui.Err falls back to a generic retry text.
        var bare = await Assert.ThrowsAsync<ApiError>(() => Site.Api("/nowhere.php"));
        Assert.Equal(("http_404", 404, null), (bare.Code, bare.Status, bare.Data));
        Assert.Equal("Réessaie dans un instant.", Ui.Err(bare));

        // Ui.Err prefers "message", then "msg", then "error"; a transport failure
        // (HttpRequestException) gets the connection text instead.
        Assert.Equal("m", Ui.Err(new ApiError("x", 400, JsonNode.Parse("""{"error":"e","msg":"g","message":"m"}"""))));
        Assert.Equal("g", Ui.Err(new ApiError("x", 400, JsonNode.Parse("""{"error":"e","msg":"g"}"""))));
        Assert.Equal("e", Ui.Err(new ApiError("x", 400, JsonNode.Parse("""{"error":"e"}"""))));
        Assert.Equal("Vérifie ta connexion, puis réessaie.", Ui.Err(new HttpRequestException()));
    }

    [Fact]
    public void JsonExtReadsMissingNullAndStringNumbers()
    {
        var n = JsonNode.Parse("""{"s":"a","n":12.7,"q":"42","t":true,"z":null,"one":"1","list":[1,"b",null],"o":{"k":3}}""")!;
        Assert.Equal(("a", "12.7", "", ""), (n.S("s"), n.S("n"), n.S("z"), n.S("missing")));
        Assert.Equal((12, 42, 0L), (n.I("n"), n.I("q"), n.L("s")));
        Assert.Equal((true, true, false, false), (n.B("t"), n.B("one"), n.B("z"), n.B("missing")));
        Assert.Equal(["1", "b"], n.Strings("list"));
        Assert.Empty(n.Items("o"));
        Assert.Equal(2, n.Items("list").Count);
        Assert.Equal(3, n["o"].I("k"));
        Assert.Equal("", JsonExt.S(null, "k"));
        Assert.Equal("", n["list"].S("k"));
    }

    [Fact]
    public async Task UpdateFeedOfTheStandInIsRefusedForItsSignature()
    {
        await Updater.Check();
        Assert.Null(Updater.Ready);
        Assert.Contains("maj refusée : signature invalide", File.ReadAllText(Path.Combine(Site.DataDir, "journal.txt")));
    }
}
