using System.Text;

namespace LiveServer
{
    /// <summary>
    /// Panda: chat.chatinfo, chatroom/getinfo with its chat_addr_list, api_room, the studio's gift list file, and the
    /// chat protocol on 8610: 6-byte header (00 06 00 op, length), login (op 2) and heartbeat (00 06 00 00) in;
    /// messages of type 1 (chat), 206 (bamboo), 306 (gift) and 207 (viewers) out, and the heartbeat's answer.
    /// Signed-in accounts: ajax_get_myinfo, the Hit/Proc call and ajax_send_group_msg.
    /// </summary>
    public class Panda : Site
    {
        private const int ChatPort = 8610;
        public override string Name => "panda";
        public override string[] Hosts => new[] { "www.panda.tv", "static.api.m.panda.tv", "api.homer.panda.tv", "gift.giftlist.example", "o.stat.panda.tv" };
        protected override Gift[] Gifts => new[]
        {
            new Gift("bamboo", "竹子", 1, true), new Gift("饭团", "饭团", 2, false), new Gift("烤鱼", "烤鱼", 50, false),
            new Gift("龙虾", "龙虾", 1000, false), new Gift("佛跳墙", "佛跳墙", 10000, false), new Gift("666", "666", 6, false),
        };

        public override async Task<bool> Http(HttpContext ctx, string path, IQueryCollection query)
        {
            string host = ctx.Request.Host.Host;
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (host == "gift.giftlist.example" && path == "/gift/panda.gift")
            {
                return await Reply(ctx, Json(new { Gift = Gifts.Select(g => new { name = g.Id, nickname = g.Name, isFree = g.Free, price = g.Price }) }));
            }
            if (host == "static.api.m.panda.tv" && query["method"] == "chat.chatinfo")
            {
                Room room = Room(query["roomid"]);
                return await Reply(ctx, Json(new { errno = 0, errmsg = "", data = new { rid = room.Id, ts, sign = Sign(room, ts) } }));
            }
            if (host == "api.homer.panda.tv" && path == "/chatroom/getinfo")
            {
                Room room = Room(query["roomid"]);
                return await Reply(ctx, Json(new
                {
                    errno = 0,
                    errmsg = "",
                    data = new { rid = room.Id, appid = room.Id, ts, sign = Sign(room, ts), chat_addr_list = new[] { "127.0.0.1:" + ChatPort } },
                }));
            }
            if (host == "www.panda.tv" && path == "/api_room")
            {
                Room room = Room(query["roomid"]);
                return await Reply(ctx, Json(new
                {
                    errno = 0,
                    errmsg = "",
                    data = new
                    {
                        hostinfo = new { rid = room.Id, name = room.Name, bamboos = room.GiftTotal.ToString() },
                        roominfo = new { id = room.Id, name = room.Name, person_num = room.Viewers.ToString(), fans = room.Fans.ToString() },
                    },
                }));
            }
            if (host == "o.stat.panda.tv" && path == "/Hit/Proc")
            {
                return await Reply(ctx, "ok");
            }
            string user = Account(ctx);
            object refused = new { errno = 200, errmsg = "user not login", data = "" };
            if (host == "www.panda.tv" && path == "/ajax_get_myinfo")
            {
                return await Reply(ctx, Json(user == null ? refused : new
                {
                    errno = 0,
                    errmsg = "",
                    data = new { rid = Uid(user), nickName = user, token = ctx.Request.Cookies.First().Value, bamboos = "0", ishost = 0, isbanned = 0, exp = "0" },
                }));
            }
            if (host == "www.panda.tv" && path == "/ajax_send_group_msg")
            {
                if (user != null)
                {
                    Say(Room(query["roomid"]), user, query["content"]);
                }
                return await Reply(ctx, Json(user == null ? refused : new { errno = 0, errmsg = "", data = new { } }));
            }
            return false;
        }

        private static string Sign(Room room, long ts) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Utf8(room.Id + ts))).ToLower();

        public override void Start()
        {
            Listen(ChatPort, Serve);
        }

        private async Task Serve(NetworkStream stream)
        {
            using Seat seat = new Seat();
            while (true)
            {
                byte[] header = await ReadExactly(stream, 4);
                if (header == null)
                {
                    return;
                }
                if (header[3] == 0)
                {
                    Write(stream, new byte[] { 0, 6, 0, 1 });
                }
                else if (header[3] == 2)
                {
                    byte[] length = await ReadExactly(stream, 2);
                    string login = Encoding.ASCII.GetString(await ReadExactly(stream, length[0] * 256 + length[1]));
                    string user = login.Split('\n')[0];
                    if (user.Contains('@'))
                    {
                        seat.Take(Room(user.Substring(user.IndexOf('@') + 1)), (e, room) => Send(stream, Encode(e, room)));
                    }
                    Write(stream, new byte[] { 0, 6, 0, 6, 0, 0 });
                }
            }
        }

        private static void Send(Stream stream, string json)
        {
            if (json == null)
            {
                return;
            }
            byte[] body = Utf8(json);
            Write(stream, new byte[] { 0, 6, 0, 3, (byte)(body.Length >> 8), (byte)body.Length }.Concat(body).ToArray());
        }

        private static string Encode(Event e, Room room)
        {
            long time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            object from = new { __plat = "pc_web", identity = "30", level = "5", nickName = e.User, rid = e.Uid };
            object to = new { toroom = room.Id };
            switch (e.Kind)
            {
                case "say":
                    return Json(new { type = "1", time, data = new { from, to, content = e.Text } });
                case "gift" when e.Gift.Id == "bamboo":
                    return Json(new { type = "206", time, data = new { from, to, content = e.Count.ToString() } });
                case "gift":
                    return Json(new
                    {
                        type = "306",
                        time,
                        data = new { from, to, content = new { id = e.Gift.Id, name = e.Gift.Id, combo = e.Combo.ToString(), count = e.Count.ToString() } },
                    });
                case "viewers":
                    return Json(new { type = "207", time, data = new { to, content = room.Viewers.ToString() } });
                default:
                    return null;
            }
        }
    }
}
