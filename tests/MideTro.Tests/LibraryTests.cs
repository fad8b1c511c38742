using System.Text.RegularExpressions;
using MideTro;

namespace MideTro.Tests;

[Collection("site")]
public sealed class LibraryTests
{
    /// <summary>
    /// Passed as the third argument to Site.Api on the replay-page calls that need it.
    /// </summary>
    const string Referer = "https://midetro.example/replays.php";

    [Fact]
    public async Task ReplaysFollowProgramAndMonthFiltersAndResumeIsKept()
    {
        await SiteFixture.SignIn("Ines");
        var first = await Site.Api("/api/v1/replays.php?", null, "https://streamsite.example/replays.php");
        // A fresh account must see 3 of 3 replays left; months[1] picks a month other than the
        // first one to test the filter.
        Assert.Equal((3, 3), (first["quota"].I("remaining"), first["quota"].I("limit")));
        string older = first.Items("months")[1].S("ym");
        var after = await Site.Api($"/api/v1/replays.php?p=after&mois={older}");
        Assert.Equal(("after", older), (after["program"].S("key"), after["month"].S("ym")));
        var items = after.Items("items");
        // The filtered list must hold at least one ready, already public, playable item and one
        // dead item that gives a reason.
        Assert.Contains(items, i => i.B("ready") && !i.B("dead") && i.I("public_in") == 0);
        Assert.Contains(items, i => i.B("dead") && i.S("dead_reason") != "");

        string vid = items[0].S("vid");
        // An id never saved resumes at 0; Set must persist at once, since the test reads
        // reprise.json straight after.
        Assert.Equal(0, Resume.Get("never-opened"));
        Resume.Set(vid, 42.5);
        Assert.Equal(42.5, Resume.Get(vid));
        Assert.Contains($"\"{vid}\":42.5", File.ReadAllText(Path.Combine(Site.DataDir, "reprise.json")));
    }

    [Fact]
    public async Task FreeReplayWaitsThenOpensThroughTheRelayWithItsKey()
    {
        await SiteFixture.SignIn("Jade");
        var peek = await Site.Api("/api/v1/replays.php?peek=1", null, Referer);
        Assert.NotEmpty(peek["ads"].Strings("tags"));
        var list = (await Site.Api("/api/v1/replays.php")).Items("items");
        // Start does not grant access, and claiming before the wait ends is refused with
        // wait_required; after waiting the "remaining" seconds, the claim succeeds.
        var start = await Site.Form("/sys/replay_access.php?a=start", ("a", "start"));
        Assert.False(start.B("granted"));
        Assert.Equal("wait_required", (await Assert.ThrowsAsync<ApiError>(() => Site.Form("/sys/replay_access.php?a=claim", ("a", "claim")))).Code);
        await Task.Delay(TimeSpan.FromSeconds(start.I("remaining")));
        await Site.Form("/sys/replay_access.php?a=claim", ("a", "claim"));

        var later = list.First(i => i.I("public_in") > 0).S("vid");
        // An item with public_in above 0 is refused as not_public_yet, while the first item opens
        // with a site-relative src.
        Assert.Equal("not_public_yet", (await Assert.ThrowsAsync<ApiError>(() => Site.Api("/sys/vod_open.php?v=" + later, null, Referer))).Code);
        var open = await Site.Api("/sys/vod_open.php?v=" + list[0].S("vid"), null, Referer);
        Assert.StartsWith("/", open.S("src"));

        using var vlc = new HttpClient();
        // Wrap gives a relay URL of the form base?u=<target>; relayBase is everything before
        // "?u=", and the rewritten variant playlist and key URI must both start with it.
        string relay = KeyProxy.Wrap(Site.Abs(open.S("src")));
        string relayBase = relay[..relay.IndexOf("?u=")];
        var master = await vlc.GetStringAsync(relay);
        string variant = master.Split('\n').Single(l => l.Contains("vod_pl.php"));
        Assert.StartsWith(relayBase, variant);
        var media = await vlc.GetStringAsync(variant);
        string keyUri = Regex.Match(media, "#EXT-X-KEY:.*URI=\"([^\"]*)\"").Groups[1].Value;
        Assert.StartsWith(relayBase, keyUri);
        // Media segments are not relayed: they point straight at the site's /media/vod.ts.
        Assert.Contains("\n" + SiteFixture.Address + "/media/vod.ts?", media);
        var key = await vlc.GetByteArrayAsync(keyUri);
        Assert.Equal(16, key.Length);
        // The target after "?u=" is unescaped and fetched directly; the 16-byte key from the relay
        // must match those bytes exactly.
        Assert.Equal((await Site.Raw(Uri.UnescapeDataString(keyUri[(keyUri.IndexOf("?u=") + 3)..]))).Item2, key);

        // After a claim, a new start is refused with cooldown, and Data "in" gives the seconds
        // left.
        var cooldown = await Assert.ThrowsAsync<ApiError>(() => Site.Form("/sys/replay_access.php?a=start", ("a", "start")));
        Assert.Equal("cooldown", cooldown.Code);
        Assert.True(cooldown.Data.I("in") > 0);
        // The relay answers 403 for a target on a host other than the site.
        Assert.Equal(403, (int)(await vlc.GetAsync(KeyProxy.Wrap("https://elsewhere.example/sys/vod_pl.php?v=1"))).StatusCode);
    }

    [Fact]
    public async Task RecordingsAreBookedRecoveredWatchedAndCancelled()
    {
        await SiteFixture.SignIn("Kenza");
        var page = await Site.Api("/api/v1/recordings.php");
        var slot = page.Items("slots")[0];
        // The first offered slot is booked with its own fields sent back as JSON, then the first
        // recoverable item is recovered.
        var booked = await Site.Json("/api/v1/recordings.php", new
        {
            action = "book", program = slot.S("program"), start_ts = slot.L("start_ts"), end_ts = slot.L("end_ts"),
            label = slot.S("label"), scene = slot.S("scene"),
        });
        Assert.NotEqual("", booked.S("message"));
        await Site.Json("/api/v1/recordings.php", new { action = "recover", id = page.Items("recoverable")[0].S("id") });

        page = await Site.Api("/api/v1/recordings.php");
        // After one booking and one recovery, each counter must show 1 left, and "mine" lists the
        // scheduled booking before the ready recovery.
        Assert.Equal(1, page["quota"].I("remaining"));
        Assert.Equal(1, page["catchup"].I("remaining"));
        var mine = page.Items("mine");
        Assert.Equal(["scheduled", "ready"], mine.Select(r => r.S("status")));
        var ready = mine[1];
        Assert.StartsWith("/sys/vod_pl.php", (await Site.Api("/sys/vod_open.php?v=" + ready.S("vod_id"))).S("src"));

        await Site.Json("/api/v1/recordings.php", new { action = "cancel", id = ready.S("id") });
        Assert.Single((await Site.Api("/api/v1/recordings.php")).Items("mine"));
        // Cancelling removes the recording, so a second cancel of the same id fails and Ui.Err
        // shows the site's text.
        var gone = await Assert.ThrowsAsync<ApiError>(() => Site.Json("/api/v1/recordings.php", new { action = "cancel", id = ready.S("id") }));
        Assert.Equal("Enregistrement introuvable.", Ui.Err(gone));
    }
}
