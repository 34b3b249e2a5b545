using System.Text;
using System.Web;

namespace LiveServer
{
    /// <summary>
    /// Douyu: the room page (room_id and $ROOM.args with server_config), the open API's room and gift data,
    /// /project/getgift, and the STT chat protocol (length, length, message type, body, NUL) on 8601 and on the
    /// server that server_config names (8602).
    /// </summary>
    public class Douyu : Site
    {
        public override string Name => "douyu";
        public override string[] Hosts => new[] { "www.douyu.com", "open.douyucdn.cn" };
        protected override Gift[] Gifts => new[]
        {
            new Gift("191", "100鱼丸", 100, true), new Gift("192", "赞", 0.1, false), new Gift("193", "弱鸡", 0.2, false),
            new Gift("194", "666", 6, false), new Gift("195", "飞机", 100, false), new Gift("59", "火箭", 500, false),
        };

        public override async Task<bool> Http(HttpContext ctx, string path, IQueryCollection query)
        {
            if (path.StartsWith("/api/RoomApi/room/"))
            {
                Room room = Room(path.Substring("/api/RoomApi/room/".Length));
                return await Reply(ctx, Json(new
                {
                    error = 0,
                    data = new
                    {
                        room_id = room.Id,
                        room_name = room.Name,
                        online = room.Viewers,
                        fans_num = room.Fans.ToString(),
                        owner_weight = Weight(room.GiftTotal * 100),
                        gift = Gifts.Select(g => new { id = g.Id, name = g.Name, type = g.Free ? "1" : "2", pc = g.Price }),
                    },
                }));
            }
            if (path == "/project/getgift")
            {
                return await Reply(ctx, Json(new
                {
                    giftList = Gifts.Select(g => new { id = g.Id, name = g.Name, price = g.Free ? g.Price : g.Price * 100, unit = g.Free ? "1" : "2" }),
                }));
            }
            if (path.Length > 1 && path.IndexOf('/', 1) < 0)
            {
                Room room = Room(path.Substring(1));
                string config = HttpUtility.UrlEncode(Json(new[] { new { ip = "127.0.0.1", port = "8602" } }));
                return await Reply(ctx, "<html><head><script>var $ROOM = {\"room_id\":" + room.Id + ",\"room_name\":\"" + room.Name + "\"};\n"
                    + "$ROOM.args = {\"server_config\":\"" + config + "\",\"room_id\":" + room.Id + "};\n</script></head><body></body></html>");
            }
            return false;
        }

        /// <summary>The weight of a room's gifts as the site writes it: g, kg or t.</summary>
        private static string Weight(double grams)
        {
            if (grams >= 1000000)
            {
                return Math.Round(grams / 1000000, 2) + "t";
            }
            return grams >= 1000 ? Math.Round(grams / 1000, 2) + "kg" : (long)grams + "g";
        }

        public override void Start()
        {
            Listen(8601, Serve);
            Listen(8602, Serve);
        }

        private async Task Serve(NetworkStream stream)
        {
            Room room = null;
            using Seat seat = new Seat();
            while (true)
            {
                byte[] length = await ReadExactly(stream, 4);
                if (length == null)
                {
                    return;
                }
                byte[] packet = await ReadExactly(stream, BitConverter.ToInt32(length, 0));
                if (packet == null)
                {
                    return;
                }
                Dictionary<string, string> message = Decode(Encoding.UTF8.GetString(packet, 8, packet.Length - 8).TrimEnd('\0'));
                string type = message.GetValueOrDefault("type", "");
                if (type == "loginreq")
                {
                    room = Room(message.GetValueOrDefault("roomid", ""));
                    Write(stream, Frame("type@=loginres/userid@=0/roomgroup@=0/pg@=0/sessionid@=0/username@=/nickname@=/live_stat@=1/"));
                }
                else if (type == "joingroup")
                {
                    seat.Take(room = Room(message.GetValueOrDefault("rid", "")), (e, watched) => Write(stream, Frame(Encode(e, watched.Id))), stream);
                }
                else if (type == "keeplive")
                {
                    Write(stream, Frame("type@=keeplive/tick@=" + message.GetValueOrDefault("tick", "0") + "/uc@=" + (room?.Viewers ?? 0) + "/"));
                }
                else if (type == "qrl")
                {
                    Write(stream, Frame("type@=qrl/rid@=" + room?.Id + "/fans_count@=" + room?.Fans + "/fl@=0/weight@=" + (long)((room?.GiftTotal ?? 0) * 100) + "/exp@=0/"));
                }
            }
        }

        private static string Encode(Event e, string rid)
        {
            string user = "/rid@=" + rid + "/uid@=" + e.Uid + "/nn@=" + Escape(e.User) + "/level@=5";
            switch (e.Kind)
            {
                case "say":
                    return "type@=chatmsg" + user + "/txt@=" + Escape(e.Text) + "/ct@=0/rg@=1/pg@=1/";
                case "gift":
                    StringBuilder gifts = new StringBuilder();
                    for (int i = 0; i < e.Count; i++)
                    {
                        gifts.Append("type@=dgb" + user + "/gfid@=" + e.Gift.Id + "/gs@=0/hits@=" + e.Combo + "/");
                    }
                    return gifts.ToString();
                case "enter":
                    return "type@=uenter" + user + "/";
                default:
                    return "type@=keeplive/uc@=0/";
            }
        }

        /// <summary>length, length, b2 02 00 00, body, NUL; several bodies in one string make several frames.</summary>
        private static byte[] Frame(string bodies)
        {
            List<byte> frames = new List<byte>();
            foreach (string body in bodies.Split("type@=", StringSplitOptions.RemoveEmptyEntries))
            {
                byte[] b = Utf8("type@=" + body);
                byte[] length = BitConverter.GetBytes(b.Length + 9);
                frames.AddRange(length);
                frames.AddRange(length);
                frames.AddRange(new byte[] { 0xb2, 0x02, 0x00, 0x00 });
                frames.AddRange(b);
                frames.Add(0);
            }
            return frames.ToArray();
        }

        private static string Escape(string s) => s.Replace("@", "@A").Replace("/", "@S");

        private static Dictionary<string, string> Decode(string body)
        {
            Dictionary<string, string> message = new Dictionary<string, string>();
            foreach (string pair in body.Split('/'))
            {
                int i = pair.IndexOf("@=");
                if (i > 0)
                {
                    message[pair.Substring(0, i)] = pair.Substring(i + 2).Replace("@S", "/").Replace("@A", "@");
                }
            }
            return message;
        }
    }
}
