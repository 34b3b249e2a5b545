using System.Text;
using System.Text.Json;

namespace LiveServer
{
    /// <summary>
    /// Quanming: json/rooms/&lt;room&gt;/info.json, the studio's two gift files, the SiteNew/GiftList POST, site/route
    /// with the chat server's address and port encoded as the client decodes them (XOR 172), and the chat server on
    /// 8620: frames of a 4-byte big-endian length and JSON; the client's heart names the room; chat lines, gifts
    /// (type = the gift's id) and entries (type -1) go out as {"chat":{"json":"…"},"os":"3"}.
    /// Signed-in accounts: the api/v1 user.myInfo POST and barrage/sendBarrage.
    /// </summary>
    public class Quanming : Site
    {
        private const int ChatPort = 8620;
        public override string Name => "quanming";
        public override string[] Hosts => new[] { "www.quanmin.tv", "assets.example" };
        protected override Gift[] Gifts => new[]
        {
            new Gift("1", "100种子", 100, true), new Gift("2", "我爱你", 520, true), new Gift("3", "去污丸", 2, false),
            new Gift("4", "小黄瓜", 66, false), new Gift("5", "求合体", 5000, false), new Gift("6", "小鲍鱼", 1000, false),
        };

        public override async Task<bool> Http(HttpContext ctx, string path, IQueryCollection query)
        {
            if (path == "/gift/quanmin_before.gift" || path == "/gift/quanmin_after.gift")
            {
                return await Reply(ctx, Json(new { Gift = Gifts.Select(g => new { name = g.Id, nickname = g.Name, isFree = g.Free, price = g.Price }) }));
            }
            if (path.StartsWith("/json/rooms/") && path.EndsWith("/info.json"))
            {
                Room room = Room(path.Split('/')[3]);
                return await Reply(ctx, Json(new { uid = room.Id, title = room.Name, weight = (long)(room.GiftTotal * 100), view = room.Viewers, follow = room.Fans }));
            }
            if (path == "/SiteNew/GiftList")
            {
                return await Reply(ctx, Json(new
                {
                    code = 200,
                    data = Gifts.Select(g => new { id = g.Id, name = g.Name, equal_money = g.Price.ToString(), consume_type = g.Free ? "1" : "2" }),
                }));
            }
            if (path == "/api/v1" || path == "/barrage/sendBarrage")
            {
                string user = Account(ctx);
                JsonElement body = JsonDocument.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()).RootElement;
                if (user == null)
                {
                    return await Reply(ctx, Json(new { code = 403, error = new { text = new[] { "未登录" } } }));
                }
                if (path == "/api/v1")
                {
                    return await Reply(ctx, Json(new { code = 200, data = new { uid = Uid(user), nick = user } }));
                }
                JsonElement p = body.GetProperty("p");
                Say(Room(p.GetProperty("room").ToString()), user, p.GetProperty("text").GetString());
                return await Reply(ctx, Json(new { code = 200, data = new { } }));
            }
            if (path == "/site/route")
            {
                byte[] route = new byte[18];
                byte[] ip = { 127, 0, 0, 1 };
                for (int i = 0; i < 4; i++)
                {
                    route[i * 4 + 3] = (byte)(ip[i] ^ 172);
                }
                int port = ChatPort ^ 172;
                route[16] = (byte)(port >> 8);
                route[17] = (byte)port;
                ctx.Response.ContentType = "application/octet-stream";
                await ctx.Response.Body.WriteAsync(route);
                return true;
            }
            return false;
        }

        public override void Start()
        {
            Listen(ChatPort, Serve);
        }

        private async Task Serve(NetworkStream stream)
        {
            using Seat seat = new Seat();
            while (true)
            {
                byte[] length = await ReadExactly(stream, 4);
                byte[] body = length == null ? null : await ReadExactly(stream, length[2] * 256 + length[3]);
                if (body == null)
                {
                    return;
                }
                seat.Take(Room(JsonDocument.Parse(body).RootElement.GetProperty("rid").GetString()), (e, room) => Send(stream, Encode(e, room)));
            }
        }

        private static void Send(Stream stream, string json)
        {
            if (json != null)
            {
                byte[] body = Utf8(json);
                Write(stream, new byte[] { 0, 0, (byte)(body.Length >> 8), (byte)body.Length }.Concat(body).ToArray());
            }
        }

        private static string Encode(Event e, Room room)
        {
            object user = new { id = e.Uid, nick = e.User, uman = "0", rank = "3", rank_name = "青铜超人3" };
            object chat;
            switch (e.Kind)
            {
                case "say":
                    chat = new { type = "0", room = room.Id, text = e.Text, user };
                    break;
                case "gift":
                    chat = new { type = e.Gift.Id, room = room.Id, text = "", user, count = e.Combo.ToString(), number = e.Count.ToString() };
                    break;
                case "enter":
                    chat = new { type = "-1", room = room.Id, text = "", user };
                    break;
                default:
                    return null;
            }
            return Json(new { chat = new { json = Json(chat) }, os = "3" });
        }
    }
}
