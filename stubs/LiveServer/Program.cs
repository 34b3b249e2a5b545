// LiveServer: a small stand-in for the live-streaming sites that the Platforms clients read (their room pages,
// HTTP APIs and chat servers), and for the studio's check server. It listens on 127.0.0.1 only: HTTP on port 80
// for every host name in stubs/hosts, each site's chat protocol on its own port, and control calls on port 8800
// through which a run or a test acts as a viewer of a room:
//   GET /{site}/{room}/say?user=&uid=&text=           a chat line
//   GET /{site}/{room}/gift?user=&uid=&gift=&count=&combo=   a gift (by its id or name), added to the room's totals
//   GET /{site}/{room}/enter?user=&uid=                the viewer enters the room
//   GET /{site}/{room}/viewers?n=                      sets the room's viewer count
//   GET /{site}/{room}/close                           the chat server ends the room's connections (douyu, huomao)
// Each answers with the number of chat connections that the event was sent to. Rooms are made on first use.
//   GET /{site}/login?user=      signs a new account in, and answers with its cookie (for stubs/winapi's cookie file)
//   GET /check                   the use reports that check.php took, one a line, decoded
// Sites that take chat from signed-in accounts (Panda, Longzhu, Quanming) know them by that cookie.
using System.Net;
using LiveServer;

Check check = new Check();
Site[] sites = { new Douyu(), new Panda(), new Zhanqi(), new Longzhu(), new YiliaoV(), new Quanming(), new Huomao(), new Bilibili(), check };

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 80);
    k.Listen(IPAddress.Loopback, Site.ControlPort);
    k.Listen(IPAddress.Loopback, Longzhu.ChatPort);
});
var app = builder.Build();
app.UseWebSockets();
app.Run(async ctx =>
{
    if (ctx.Connection.LocalPort == Site.ControlPort)
    {
        await Control(ctx);
        return;
    }
    Site site = sites.FirstOrDefault(s => s.Hosts.Contains(ctx.Request.Host.Host));
    if (site == null || !await site.Http(ctx, ctx.Request.Path.Value, ctx.Request.Query))
    {
        ctx.Response.StatusCode = 404;
    }
});
foreach (Site site in sites)
{
    site.Start();
}
app.Run();

async Task Control(HttpContext ctx)
{
    string[] parts = ctx.Request.Path.Value.Trim('/').Split('/');
    var q = ctx.Request.Query;
    Site site = parts.Length >= 2 ? sites.FirstOrDefault(s => s.Name == parts[0]) : null;
    if (parts.Length == 1)
    {
        await ctx.Response.WriteAsync(parts[0] == "check" ? check.List() : "");
        return;
    }
    if (site != null && parts.Length == 2 && parts[1] == "login")
    {
        await ctx.Response.WriteAsync(site.Login(q["user"].FirstOrDefault() ?? "观众"));
        return;
    }
    if (site == null || parts.Length != 3)
    {
        ctx.Response.StatusCode = 404;
        return;
    }
    Room room = site.Room(parts[1]);
    string user = q["user"].FirstOrDefault() ?? "观众";
    string uid = q["uid"].FirstOrDefault() ?? Site.Uid(user);
    Event e;
    switch (parts[2])
    {
        case "say":
            e = new Event("say", user, uid, q["text"].FirstOrDefault() ?? "", null, 0, 0);
            break;
        case "enter":
        case "close":
            e = new Event(parts[2], user, uid, "", null, 0, 0);
            break;
        case "viewers":
            room.Viewers = long.Parse(q["n"].FirstOrDefault() ?? "0");
            e = new Event("viewers", user, uid, "", null, 0, 0);
            break;
        case "gift":
            Gift gift = site.FindGift(q["gift"].FirstOrDefault() ?? "");
            if (gift == null)
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.WriteAsync("unknown gift");
                return;
            }
            int count = int.Parse(q["count"].FirstOrDefault() ?? "1");
            e = new Event("gift", user, uid, "", gift, count, int.Parse(q["combo"].FirstOrDefault() ?? "1"));
            room.AddGift(e);
            break;
        default:
            ctx.Response.StatusCode = 404;
            return;
    }
    await ctx.Response.WriteAsync(room.Broadcast(e).ToString());
}
