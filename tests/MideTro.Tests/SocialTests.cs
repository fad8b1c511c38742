/*
 * Exercises friends, direct messages, notifications and support tickets, with each test signing in
 * as its own user from the shared "site" fixture. The key flow is Social's held CSRF token: a new
 * sign-in makes it stale, and Social.Post is expected to refresh it and retry once. Other calls
 * read csrf from a fresh API response and send it as a plain form field.
 */
using MideTro;

namespace MideTro.Tests;

[Collection("site")]
public sealed class SocialTests
{
    [Fact]
    public async Task MessagesRetryAStaleTokenOnceAndASecondRefusalReachesTheCaller()
    {
        await SiteFixture.SignIn("Lucas");
        await Social.Post("/sys/friends.php", ("a", "add"), ("to", "Sofia"));
        // The token Social holds for its posts, kept so it can be compared after the session
        // changes.
        string kept = await Social.Csrf();
        // A new session: the kept token is stale, refused once, then fetched again.
        await SiteFixture.SignIn("Maya");
        string fresh = (await Site.Api("/sys/friends.php")).S("csrf");
        Assert.NotEqual(fresh, kept);
        // Switching session does not replace the held token; it stays stale until a post is
        // refused.
        Assert.Equal(kept, await Social.Csrf());
        Assert.True((await Site.Api("/sys/dm.php?a=who&p=sofia")).B("can"));
        // The stale token is refused once, Social fetches a new token and retries, so the send
        // succeeds and the held token now equals fresh.
        var sent = await Social.Post("/sys/dm.php", ("a", "send"), ("to", "Sofia"), ("body", "Coucou"), ("kind", "text"));
        Assert.Equal(fresh, await Social.Csrf());
        string conv = sent.S("conv");
        var thread = (await Site.Api($"/sys/dm.php?a=thread&c={conv}&since=0")).Items("msgs");
        Assert.Equal(("Coucou", true), (thread[0].S("body"), thread[0].B("mine")));
        Assert.Contains((await Site.Api("/sys/dm.php?a=list")).Items("convs"), c => c.S("id") == conv && c.B("mine"));

        Assert.NotEqual("", (await Social.Post("/sys/dm.php", ("a", "block"), ("c", conv))).S("msg"));
        // After the block, the refusal is not about the token, so it reaches the caller as code
        // blocked with status 403.
        var blocked = await Assert.ThrowsAsync<ApiError>(() =>
            Social.Post("/sys/dm.php", ("a", "send"), ("c", conv), ("body", "Encore"), ("kind", "text")));
        Assert.Equal(("blocked", 403), (blocked.Code, blocked.Status));
    }

    [Fact]
    public async Task FriendRequestIsAcceptedAndListed()
    {
        await SiteFixture.SignIn("Nora");
        // Single throws unless exactly one incoming request is pending for this user.
        var request = (await Site.Api("/sys/friends.php")).Items("in").Single();
        await Social.Post("/sys/friends.php", ("a", "accept"), ("uid", request.S("id")));
        var friends = await Site.Api("/sys/friends.php");
        Assert.Empty(friends.Items("in"));
        Assert.Equal((1, request.S("name")), (friends.I("count"), friends.Items("friends").Single().S("name")));
    }

    [Fact]
    public async Task NotificationsAreMarkedSeenWithRepeatedKeys()
    {
        await SiteFixture.SignIn("Oscar");
        var data = await Site.Api("/sys/notifs.php?pg=app");
        var items = data.Items("items");
        // Each key goes out as a repeated k[] field, with a first and the csrf from the same
        // listing appended last.
        var seen = items.Select(i => ("k[]", i.S("k")));
        var marked = await Site.Form("/sys/notifs.php", new[] { ("a", "seen") }.Concat(seen).Concat(new[] { ("csrf", data.S("csrf")) }).ToArray());
        // Only non-sticky items are counted as seen; sticky ones stay unseen after marking.
        Assert.Equal(items.Count(i => !i.B("sticky")), marked.I("seen"));
        Assert.All((await Site.Api("/sys/notifs.php?pg=app")).Items("items"), i => Assert.Equal(!i.B("sticky"), i.B("seen")));
    }

    [Fact]
    public async Task TicketPictureSentWithUploadComesBackWhole()
    {
        await SiteFixture.SignIn("Paula");
        var list = await Site.Api("/api/v1/tickets.php");
        string picture = Path.Combine(Directory.CreateTempSubdirectory().FullName, "photo.png");
        // A small buffer holding zero and 255, so the byte-for-byte comparison below catches any
        // truncation or alteration.
        byte[] bytes = [0x89, (byte)'P', (byte)'N', (byte)'G', 0, 1, 2, 255];
        File.WriteAllBytes(picture, bytes);
        var created = await Site.Upload("/api/v1/tickets.php", [picture],
            ("a", "create"), ("cat", list.Items("cats")[0].S("key")), ("subject", "Écran noir"), ("body", "Rien ne s'affiche"), ("target", ""),
            ("csrf", list.S("csrf")));

        var ticket = await Site.Api("/api/v1/tickets.php?id=" + created.I("id"));
        Assert.True(ticket.B("can_reply"));
        string photo = ticket.Items("msgs")[0].Strings("photos").Single();
        // Raw returns the status, the body bytes and the content type of the stored file.
        var (status, back, type) = await Site.Raw(Site.Abs("/ticket_file.php?id=" + photo));
        Assert.Equal((200, "image/png"), (status, type));
        Assert.Equal(bytes, back);

        // A reply with an empty body and no files must be rejected with status 400.
        var empty = await Assert.ThrowsAsync<ApiError>(() => Site.Upload("/api/v1/tickets.php", [],
            ("a", "reply"), ("id", created.S("id")), ("body", ""), ("csrf", list.S("csrf"))));
        Assert.Equal(400, empty.Status);
    }
}
