namespace LiveServer
{
    /// <summary>
    /// YiliaoV: the WebSocket at danmu.yxvzb.com/ws?channel=&lt;room&gt; with its text frames: info:ok once joined,
    /// danmaku:&lt;json&gt; for each chat line, online:&lt;n&gt; for the viewer count, and status:success for each heart.
    /// </summary>
    public class YiliaoV : Site
    {
        public override string Name => "yiliaov";
        public override string[] Hosts => new[] { "danmu.yxvzb.com" };
        protected override Gift[] Gifts => new Gift[0];

        public override async Task<bool> Http(HttpContext ctx, string path, IQueryCollection query)
        {
            if (path != "/ws")
            {
                return false;
            }
            Room room = Room(query["channel"]);
            return await ServeWebSocket(ctx, room, e => Encode(e, room), text => text == "heart" ? "status:success" : null, "info:ok", "online:" + room.Viewers);
        }

        private static string Encode(Event e, Room room)
        {
            switch (e.Kind)
            {
                case "say":
                    return "danmaku:" + Json(new { createTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), text = e.Text, userName = e.User, headPhoto = "", userId = e.Uid });
                case "viewers":
                    return "online:" + room.Viewers;
                default:
                    return null;
            }
        }
    }
}
