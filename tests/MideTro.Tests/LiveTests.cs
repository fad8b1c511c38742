/*
 * Drives the live page through the site's API as signed-in viewers. It covers the gate wait, then
 * playback with a one-use stream nonce and the relayed HLS master playlist, then the free quota
 * running out, then chat round trips. It also runs a VAST ad cascade and checks its tracking hits
 * against the pixel counts kept in Live.Pixels. The class joins the "site" xUnit collection, so it
 * shares SiteFixture and never runs in parallel with the other tests in that collection.
 */
using System.Text.Json.Nodes;
using MideTro;
using StandInSite;

namespace MideTro.Tests;

[Collection("site")]
public sealed class LiveTests
{
    const string Referer = "https://midetro.example/live.php";

    [Fact]
    public async Task DirectWaitsAtTheGatePlaysThenSpendsTheFreeQuota()
    {
        await SiteFixture.SignIn("Farid");
        var gate = await Site.Api("/api/v1/live.php", null, Referer);
        Assert.Equal("gate", gate.S("state"));
        Assert.True(gate.Items("channels").Count >= 2);
        // Granting the wait before the reported remaining seconds have passed must be refused with
        // an ApiError.
        await Assert.ThrowsAsync<ApiError>(() => Site.Api("/sys/grant_wait.php", null, Referer));
        // Waits exactly the remaining seconds the gate reported; any shorter and the next grant
        // would fail like the one above.
        await Task.Delay(TimeSpan.FromSeconds(gate.I("remaining")));
        await Site.Api("/sys/grant_wait.php", null, Referer);

        var play = await Site.Api("/api/v1/live.php", null, Referer);
        Assert.Equal("play", play.S("state"));
        var quota = play["free_quota"];
        string nonce = play["stream"].S("nonce");
        Assert.NotEqual("", (await Site.Api("/sys/stream.php?n=" + nonce, null, Referer)).S("url"));
        // A valid nonce yields a non-empty url, while a made-up nonce is answered with status 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiError>(() => Site.Api("/sys/stream.php?n=stale", null, Referer))).Status);
        // The Auto quality: the master playlist comes through the relay, its entries made absolute.
        using (var vlc = new HttpClient())
        {
            // The nonce is URI-escaped because it becomes a query value inside an absolute URL,
            // and that URL is then passed through KeyProxy.Wrap.
            var master = await vlc.GetStringAsync(KeyProxy.Wrap(Site.Abs("/sys/hls_master.php?n=") + Uri.EscapeDataString(nonce)));
            Assert.StartsWith("#EXTM3U", master);
            Assert.Contains(SiteFixture.Address + "/live/live24/480/index.m3u8", master);
            Assert.Contains(SiteFixture.Address + "/live/live24/720/index.m3u8", master);
        }
        Assert.Equal("vip_only", (await Site.Api("/api/v1/live.php?p=coulisses", null, Referer)).S("state"));

        // Ticks 30 seconds at a time until the quota is used up: remaining 90 gives three ticks
        // (90, 60, 30), and remaining 100 gives four (100, 70, 40, 10).
        for (int left = quota.I("remaining"); left > 0; left -= 30)
            await Site.Json("/sys/live_free_tick.php", new { sec = 30, antenna = quota.S("antenna") }, Referer);
        var spent = await Assert.ThrowsAsync<ApiError>(() =>
            Site.Json("/sys/live_free_tick.php", new { sec = 30, antenna = quota.S("antenna") }, Referer));
        Assert.Equal("live_free_limit", spent.Code);
        Assert.Equal("free_limit", (await Site.Api("/api/v1/live.php", null, Referer)).S("state"));
    }

    /// <summary>
    /// Chat posts JSON bodies to the chat endpoint with its own referer, which differs from the
    /// Referer constant.
    /// </summary>
    static Task<JsonNode> Chat(object body) => Site.Json("/chat/api.php", body, "https://midetro.live/live.php");

