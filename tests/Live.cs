using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Platforms;
using Xunit;

/// <summary>Acts as a viewer of a LiveServer room, and runs a platform client against it.</summary>
static class Live
{
    /// <summary>A control call: /site/room/action?query, or /site/action?query without a room.</summary>
    public static string Control(string site, string room, string action, params string[] query)
    {
        string url = "http://127.0.0.1:8800/" + site + "/" + (room == null ? "" : Uri.EscapeDataString(room) + "/") + action + "?"
            + string.Join("&", query.Select(q => q.Substring(0, q.IndexOf('=') + 1) + Uri.EscapeDataString(q.Substring(q.IndexOf('=') + 1))));
        using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
        {
            return client.DownloadString(url.TrimEnd('/', '?'));
        }
    }

    /// <summary>The connections to 127.0.0.1:port that this machine's clients hold open (established, or ended by the
    /// server but not closed), as /proc/net/tcp lists them.</summary>
    public static int Connections(int port)
    {
        return File.ReadAllLines("/proc/net/tcp").Skip(1).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            .Count(f => f[2] == "0100007F:" + port.ToString("X4") && (f[3] == "01" || f[3] == "08"));
    }

    public static void Until(Func<bool> condition, string what, int seconds = 30)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
            Thread.Sleep(200);
        }
    }

    /// <summary>Starts the platform, says a chat line until a chat connection of the room takes it, and
    /// collects what the platform queues until the condition holds; the platform is stopped after.</summary>
    public static List<Platforms.Danmu> Run(Base platform, string site, string room, Func<List<Platforms.Danmu>, bool> done, params Func<string>[] actions)
    {
        List<Platforms.Danmu> items = new List<Platforms.Danmu>();
        platform.init(_ => { }, _ => { }, q =>
        {
            lock (q)
            {
                lock (items)
                {
                    items.AddRange(q);
                    q.Clear();
                }
            }
        }, true, null);
        platform.start();
        try
        {
            Until(() => Control(site, room, "say", "user=小明", "text=你好 plugin") != "0", "the chat connection");
            foreach (Func<string> action in actions)
            {
                action();
            }
            Until(() => { lock (items) { return done(items); } }, "the room's messages");
            return items;
        }
        finally
        {
            platform.stop();
        }
    }
}
