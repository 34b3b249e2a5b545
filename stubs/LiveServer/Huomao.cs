using System.Text;

namespace LiveServer
{
    /// <summary>
    /// Huomao: getCidbyRoomNumber, getToken (JSONP-style, with the gate's host and port), ChatRoom.js (super_uid),
    /// the live page (current_uid), channelInfo, and the pomelo-style chat: packages of a type byte and a 3-byte
    /// length. The gate (8630) answers the handshake and lookupConnector with the connector's address; the connector
    /// (8631) answers the handshake, the handshake ack (with a heartbeat) and login, then pushes msg, gift, newgift
    /// and beans messages.
    /// </summary>
    public class Huomao : Site
    {
        private const int GatePort = 8630, ConnectorPort = 8631;
        public override string Name => "huomao";
        public override string[] Hosts => new[] { "api.huomao.com", "static.huomaotv.cn", "www.huomaotv.cn" };
        protected override Gift[] Gifts => new[]
        {
            new Gift("1", "仙豆", 1, true), new Gift("2", "爱心", 1000, true), new Gift("3", "666", 0.6, false),
            new Gift("4", "萌", 9.9, false), new Gift("5", "猪队友", 23.3, false), new Gift("6", "金条", 99, false),
        };

        public override async Task<bool> Http(HttpContext ctx, string path, IQueryCollection query)
        {
            switch (path)
            {
                case "/channels/getCidbyRoomNumber":
                    return await Reply(ctx, Json(new { status = true, data = Room(query["room_number"]).Id }));
                case "/user/getToken":
                    Room room = Room(query["cid"]);
                    return await Reply(ctx, "(" + Json(new { status = true, data = new { host = "127.0.0.1", port = GatePort, token = "t" + room.Id, uid = "0" } }) + ")");
                case "/static/v2/js/ChatRoom.js":
                    return await Reply(ctx, "var hmc = {};\nhmc.super_uid = '37333';\n");
                case "/channels/channelInfo":
                    Room info = Room(query["cid"]);
                    return await Reply(ctx, Json(new { status = true, data = new { views = info.Viewers.ToString(), desrc_count = info.Fans.ToString(), credits_2_get_vip = info.GiftTotal.ToString() } }));
            }
            if (path.StartsWith("/live/"))
            {
                return await Reply(ctx, "<html><script>var config = {current_uid:'" + Room(path.Substring(6)).Id + "'};</script></html>");
            }
            return false;
        }

        public override void Start()
        {
            Listen(GatePort, stream => Serve(stream, true));
            Listen(ConnectorPort, stream => Serve(stream, false));
        }

        private async Task Serve(NetworkStream stream, bool gate)
        {
            using Seat seat = new Seat();
            while (true)
            {
                byte[] header = await ReadExactly(stream, 4);
                byte[] body = header == null ? null : await ReadExactly(stream, (header[1] << 16) + (header[2] << 8) + header[3]);
                if (body == null)
                {
                    return;
                }
                switch (header[0])
                {
                    case 1:
                        Package(stream, 1, Utf8(Json(new { code = 200, sys = new { heartbeat = 30 } })));
                        break;
                    case 2:
                    case 3:
                        if (!gate)
                        {
                            Package(stream, 3, new byte[0]);
                        }
                        break;
                    case 4:
                        string request = Encoding.UTF8.GetString(body, 3 + body[2], body.Length - 3 - body[2]);
                        System.Text.Json.JsonElement json = System.Text.Json.JsonDocument.Parse(request).RootElement;
                        string answer = gate ? Json(new { code = 0, host = "127.0.0.1", port = ConnectorPort }) : Json(new { code = 0 });
                        if (!gate)
                        {
                            seat.Take(Room(json.GetProperty("channelId").GetString()), (e, room) => Push(stream, Encode(e, room)), stream);
                        }
                        Message(stream, 4, body[1], answer);
                        break;
                }
            }
        }

        private static void Push(Stream stream, string json)
        {
            if (json != null)
            {
                Message(stream, 6, 0, json);
            }
        }

        /// <summary>A data package holding a message: flag (4 response, 6 push), id or route, then the body; the body
        /// is padded so that the length bytes never read as a brace.</summary>
        private static void Message(Stream stream, byte flag, byte id, string json)
        {
            byte[] head = flag == 6 ? new byte[] { flag, 7 }.Concat(Utf8("chatmsg")).ToArray() : new byte[] { flag, id };
            while (new[] { (head.Length + Utf8(json).Length) >> 8, (head.Length + Utf8(json).Length) & 0xFF }.Any(b => b == '{' || b == '}'))
            {
                json += " ";
            }
            Package(stream, 4, head.Concat(Utf8(json)).ToArray());
        }

        private static void Package(Stream stream, byte type, byte[] body)
        {
            Write(stream, new byte[] { type, (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length }.Concat(body).ToArray());
        }

        private static string Encode(Event e, Room room)
        {
            switch (e.Kind)
            {
                case "say":
                    return Json(new
                    {
                        msg_type = "msg",
                        msg_content = new { content = e.Text, username = e.User, uid = e.Uid, is_mobile = "0", is_fg = "0", zb_name = room.Name + "主播", lid = "5" },
                    });
                case "gift" when e.Gift.Id == "1":
                    return Json(new { msg_type = "beans", msg_content = new { username = e.User, amount = e.Count.ToString() } });
                case "gift" when e.Gift.Free:
                    return Json(new { msg_type = "gift", msg_content = new { username = e.User, gift_name = e.Gift.Id, send_gift_now_num = e.Combo.ToString(), amount = e.Count.ToString() } });
                case "gift":
                    return Json(new { msg_type = "newgift", msg_content = new { username = e.User, gift = e.Gift.Id, send_gift_now_num = e.Combo.ToString(), amount = e.Count.ToString() } });
                default:
                    return null;
            }
        }
    }
}
