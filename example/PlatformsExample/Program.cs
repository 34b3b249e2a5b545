// The Platforms library in short: `PlatformsExample <platform> <room>` makes the platform class (Douyu, Panda,
// Zhanqi, …), calls its init and start, and prints each chat line, gift and entry and the room's info as they
// arrive. Each line of its standard input is sent to the room as a chat line of the account signed in through the
// host's built-in browser (CheckCookie once, then Send). It stops the platform when its input ends.
using System;
using System.Collections.Generic;
using System.Text;
using Platforms;

class Program
{
    static void Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Base platform = (Base)Activator.CreateInstance(typeof(Base).Assembly.GetType("Platforms." + args[0], true), args[1]);
        platform.refreshinfo = () => Console.WriteLine("房间 {0}: 观众 {1} 粉丝 {2} 礼物 {3}",
            platform.room.RoomName, platform.room.OnlineView, platform.room.Fans, platform.getGiftTotalShort(platform.room.GiftTotal));
        platform.init(Console.WriteLine, Console.WriteLine, Print, true, null);
        platform.start();
        string url = platform.PlatFormBaseURL + args[1];
        bool signedIn = false;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (!signedIn)
            {
                signedIn = platform.CheckCookie(url);
                Console.WriteLine(signedIn ? "已登录: " + platform.SenderName : "未登录");
            }
            if (!platform.Send(url, line))
            {
                Console.WriteLine("发送失败: " + line);
            }
        }
        platform.stop();
        Environment.Exit(0);
    }

    static void Print(Queue<Platforms.Danmu> danmus)
    {
        lock (danmus)
        {
            while (danmus.Count > 0)
            {
                Platforms.Danmu item = danmus.Dequeue();
                if (item is DanmuItem chat)
                {
                    Console.WriteLine("弹幕 {0}: {1}", chat.userName, chat.content);
                }
                else if (item is GiftItem gift)
                {
                    Console.WriteLine("礼物 {0} 送 {1} x{2} 连击 {3}", gift.userName, gift.gift.nickname, gift.giftNumber, gift.combo);
                }
                else if (item is JoinRoomItem join)
                {
                    Console.WriteLine("进入 {0}", join.userName);
                }
            }
        }
    }
}
