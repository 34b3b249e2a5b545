namespace LiveServer
{
    /// <summary>
    /// Longzhu: the room page (star.longzhu.com/&lt;room&gt; with its roomId), configapi's getallitems gift list,
    /// roomapicdn's roomstatus (JSONP), and the WebSocket chat at mbgows.plu.cn:8805 with chat and gift messages.
    /// Signed-in accounts: getcurrentuserinfo and chatroom/sendmsg2 (JSONP).
    /// </summary>
    public class Longzhu : Site
    {
        public const int ChatPort = 8805;
        public override string Name => "longzhu";
        public override string[] Hosts => new[] { "star.longzhu.com", "configapi.plu.cn", "roomapicdn.plu.cn", "mbgows.plu.cn", "star.api.plu.cn", "mb.tga.plu.cn" };
        protected override Gift[] Gifts => new[]
        {
            new Gift("dangao", "蛋糕", 1, false), new Gift("newzan", "赞", 0.1, false), new Gift("yuebing", "月饼", 0.5, false),
            new Gift("huaduo", "鲜花", 1, true),
        };

        public override async Task<bool> Http(HttpContext ctx, string path, IQueryCollection query)
        {
            switch (ctx.Request.Host.Host)
            {
                case "configapi.plu.cn" when path == "/item/getallitems":
                    return await Reply(ctx, Json(Gifts.Select(g => new
                    {
                        name = g.Id,
                        title = g.Name,
                        moneyCost = g.Free ? "0" : g.Price.ToString(),
                        beanCost = g.Free ? g.Price.ToString() : "0",
                        onlineTimeCost = "0",
                        consumeIcon = "",
                    })));
                case "roomapicdn.plu.cn" when path == "/room/roomstatus":
                    Room status = Room(query["roomid"]);
                    return await Reply(ctx, query["callback"] + "(" + Json(new
                    {
                        RoomId = status.Id,
                        FlowerCount = status.GiftTotal,
                        OnlineCount = status.Viewers,
                        RoomSubscribeCount = status.Fans,
                    }) + ");");
                case "mbgows.plu.cn":
                    return await ServeWebSocket(ctx, Room(query["room_id"]), Encode, _ => null);
                case "star.api.plu.cn" when path == "/api/user/getcurrentuserinfo":
                    string user = Account(ctx);
                    return await Reply(ctx, Json(new { uid = user == null ? "0" : Uid(user), username = user ?? "用户(0)" }));
                case "mb.tga.plu.cn" when path == "/chatroom/sendmsg2":
                    string sender = Account(ctx);
                    if (sender != null)
                    {
                        Say(Room(query["group"]), sender, query["content"]);
                    }
                    object answer = sender == null
                        ? new { code = -1, msg = "未登录" }
                        : new { via = 1, content = query["content"].ToString(), user = new { uid = Uid(sender), username = sender } };
                    return await Reply(ctx, query["callback"] + "(" + Json(answer) + ");");
                case "star.longzhu.com" when path.Length > 1 && path.IndexOf('/', 1) < 0:
                    Room room = Room(path.Substring(1));
                    return await Reply(ctx, "<html><script>var roomInfo = {\n    roomId: " + room.Id + ",\n    domain: '" + room.Name + "'\n};</script></html>");
            }
            return false;
        }

        private static string Encode(Event e)
        {
            object user = new { uid = e.Uid, username = e.User, grade = 5, newGrade = 5 };
            switch (e.Kind)
            {
                case "say":
                    return Json(new { id = 1, type = "chat", msg = new { user, via = 1, content = e.Text } });
                case "gift":
                    return Json(new { id = 1, type = "gift", msg = new { itemType = e.Gift.Id, user, number = e.Count, time = DateTime.Now.ToString("s") } });
                default:
                    return null;
            }
        }
    }
}
