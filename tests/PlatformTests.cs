using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Platforms;
using Xunit;

[Collection("LiveServer")]
public class PlatformTests
{
    /// <summary>The platform client of that name, for the room given.</summary>
    private static Base Client(string name, string room)
    {
        return (Base)Activator.CreateInstance(typeof(Base).Assembly.GetType("Platforms." + name), room);
    }

    [Theory]
    [InlineData("Douyu", "606", "火箭", 1, 3)]
    [InlineData("Panda", "10300", "烤鱼", 2, 3)]
    [InlineData("Zhanqi", "zqtest", "火箭", 2, 0)]
    [InlineData("Longzhu", "lztest", "蛋糕", 2, 1)]
    [InlineData("Quanming", "qmtest", "小黄瓜", 2, 3)]
    [InlineData("Huomao", "hmtest", "666", 1, 3)]
    [InlineData("Bilibili", "5441", "辣条", 2, 0)]
    [InlineData("YiliaoV", "yltest", null, 0, 0)]
    public void AChatLineAGiftAndTheViewerCountArrive(string name, string room, string giftName, int number, int combo)
    {
        string site = name.ToLower();
        Live.Control(site, room, "viewers", "n=4321");
        Base platform = Client(name, room);
        var items = Live.Run(platform, site, room,
            got => got.OfType<DanmuItem>().Any() && (giftName == null || got.OfType<GiftItem>().Any()) && platform.room.OnlineView == 4321,
            () => giftName == null ? "" : Live.Control(site, room, "gift", "user=小红", "gift=" + giftName, "count=2", "combo=3"));

        DanmuItem chat = items.OfType<DanmuItem>().First();
        Assert.Equal("小明", chat.userName);
        Assert.Equal("你好 plugin", chat.content);
        Assert.Contains(chat.content, chat.ori);
        if (giftName == null)
        {
            return;
        }
        GiftItem gift = items.OfType<GiftItem>().First();
        Assert.Equal("小红", gift.userName);
        Assert.Equal(giftName, gift.gift.nickname);
        Assert.Equal(number, gift.giftNumber);
        Assert.Equal(combo, gift.combo);
    }

    [Theory]
    [InlineData("Douyu", "restart1")]
    [InlineData("Panda", "10301")]
    [InlineData("Bilibili", "5442")]
    [InlineData("YiliaoV", "ylrestart")]
    public void AStoppedClientStartsAgain(string name, string room)
    {
        string site = name.ToLower();
        Base platform = Client(name, room);
        Live.Run(platform, site, room, got => got.OfType<DanmuItem>().Any());
        Live.Until(() => Live.Control(site, room, "say", "user=小明", "text=还在吗") == "0", "the stopped client's connection to end");
        Assert.Contains(Live.Run(platform, site, room, got => got.OfType<DanmuItem>().Any()).OfType<DanmuItem>(), d => d.content == "你好 plugin");
    }

    [Theory]
    [InlineData("Douyu", "close1")]
    [InlineData("Huomao", "hmclose")]
    public void AClientConnectsAgainWhenTheChatServerEndsTheConnection(string name, string room)
    {
        string site = name.ToLower();
        Base platform = Client(name, room);
        Live.Run(platform, site, room, got => got.OfType<DanmuItem>().Any(d => d.content == "又见面了"),
            () => Live.Control(site, room, "close"),
            () =>
            {
                Live.Until(() => Live.Control(site, room, "say", "user=小明", "text=又见面了") != "0", "the new connection");
                return "";
            });
    }

    [Theory]
    [InlineData("Zhanqi", "zqone", 15010)]
    [InlineData("Quanming", "qmone", 8620)]
    [InlineData("Huomao", "hmone", 8631)]
    [InlineData("Longzhu", "lzone", 8805)]
    public void AClientHoldsOneChatConnectionAndClosesItWhenStopped(string name, string room, int port)
    {
        string site = name.ToLower();
        Live.Run(Client(name, room), site, room, got => got.OfType<DanmuItem>().Any(), () =>
        {
            Assert.Equal(1, Live.Connections(port));
            return "";
        });
        Live.Until(() => Live.Connections(port) == 0, "the connection to close", 5);
    }

    [Fact]
    public void HuomaoReadsAChatLineLongerThanOneRead()
    {
        string text = new string('a', 4500) + "你好";
        Live.Run(new Huomao("hmlong"), "huomao", "hmlong", got => got.OfType<DanmuItem>().Any(d => d.content == text),
            () => Live.Control("huomao", "hmlong", "say", "user=小明", "text=" + text));
    }

    [Fact]
    public void QuanmingAfterThreeMinutesWithoutAMessageConnectsAgainOnOneSocket()
    {
        Quanming platform = new Quanming("qmquiet");
        List<string> reports = new List<string>();
        platform.init(r => { lock (reports) { reports.Add(r); } }, _ => { }, q => { lock (q) { q.Clear(); } }, true, null);
        platform.start();
        try
        {
            Live.Until(() => Live.Control("quanming", "qmquiet", "say", "user=小明", "text=你好") != "0", "the chat connection");
            Thread.Sleep(500);
            typeof(Quanming).GetField("lastReadTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(platform, 1L);
            Live.Until(() => { lock (reports) { return reports.Count(r => r == "连接成功") >= 2; } }, "the second connection");
            Thread.Sleep(1000);
            Assert.Equal(1, Live.Connections(8620));
        }
        finally
        {
            platform.stop();
        }
    }

    [Fact]
    public void YiliaoVAfterAHeartbeatTimeoutConnectsAgainOnOneSocket()
    {
        YiliaoV platform = new YiliaoV("ylheart");
        typeof(YiliaoV).GetField("heartOverSecond", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(platform, -1);
        List<string> reports = new List<string>();
        platform.init(r => { lock (reports) { reports.Add(r); } }, _ => { }, q => { lock (q) { q.Clear(); } }, true, null);
        platform.start();
        try
        {
            Live.Until(() => { lock (reports) { return reports.Count(r => r == "连接成功") >= 2; } }, "the second connection");
            Thread.Sleep(1000);
            Assert.Equal("1", Live.Control("yiliaov", "ylheart", "say", "user=小明", "text=你好"));
        }
        finally
        {
            platform.stop();
        }
    }

    [Fact]
    public void PandaReadsTheMessagesAfterOneOfAnUnhandledType()
    {
        Panda platform = new Panda("10300");
        List<Platforms.Danmu> items = new List<Platforms.Danmu>();
        platform.init(_ => { }, _ => { }, q => { lock (q) { items.AddRange(q); q.Clear(); } }, false, null);
        string from = "\"from\":{\"__plat\":\"pc_web\",\"identity\":\"30\",\"level\":\"5\",\"nickName\":\"小明\",\"rid\":\"1\"}";
        string buffer = "      {\"type\":\"311\",\"data\":{" + from + ",\"content\":\"x\"}}"
            + "      {\"type\":\"1\",\"data\":{" + from + ",\"content\":\"你好\"}}";
        typeof(Panda).GetMethod("analyseDanmu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(platform, new object[] { buffer });
        Assert.Equal(new[] { "你好" }, items.OfType<DanmuItem>().Select(d => d.content));
    }

    [Theory]
    [InlineData("Zhanqi", "http://www.zhanqi.tv/zq1", "zq1")]
    [InlineData("YiliaoV", "http://www.yxvzb.com/course/detail?id=ab-12", "ab-12")]
    public void ARoomUrlGivesTheRoomName(string name, string url, string room)
    {
        Base platform = Client(name, url);
        Assert.Equal(room, platform.room.RoomName);
    }
}
