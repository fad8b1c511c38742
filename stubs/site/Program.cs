// Stand-in for the site's server, which can't be had here: a plain, in-memory ASP.NET Core app
// on this machine that answers the calls the app makes: sign-in, the account and its pages, the
// free preview, the direct with its streams, chat and VAST ads, replays, recordings, messages,
// friends, notifications, tickets and the update feed. Sign-in accepts any nickname and password;
// nothing can be bought (every account is free); the update feed is signed with a key of its own,
// so the app always refuses it. Nothing is kept once it stops.
namespace StandInSite;

public static class StandIn
{
    /// <summary>The app with every part of the site mapped; the caller picks the address.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.UseWebSockets();
        Pages.Map(app);
        Live.Map(app);
        Chat.Map(app);
        Library.Map(app);
        Social.Map(app);
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}