    [Fact]
    public async Task ChatMessageIsSentAndFetchedBackWithItsReply()
    {
        await SiteFixture.SignIn("Hugo");
        var boot = await Chat(new { action = "boot", channel = "pub" });
        Assert.Equal("Hugo", boot["me"].S("pseudo"));
        var history = await Chat(new { action = "fetch", channel = "pub", since_id = 0L });
        var first = history.Items("messages")[0];
        // The highest id seen so far, so the next fetch returns only the reply and the system
        // entry that /hype produces.
        long since = history.Items("messages").Max(m => m.L("id"));

        await Chat(new { action = "send", channel = "pub", message = "Bonsoir", reply_to = first.L("id") });
        Assert.NotEqual("", (await Chat(new { action = "send", channel = "pub", message = "/hype", reply_to = 0 })).S("info"));
        var fresh = (await Chat(new { action = "fetch", channel = "pub", since_id = since })).Items("messages");
        Assert.Equal(["Bonsoir", "system"], new[] { fresh[0].S("message"), fresh[1].S("type") });
        Assert.Equal(first.S("pseudo"), fresh[0].S("reply_pseudo"));

        // This viewer may not read the vip channel; the refusal carries the code vip_only.
        Assert.Equal("vip_only", (await Assert.ThrowsAsync<ApiError>(() => Chat(new { action = "fetch", channel = "vip", since_id = 0 }))).Code);
        await Chat(new { action = "quiz_answer", channel = "pub", answer = "A" });
        // A second quiz answer is refused, and its error data flags already.
        var again = await Assert.ThrowsAsync<ApiError>(() => Chat(new { action = "quiz_answer", channel = "pub", answer = "B" }));
        Assert.True(again.Data.B("already"));
    }

    /// <summary>
    /// Polls up to 50 times at 100 ms intervals, about five seconds in all, and returns 0 if the
    /// key never shows up. The lock is needed because Live.Pixels is written while the poll runs.
    /// </summary>
    static async Task<int> Pixel(string key)
    {
        // Pixels are sent in the background: wait a little for them to land.
        for (int i = 0; i < 50; i++, await Task.Delay(100))
            lock (Live.Pixels) if (Live.Pixels.GetValueOrDefault(key) > 0) return Live.Pixels[key];
        return 0;
    }

    [Fact]
    public async Task VastCascadeFollowsWrappersGathersTrackersAndPicksTheFile()
    {
        var tags = Live.Tags(SiteFixture.Address).Select(t => t!.ToString()).ToList();
        var ad = await Vast.FromCascade(tags);
        Assert.NotNull(ad);
        // The first tag's chain dies after its wrapper: that wrapper's Error URL gets the code 301.
        Assert.True(await Pixel("dead:error:301") > 0);
        Assert.EndsWith("ad20.mp4?w=1200", ad.MediaUrl);
        Assert.Equal((20.0, 5.0), (ad.Duration, ad.SkipOffset!.Value));
        // The impressions and start trackers are gathered along the whole chain, so each list
        // holds two entries.
        Assert.Equal(2, ad.Impressions.Count);
        Assert.Equal(2, ad.Tracking["start"].Count);
        Assert.EndsWith("/abonnement/?src=ad", ad.ClickThrough);

        // Every gathered Error URL gets code 405, and both the wrapper's and the inline ad's error
        // pixels must be hit exactly once.
        await Vast.Ping(ad.Errors, "405");
        lock (Live.Pixels) Assert.Equal((1, 1), (Live.Pixels["wrap:error:405"], Live.Pixels["main:error:405"]));

        // With tag 2 alone, the default pick is the 15 s file with a 3.75 s skip offset. With
        // preferShort the 8 s file is taken, and it has no skip offset.
        var first = await Vast.FromCascade([tags[2]]);
        var shortest = await Vast.FromCascade([tags[2]], preferShort: true);
        Assert.Equal((15.0, 3.75), (first!.Duration, first.SkipOffset!.Value));
        Assert.Equal((8.0, null), (shortest!.Duration, shortest.SkipOffset));
    }
}
