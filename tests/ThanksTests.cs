using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Platforms;
using Thank;
using Xunit;

public class ThanksTests
{
    private readonly Zhanqi platform = new Zhanqi();
    private readonly List<string> shown = new List<string>();

    private Thanks MakeThanks(bool notThankFree, Thanks.ThankType type)
    {
        platform.cd = -1;
        platform.platform.gifts.Add(new PlatformGift("rocket", "火箭", 500, false));
        Thanks thanks = new Thanks(platform, notThankFree, s => shown.Add(s));
        thanks.thankType = type;
        thanks.SetFormat("$sender$|$gift$|$num$|$numC$|$combo$|$total$");
        return thanks;
    }

    private GiftItem Gift(string user, string gift, int number, int combo)
    {
        return new GiftItem("", user, gift, number, combo, platform.platform);
    }

    [Fact]
    public void OnceMergesAUsersRepeatedGiftsIntoOneLine()
    {
        Thanks thanks = MakeThanks(false, Thanks.ThankType.once);
        thanks.dowork(Gift("小明", "rocket", 2, 0));
        thanks.dowork(Gift("小明", "rocket", 10, 0));
        platform.check();
        Assert.Equal(new[] { "小明|火箭|12|十二||12" }, shown);
        platform.check();
        Assert.Single(shown);
    }

    [Fact]
    public void EveryGiftIsThankedWhileTheCheckRunsOnAnotherThread()
    {
        Thanks thanks = MakeThanks(false, Thanks.ThankType.once);
        thanks.SetFormat("$num$");
        bool done = false;
        System.Exception failure = null;
        Thread gifts = new Thread(() =>
        {
            try
            {
                for (int i = 0; i < 200000; i++)
                {
                    thanks.dowork(Gift("小明", "rocket", 1, 0));
                }
            }
            catch (System.Exception e)
            {
                failure = e;
            }
            done = true;
        });
        gifts.Start();
        while (!done)
        {
            platform.check();
        }
        gifts.Join();
        platform.check();
        Assert.Null(failure);
        Assert.Equal(200000, shown.Sum(int.Parse));
    }

    [Fact]
    public void TheFormatGivenToTheConstructorThanksTheQueuedGifts()
    {
        platform.cd = -1;
        Thanks thanks = new Thanks(platform, " $sender$送了$gift$ ", false, s => shown.Add(s));
        thanks.dowork(Gift("小明", "flower", 1, 0));
        platform.check();
        Assert.Equal(new[] { "小明送了鲜花" }, shown);
    }

    [Fact]
    public void ComboCountsTheLargestComboSeen()
    {
        Thanks thanks = MakeThanks(false, Thanks.ThankType.once);
        thanks.dowork(Gift("小红", "flower", 1, 2));
        thanks.dowork(Gift("小红", "flower", 1, 3));
        platform.check();
        Assert.Equal(new[] { "小红|鲜花|3|三|×3|9" }, shown);
    }

    [Fact]
    public void FreeGiftsAreNotThankedWhenAsked()
    {
        Thanks thanks = MakeThanks(true, Thanks.ThankType.once);
        thanks.dowork(Gift("小明", "flower", 1, 0));
        thanks.dowork(Gift("小红", "rocket", 1, 0));
        platform.check();
        Assert.Equal(new[] { "小红|火箭|1|一||1" }, shown);
    }

    [Fact]
    public void AlwaysShowsEveryRecentGiftTogetherUntilMergeTimeEnds()
    {
        Thanks thanks = MakeThanks(false, Thanks.ThankType.Mutiple);
        thanks.mergeTime = 10;
        thanks.dowork(Gift("小明", "rocket", 1, 0));
        thanks.dowork(Gift("小红", "flower", 5, 0));
        platform.check();
        platform.check();
        Assert.Equal(2, shown.Count);
        Assert.All(shown, s => Assert.Equal(2, s.Split('\n').Length));
        Assert.Contains("小明|火箭|1|一||1", shown[0]);
        Assert.Contains("小红|鲜花|5|五||5", shown[0]);
    }

    [Fact]
    public void AlwaysShowsTheNoThanksLineOrABlankWhenThereIsNoGift()
    {
        Thanks thanks = MakeThanks(false, Thanks.ThankType.always);
        thanks.noThanksStrings = "快来送礼物";
        platform.check();
        Assert.Contains("快来送礼物", shown);
        shown.Clear();
        thanks.isShowNoThanksString = false;
        platform.check();
        Assert.Equal(new[] { " " }, shown);
    }

    [Fact]
    public void RandomWordsComeFromATxtOrAScelFile()
    {
        Thanks thanks = MakeThanks(false, Thanks.ThankType.once);
        thanks.SetFormat("$sender$$random$");
        thanks.useRandomContent = true;
        string txt = Path.GetTempFileName() + ".txt";
        File.WriteAllText(txt, "加油", Encoding.UTF8);
        Assert.True(thanks.initRandomContent(txt));
        thanks.dowork(Gift("甲", "flower", 1, 0));
        platform.check();

        string scel = Path.GetTempFileName() + ".scel";
        File.WriteAllBytes(scel, Scel("好运"));
        Assert.True(thanks.initRandomContent(scel));
        thanks.dowork(Gift("乙", "flower", 1, 0));
        platform.check();
        Assert.Equal(new[] { "甲[加油]", "乙[好运]" }, shown);
        File.Delete(txt);
        File.Delete(scel);
    }

    /// <summary>A Sogou word list holding one word: its word table begins at 0x2628.</summary>
    private static byte[] Scel(string word)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write(new byte[0x2628]);
        byte[] text = Encoding.Unicode.GetBytes(word);
        w.Write((ushort)1);
        w.Write((ushort)4);
        w.Write(new byte[4]);
        w.Write((ushort)text.Length);
        w.Write(text);
        w.Write((ushort)2);
        w.Write(new byte[2]);
        return ms.ToArray();
    }
}
