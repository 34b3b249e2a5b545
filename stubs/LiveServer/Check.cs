using System.Text;

namespace LiveServer
{
    /// <summary>
    /// The studio's check server, check.pluginhost.example/check.php: each call's a= is Base64 (read from the query as
    /// sent, with + and / unescaped) of the use report's eight comma-separated fields; it keeps them, decoded.
    /// </summary>
    public class Check : Site
    {
        private readonly List<string> reports = new List<string>();
        public override string Name => "check";
        public override string[] Hosts => new[] { "check.pluginhost.example" };
        protected override Gift[] Gifts => new Gift[0];

        public override async Task<bool> Http(HttpContext ctx, string path, IQueryCollection query)
        {
            string raw = ctx.Request.QueryString.Value ?? "";
            int a = raw.IndexOf("a=");
            if (path != "/check.php" || a < 0)
            {
                return false;
            }
            string report = Encoding.UTF8.GetString(Convert.FromBase64String(raw.Substring(a + 2).Split('&')[0]));
            lock (reports)
            {
                reports.Add(report);
            }
            return await Reply(ctx, "ok");
        }

        public string List()
        {
            lock (reports)
            {
                return string.Join("\n", reports);
            }
        }
    }
}
