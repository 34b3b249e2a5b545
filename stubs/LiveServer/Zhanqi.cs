using System.Text;
using System.Text.Json;

namespace LiveServer
{
    /// <summary>
    /// Zhanqi: the room page (oPageConfig.oRoom, aGiftList, follows), room.viewer, live.roomid with the Base64 Servers
    /// list, the guard list, and the chat protocol on 15010: a 12-byte header (BB CC, 4 zero bytes, length, command)
    /// and a JSON body; svrisokreq, getdefaultuc and loginreq in; chatmessage, gift.show, getuc and car.show out.
    /// </summary>
    public class Zhanqi : Site
    {
        private const int ChatPort = 15010;
        public override string Name => "zhanqi";
        public override string[] Hosts => new[] { "www.zhanqi.tv" };
        protected override Gift[] Gifts => new[]
        {
            new Gift("flower", "鲜花", 1, true), new Gift("12", "棒棒糖", 1, false), new Gift("13", "火箭", 500, false),
        };

        public override async Task<bool> Http(HttpContext ctx, string path, IQueryCollection query)
        {
            if (path == "/api/public/room.viewer")
            {
                return await Reply(ctx, Json(new { code = 0, data = new { sid = "s" + query["uid"], gid = 1, timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() } }));
            }
            if (path.StartsWith("/api/static/live.roomid/"))
            {
                Room room = Room(path.Substring("/api/static/live.roomid/".Length).Replace(".json", ""));
                string servers = Json(new { list = new[] { new { ip = "127.0.0.1", port = ChatPort, chatroom_id = room.Id, id = 1 } } });
                return await Reply(ctx, Json(new { code = 0, data = new { nickname = room.Name, flashvars = new { Servers = Convert.ToBase64String(Utf8(servers)) } } }));
            }
            if (path.StartsWith("/api/static/room.guardlist/"))
            {
                Room room = Room(query["roomId"]);
                return await Reply(ctx, Json(new { code = 0, data = new { guard = room.Givers.Select(g => new { nickname = g }).ToArray() } }));
            }
            if (path.Length > 1 && path.IndexOf('/', 1) < 0)
            {
                Room room = Room(path.Substring(1));
                string gifts = Json(Gifts.Select(g => new { id = g.Id, name = g.Name, price = g.Price, coinType = g.Free ? "1" : "2" }));
                return await Reply(ctx, "<html><script type=\"text/javascript\">window.oPageConfig.oRoom = {\"id\":\"" + room.Id + "\",\"uid\":\"" + room.Id
                    + "\",\"title\":\"" + room.Name + "\",\"follows\":" + room.Fans + ",\"fans\":" + room.Fans + ",\"isStar\":0};\n"
                    + "window.oPageConfig.aGiftList = " + gifts + ";\n\t\twindow.oPageConfig.aGiftB = [];\n</script></html>");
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
                byte[] header = await ReadExactly(stream, 12);
                byte[] body = header == null ? null : await ReadExactly(stream, BitConverter.ToInt32(header, 6));
                if (body == null)
                {
                    return;
                }
                if (body.Length == 0)
                {
                    continue;
                }
                JsonElement message = JsonDocument.Parse(body).RootElement;
                switch (message.GetProperty("cmdid").GetString())
                {
                    case "svrisokreq":
                        Send(stream, Json(new { cmdid = "svrisokack", ok = 1 }));
                        break;
                    case "getdefaultuc":
                        Send(stream, Json(new { cmdid = "getuc", count = Room(message.GetProperty("roomid").ToString()).Viewers }));
                        break;
                    case "loginreq":
                        seat.Take(Room(message.GetProperty("roomid").ToString()), (e, room) => Send(stream, Encode(e, room)));
                        Send(stream, Json(new { cmdid = "loginresp", code = 0 }));
                        break;
                }
            }
        }

        /// <summary>BB CC, 4 zero bytes, length, command 10001, body; the body is padded with spaces so that no
        /// byte of the length reads as a brace to a client that looks for the JSON in the whole read.</summary>
        private static void Send(Stream stream, string json)
        {
            if (json == null)
            {
                return;
            }
            while (BitConverter.GetBytes(Utf8(json).Length).Any(b => b == '{' || b == '}'))
            {
                json += " ";
            }
            byte[] body = Utf8(json);
            Write(stream, new byte[] { 0xBB, 0xCC, 0, 0, 0, 0 }.Concat(BitConverter.GetBytes(body.Length)).Concat(new byte[] { 0x11, 0x27 }).Concat(body).ToArray());
        }

        private static string Encode(Event e, Room room)
        {
            switch (e.Kind)
            {
                case "say":
                    return Json(new { cmdid = "chatmessage", roomid = room.Id, fromuid = e.Uid, fromname = e.User, content = e.Text, permission = "1", extra = "1" });
                case "gift":
                    return Json(new { cmdid = "gift.show", data = new { roomid = room.Id, action = "送", nickname = e.User, id = e.Uid, name = e.Gift.Id, count = e.Count } });
                case "enter":
                    return Json(new { cmdid = "car.show", data = new { action = "新进", name = e.User, uid = e.Uid } });
                case "viewers":
                    return Json(new { cmdid = "getuc", count = room.Viewers });
                default:
                    return null;
            }
        }
    }
}
