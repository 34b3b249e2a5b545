using System;
using System.Linq;
using Platforms;
using Xunit;

public class PlatformTests
{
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
        Base platform = (Base)Activator.CreateInstance(typeof(Base).Assembly.GetType("Platforms." + name), room);
        var items = Live.Run(platform, site, room,
            got => got.OfType<DanmuItem>().Any() && (giftName == null || got.OfType<GiftItem>().Any()) && platform.room.OnlineView == 4321,
            () => giftName == null ? "" : Live.Control(site, room, "gift", "user=小红", "gift=" + giftName, "count=2", "combo=3"));

        DanmuItem chat = items.OfType<DanmuItem>().First();
        Assert.Equal("小明", chat.userName);
        Assert.Equal("你好 plugin", chat.content);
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
}
