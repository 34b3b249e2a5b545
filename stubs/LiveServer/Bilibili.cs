using System.Text;
using System.Text.Json;

namespace LiveServer
{
    /// <summary>
    /// Bilibili: the live API's room_init (room number to room id), Danmu/getConf (chat host and port) and get_info,
    /// and the chat server on 2243: packets with a 16-byte big-endian header (length, header length 16, version,
    /// operation, sequence). Join (7) is answered with 8 and the online count (3) in one write, the heartbeat (2)
    /// with the online count; chat lines, gifts and entries go out as operation 5 JSON.
    /// </summary>
    public class Bilibili : Site
    {
        private const int ChatPort = 2243;
        public override string Name => "bilibili";
        public override string[] Hosts => new[] { "api.live.bilibili.com" };
        protected override Gift[] Gifts => new[]
        {
            new Gift("1", "辣条", 100, true), new Gift("3", "B坷垃", 9900, false), new Gift("6", "亿圆", 1000, false), new Gift("25", "小电视", 1245000, false),
        };

        public override async Task<bool> Http(HttpContext ctx, string path, IQueryCollection query)
        {
            switch (path)
            {
                case "/room/v1/Room/room_init":
                    Room room = Room(query["id"]);
                    return await Reply(ctx, Json(new { code = 0, data = new { room_id = long.Parse(room.Id), short_id = room.Name, uid = 1 } }));
                case "/room/v1/Danmu/getConf":
                    return await Reply(ctx, Json(new { code = 0, data = new { host = "127.0.0.1", port = ChatPort } }));
                case "/room/v1/Room/get_info":
                    Room info = Room(query["room_id"]);
                    return await Reply(ctx, Json(new { code = 0, data = new { room_id = info.Id, online = info.Viewers, attention = info.Fans, title = info.Name } }));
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
                byte[] header = await ReadExactly(stream, 16);
                byte[] body = header == null ? null : await ReadExactly(stream, Int(header, 0) - 16);
                if (body == null)
                {
                    return;
                }
                int operation = Int(header, 8);
                if (operation == 7)
                {
                    seat.Take(Room(JsonDocument.Parse(body).RootElement.GetProperty("roomid").ToString()), (e, room) => Send(stream, Encode(e, room)));
                    Write(stream, Packet(8, Utf8("{\"code\":0}")).Concat(Online(seat.Room)).ToArray());
                }
                else if (operation == 2 && seat.Room != null)
                {
                    Write(stream, Online(seat.Room));
                }
            }
        }

        private static int Int(byte[] data, int index) => (data[index] << 24) + (data[index + 1] << 16) + (data[index + 2] << 8) + data[index + 3];

        private static byte[] Online(Room room) => Packet(3, new[] { (byte)(room.Viewers >> 24), (byte)(room.Viewers >> 16), (byte)(room.Viewers >> 8), (byte)room.Viewers });

        private static byte[] Packet(int operation, byte[] body)
        {
            int length = 16 + body.Length;
            byte[] header = { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length, 0, 16, 0, 1, 0, 0, 0, (byte)operation, 0, 0, 0, 1 };
            return header.Concat(body).ToArray();
        }

        private static void Send(Stream stream, byte[] packet)
        {
            if (packet != null)
            {
                Write(stream, packet);
            }
        }

        private static byte[] Encode(Event e, Room room)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            switch (e.Kind)
            {
                case "say":
                    object[] info = { new object[] { 0, 1, 25, 16777215, now, 0 }, e.Text, new object[] { long.Parse(e.Uid), e.User, 0, 0, 0 }, new object[0], new object[] { 12, 0, 6406234 } };
                    return Packet(5, Utf8(Json(new { cmd = "DANMU_MSG", info })));
                case "gift":
                    return Packet(5, Utf8(Json(new
                    {
                        cmd = "SEND_GIFT",
                        data = new { giftName = e.Gift.Name, num = e.Count, uname = e.User, uid = long.Parse(e.Uid), giftId = int.Parse(e.Gift.Id), price = e.Gift.Price, coin_type = e.Gift.Free ? "silver" : "gold", timestamp = now },
                    })));
                case "enter":
                    return Packet(5, Utf8(Json(new { cmd = "WELCOME", data = new { uid = long.Parse(e.Uid), uname = e.User, is_admin = false } })));
                case "viewers":
                    return Online(room);
                default:
                    return null;
            }
        }
    }
}
