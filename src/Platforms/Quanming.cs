/*
 * Connects to the Quanmin live-chat service for one room and turns its messages into chat, gift
 * and join items for the platform base class. start runs main on its own thread. main resolves the
 * room id over HTTP, loads gift tables, fetches and unscrambles a server address, opens a TCP
 * connection, sends one heartbeat frame, then polls for reasons to reconnect. Reads run
 * asynchronously: ReciveBack re-arms BeginRead on the shared buffer, splits each read into JSON
 * frames with getData and passes them to analyseDanmu. The flags isStop and restartNow link the
 * receive callback, stop and the main loop.
 */
#pragma warning disable 414
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platforms
{
    public class Quanming : Platforms.Base
    {
        /// <summary>
        /// Thread that runs main; created anew on each start call.
        /// </summary>
        private Thread danmuThread = null;
        /// <summary>
        /// Set only by stop; main's loops and ReciveBack check it, so once set the connection is
        /// wound down and the callback stops re-arming reads.
        /// </summary>
        private Boolean isStop = false;
        /// <summary>
        /// Time of the last room-info fetch, in GetTimeStamp units; main zeroes it before each
        /// connection so refreshRoomInfo fetches at once.
        /// </summary>
        long infoRefreshTime = 0;
        NetworkStream stream;
        TcpClient client;
        /// <summary>
        /// Updated on every receive callback and after connecting; main compares it with the
        /// current time and reconnects once more than 3*60 units pass without a callback.
        /// </summary>
        long lastReadTime = 0;

        /// <summary>
        /// Fetches the room's info.json and returns its "uid" field; if the request or parse fails
        /// the exception is logged and roomName itself is returned, while result still holds
        /// whatever raw text the request produced.
        /// </summary>
        public static String GetRoomID(String roomName, out String result)
        {
            String id = roomName;
            result = global::Danmu.Common.HttpGetConnectToServer(global::Danmu.Common.TEXT("http://www.quanmin.tv/json/rooms/") + roomName + global::Danmu.Common.TEXT("/info.json"));
            try
            {
                JObject jsonObj = JObject.Parse(result);
                id = jsonObj["uid"].ToString();
            }
            catch (Exception e)
            {
                global::Danmu.Common.Log(e);
            }
            return id;
        }

        /// <summary>
        /// Instance form of the lookup that discards the raw response text.
        /// </summary>
        public override string GetRoomID(string roomName)
        {
            String result = "";
            return GetRoomID(roomName, out result);
        }

        #region Members


        #region IPlatform 成员

        /// <summary>
        /// Maps rank codes "0" to "30" to display titles; filled by initPlatForm and read by
        /// analyseDanmu for join messages (type "-1"), replacing the server's rank_name when the
        /// code is known.
        /// </summary>
        private Hashtable rankInfo = new Hashtable();

        /// <summary>
        /// Receive buffer shared by every BeginRead and the ReciveBack callback; the callback
        /// copies it under a lock before parsing so the next read can reuse it.
        /// </summary>
        private byte[] buffer = new byte[1024 * 4];
        private String token = String.Empty;
        private String hostid = String.Empty;
        /// <summary>
        /// Evaluates to 20, the length of the literal; Send cuts longer messages to this many
        /// characters.
        /// </summary>
        private int SendMaxLength = global::Danmu.Common.TEXT("11111111111111111111").Length;
        /// <summary>
        /// Default constructor: grades hidden and cd set to 3.
        /// </summary>
        public Quanming()
        {
            canShowGrade = false;
            cd = 3;
        }
        /// <summary>
        /// Looks the room up over HTTP twice, once for each assignment, so constructing blocks on
        /// the network.
        /// </summary>
        public Quanming(String roomName)
        {
            room.RoomName = GetRoomID(roomName);
            room.RoomID = GetRoomID(roomName);
            canShowGrade = false;
        }

        public override string PlatFormBaseURL
        {
            get
            {

                return global::Danmu.Common.TEXT("http://www.quanmin.tv/v/");
            }
        }

        override protected String urlCheck
        {
            get
            {
                return global::Danmu.Common.TEXT("quanmin.tv/v/([a-zA-Z0-9]+)?");
            }
        }

        /// <summary>
        /// Formats a gift total given as a boxed double. At 10000 and above it divides by 10000,
        /// rounds to two decimals and appends 万: 12345 gives "1.23万", 15000 gives "1.50" then the
        /// trailing 0 is dropped for "1.5万", 20000 gives "2万". From 0 up it rounds to one decimal:
        /// 12.34 gives "12.30" then "12.3", and 5 gives "5". Negative totals return an empty
        /// string.
        /// </summary>
        public override String getGiftTotalShort(object obj)
        {
            String retStr = "";
            double giftTotal = (double)obj;
            if (giftTotal >= 10000)
            {
                //保留两位小数
                String s1 = string.Format(global::Danmu.Common.TEXT("{0:0.00}"), Math.Round(1.0 * giftTotal / 10000, 2, MidpointRounding.AwayFromZero));
                if (s1.EndsWith(global::Danmu.Common.TEXT(".00")))
                {
                    s1 = s1.Replace(global::Danmu.Common.TEXT(".00"), global::Danmu.Common.TEXT(""));
                }
                else if (s1.EndsWith(global::Danmu.Common.TEXT(".0")))
                {
                    s1 = s1.Replace(global::Danmu.Common.TEXT(".0"), global::Danmu.Common.TEXT(""));
                }
                else if (s1.EndsWith(global::Danmu.Common.TEXT("0")) && s1.Length > 0)
                {
                    s1 = s1.Substring(0, s1.Length - 1);
                }
                retStr = s1 + global::Danmu.Common.TEXT("万");
            }
            else if (giftTotal >= 0)
            {
                //保留一位小数
                String s1 = string.Format(global::Danmu.Common.TEXT("{0:0.00}"), Math.Round(1.0 * giftTotal, 1, MidpointRounding.AwayFromZero));
                if (s1.EndsWith(global::Danmu.Common.TEXT(".00")))
                {
                    s1 = s1.Replace(global::Danmu.Common.TEXT(".00"), global::Danmu.Common.TEXT(""));
                }
                else if (s1.EndsWith(global::Danmu.Common.TEXT(".0")))
                {
                    s1 = s1.Replace(global::Danmu.Common.TEXT(".0"), global::Danmu.Common.TEXT(""));
                }
                else if (s1.EndsWith(global::Danmu.Common.TEXT("0")) && s1.Length > 0)
                {
                    s1 = s1.Substring(0, s1.Length - 1);
                }
                retStr = s1;
            }
            return retStr;
        }

        /// <summary>
        /// Adds fixed gift entries keyed "1" to "7", the same type codes analyseDanmu resolves
        /// through platform.GetGift(type); called from initGift only when the site's gift list
        /// request returned text.
        /// </summary>
        void initDefalutGiftInfo()
        {
            platform.gifts.Add(new PlatformGift(global::Danmu.Common.TEXT("1"), global::Danmu.Common.TEXT("100种子"), 100, true));
            platform.gifts.Add(new PlatformGift(global::Danmu.Common.TEXT("2"), global::Danmu.Common.TEXT("我爱你"), 520, true));
            platform.gifts.Add(new PlatformGift(global::Danmu.Common.TEXT("3"), global::Danmu.Common.TEXT("去污丸"), 2, false));
            platform.gifts.Add(new PlatformGift(global::Danmu.Common.TEXT("4"), global::Danmu.Common.TEXT("小黄瓜"), 66, false));
            platform.gifts.Add(new PlatformGift(global::Danmu.Common.TEXT("6"), global::Danmu.Common.TEXT("小鲍鱼"), 1000, false));
            platform.gifts.Add(new PlatformGift(global::Danmu.Common.TEXT("7"), global::Danmu.Common.TEXT("小鲍鱼"), 1000, false));
            platform.gifts.Add(new PlatformGift(global::Danmu.Common.TEXT("5"), global::Danmu.Common.TEXT("求合体"), 5000, false));
        }

        /// <summary>
        /// The Hashtable is cleared before refilling because Hashtable.Add throws on a duplicate
        /// key, so a second call would otherwise fail.
        /// </summary>
        override protected bool initPlatForm()
        {
            base.initPlatForm();
            platform.canSend = true;
            platform.freeGiftUnit = global::Danmu.Common.TEXT("战斗力");
            platform.payGiftUnit = global::Danmu.Common.TEXT("牛币");
            platform.DefaultGiftUnit = global::Danmu.Common.TEXT("战斗力");

            rankInfo.Clear();
            rankInfo.Add("0", "战5渣");
            rankInfo.Add("1", "青铜超人5");
            rankInfo.Add("2", "青铜超人4");
            rankInfo.Add("3", "青铜超人3");
            rankInfo.Add("4", "青铜超人2");
            rankInfo.Add("5", "青铜超人1");
            rankInfo.Add("6", "白银超人5");
            rankInfo.Add("7", "白银超人4");
            rankInfo.Add("8", "白银超人3");
            rankInfo.Add("9", "白银超人2");
            rankInfo.Add("10", "白银超人1");
            rankInfo.Add("11", "黄金超人5");
            rankInfo.Add("12", "黄金超人4");
            rankInfo.Add("13", "黄金超人3");
            rankInfo.Add("14", "黄金超人2");
            rankInfo.Add("15", "黄金超人1");
            rankInfo.Add("16", "铂金超人5");
            rankInfo.Add("17", "铂金超人4");
            rankInfo.Add("18", "铂金超人3");
            rankInfo.Add("19", "铂金超人2");
            rankInfo.Add("20", "铂金超人1");
            rankInfo.Add("21", "钻石超人5");
            rankInfo.Add("22", "钻石超人4");
            rankInfo.Add("23", "钻石超人3");
            rankInfo.Add("24", "钻石超人2");
            rankInfo.Add("25", "钻石超人1");
            rankInfo.Add("26", "超凡大师5");
            rankInfo.Add("27", "超凡大师4");
            rankInfo.Add("28", "超凡大师3");
            rankInfo.Add("29", "超凡大师2");
            rankInfo.Add("30", "超凡大师1");

            return true;
        }

        /// <summary>
        /// Builds the gift table from four sources in order: the quanmin_before file, the site's
        /// per-room GiftList, the defaults, then the quanmin_after file. Each remote source sits in
        /// its own try block, so a failed download or parse is logged and the next source still
        /// runs. Entries are appended to platform.gifts, and the method returns true whatever
        /// happens.
        /// </summary>
        override public bool initGift()
        {
            try
            {
                String giftUrl = global::Danmu.Common.TEXT("http://assets.example/gift/quanmin_before.gift");
                String giftStr = global::Danmu.Common.HttpGetConnectToServer(giftUrl);
                JObject jgift = null;
                jgift = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(giftStr);
                JArray jGiftarray = (JArray)jgift[global::Danmu.Common.TEXT("Gift")];
                // Every entry with a non-empty name is added; the file's name acts as the gift key
                // and nickname as the display name.
                for (int j = 0; j < jGiftarray.Children().Count(); j++)
                {
                    JToken jitem = jGiftarray[j];
                    String name = jitem[global::Danmu.Common.TEXT("name")].ToString().Trim();
                    String nickname = jitem[global::Danmu.Common.TEXT("nickname")].ToString().Trim();
                    Boolean isFree = (Boolean)jitem[global::Danmu.Common.TEXT("isFree")];
                    double price = (double)jitem[global::Danmu.Common.TEXT("price")];
                    if (!String.IsNullOrEmpty(name))
                    {
                        platform.gifts.Add(new PlatformGift(name, nickname, price, isFree));
                    }

                }
            }
            catch (Exception e)
            {
                global::Danmu.Common.Log(e);
            }

            
            // Request body is {"p":{"roomid":ID }} with RoomID inserted unquoted, so it is sent as
            // a JSON number.
            String result = global::Danmu.Common.HttpPost(global::Danmu.Common.TEXT("http://www.quanmin.tv/SiteNew/GiftList"),
                String.Format("{{\"p\":{{\"roomid\":{0} }} }}", room.RoomID));
            if (!String.IsNullOrEmpty(result))
            {
                try
                {
                    JObject jsonObj = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(result);
                    JArray jArray = (JArray)jsonObj["data"];
                    foreach (JToken jitem in jArray)
                    {
                        String id = jitem["id"].ToString();
                        String name = jitem["name"].ToString();
                        double price = double.Parse(jitem["equal_money"].ToString());
                        Boolean isFree = (jitem[global::Danmu.Common.TEXT("consume_type")]).ToString() == global::Danmu.Common.TEXT("1");
                        // A zero price from the lookup is taken to mean the name is not yet in the
                        // table, so site entries never add a second gift under an existing name.
                        if (platform.GetGift(name).price == 0)//没重名
                        {
                            platform.gifts.Add(new PlatformGift(id, name, price, isFree));
                        }
                    }
                }
                catch (Exception e)
                {
                    global::Danmu.Common.Log(e);
                }


                //补充默认信息
                initDefalutGiftInfo();

            }

            {
                try
                {
                    String giftUrl = global::Danmu.Common.TEXT("http://assets.example/gift/quanmin_after.gift");
                    String giftStr = global::Danmu.Common.HttpGetConnectToServer(giftUrl);
                    JObject jgift = null;
                    jgift = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(giftStr);
                    JArray jGiftarray = (JArray)jgift[global::Danmu.Common.TEXT("Gift")];
                    for (int j = 0; j < jGiftarray.Children().Count(); j++)
                    {
                        JToken jitem = jGiftarray[j];
                        String name = jitem[global::Danmu.Common.TEXT("name")].ToString().Trim();
                        String nickname = jitem[global::Danmu.Common.TEXT("nickname")].ToString().Trim();
                        Boolean isFree = (Boolean)jitem[global::Danmu.Common.TEXT("isFree")];
                        double price = (double)jitem[global::Danmu.Common.TEXT("price")];
                        if (!String.IsNullOrEmpty(name))
                        {
                            platform.gifts.Add(new PlatformGift(name, nickname, price, isFree));
                        }

                    }
                }
                catch (Exception e)
                {
                    global::Danmu.Common.Log(e);
                }


                return true;
            }
        }

        /// <summary>
        /// Chat text is passed through with no emoticon conversion.
        /// </summary>
        override protected String GetFace(string msg)
        {
            return msg;
        }

        /// <summary>
        /// Maps the message's "os" code: 0, 1 and 2 are mobile, 3 and 5 are PC web, and anything
        /// else, including 4, is other.
        /// </summary>
        override protected ClientPlatformType GetPlatform(String clientPlatformType)
        {
            switch (clientPlatformType.ToLower())
            {

                case "0":
                    return ClientPlatformType.手机;
                case "1":
                    return ClientPlatformType.手机;
                case "2":
                    return ClientPlatformType.手机;
                case "3":
                    return ClientPlatformType.PCWeb;
                case "5":
                    return ClientPlatformType.PCWeb;
                default:
                    return ClientPlatformType.其他;
            }
        }

        /// <summary>
        /// Maps the user's "uman" code: 3 super admin, 2 host, 1 room admin, 0 viewer, anything
        /// else other.
        /// </summary>
        override protected RoleType GetRole(String role)
        {
            switch (role.ToLower())
            {
                case "3":
                    return RoleType.超管;
                case "2":
                    return RoleType.主播;
                case "1":
                    return RoleType.房管;
                case "0":
                    return RoleType.观众;
                default:
                    return RoleType.其他;
            }
        }


        /// <summary>
        /// Returns right after launching main on a new thread; connecting and errors are reported
        /// from that thread.
        /// </summary>
        override public bool start()
        {
            base.start();
            danmuThread = new Thread(main);
            danmuThread.Start();
            return true;
        }

        /// <summary>
        /// Only raises isStop; main notices it within one 50 ms sleep slice and closes the client
        /// itself.
        /// </summary>
        override public bool stop()
        {
            base.stop();
            isStop = true;
            return true;
        }


        /// <summary>
        /// Splits one read into JSON strings. A frame header is taken to be a zero byte, another
        /// zero, then a byte of at most 10, starting before length-3; the text between one header
        /// and the next is decoded from four bytes after the header's start and cut at its last
        /// '}'. For a read holding header 0,0,0,N at 0 and another at p, the first string spans
        /// bytes 4 to p and loses the trailing zero in the cut. Bytes before the first header are
        /// dropped, and a read with no header yields an empty list.
        /// </summary>
        List<String> getData(byte[] data, int length)
        {
            String temp = String.Empty;
            int i = 0;

            int preI = 0;

            int ip = 0;

            List<String> retStrings = new List<string>();
            while (i < length)
            {
                if (data[i] == 0)
                {
                    ip = i;
                    // On the first header preI is still 0, so nothing is emitted; preI then points
                    // at the header's fourth byte and the scan jumps past three bytes.
                    if (i < length - 3 && data[i + 1] == 0 && data[i + 2] <= 10)
                    {
                        if (preI > 0)
                        {
                            String content = Encoding.UTF8.GetString(data, preI + 1, ip - preI);

                            if (content.LastIndexOf(global::Danmu.Common.TEXT("}")) > 0)
                            {
                                content = content.Substring(0, content.LastIndexOf(global::Danmu.Common.TEXT("}")) + 1);
                                retStrings.Add(content);
                            }
                            //处理内容
                        }
                        preI = i + 3;
                        i = i + 3;
                        continue;
                    }
                }
                i++;
            }

            // The last frame runs from after the last header to the end of the read; a string with
            // no '}' after its first character is dropped.
            if (preI > 0)
            {
                String content = Encoding.UTF8.GetString(data, preI + 1, i - preI - 1);

                if (content.LastIndexOf(global::Danmu.Common.TEXT("}")) > 0)
                {
                    content = content.Substring(0, content.LastIndexOf(global::Danmu.Common.TEXT("}")) + 1);
                    retStrings.Add(content);
                }
                //处理内容
            }
            return retStrings;
        }

        /// <summary>
        /// Parses one frame: the outer object carries "os" and a "chat.json" string, which is
        /// parsed again to get type, room, text and user. Frames for another room return false.
        /// Type "0" queues a chat item, "1" to "7" and any unlisted type queue a gift item named
        /// from platform.GetGift(type).nickname, with "count" and "number" as counts, "-1" queues a
        /// join item, and "-2", "-3", "-4", "-6" and "-99" are ignored. Any parse failure is logged
        /// and returns false.
        /// </summary>
        Boolean analyseDanmu(String oris)
        {
            try
            {
                JObject jsonObj = JObject.Parse(oris);
                JObject jsonObj2 = JObject.Parse(jsonObj[global::Danmu.Common.TEXT("chat")][global::Danmu.Common.TEXT("json")].ToString());
                String type = jsonObj2[global::Danmu.Common.TEXT("type")].ToString().Trim();
                String idroom = jsonObj2[global::Danmu.Common.TEXT("room")].ToString().Trim();
                if (idroom != room.RoomID)
                {
                    return false;
                }
                String os = jsonObj[global::Danmu.Common.TEXT("os")].ToString().Trim();
                String text = jsonObj2[global::Danmu.Common.TEXT("text")].ToString().Trim();
                String userid = jsonObj2[global::Danmu.Common.TEXT("user")][global::Danmu.Common.TEXT("id")].ToString();
                String username = jsonObj2[global::Danmu.Common.TEXT("user")][global::Danmu.Common.TEXT("nick")].ToString();
                String role = jsonObj2[global::Danmu.Common.TEXT("user")][global::Danmu.Common.TEXT("uman")].ToString();
                RoleType rType = GetRole(role);

                switch (type)
                {
                    case "0":
                        //弹幕
                        DanmuItem danmu = new DanmuItem(oris, username, userid, GetPlatform(os), rType, GetFace(text));
                        // The queue is locked because this runs on the asynchronous read callback
                        // rather than on main's thread.
                        lock (danmus)
                        {
                            danmus.Enqueue(danmu);
                        }
                        dowork();
                        break;
                    case "1":
                    case "2":
                    case "3":
                    case "4":
                    case "5":
                    case "6":
                    case "7":
                        PlatformGift thisGift = platform.GetGift(type);
                        String giftName = thisGift.nickname;
                        int count = int.Parse(jsonObj2[global::Danmu.Common.TEXT("count")].ToString().Trim());
                        int total = int.Parse(jsonObj2[global::Danmu.Common.TEXT("number")].ToString());
                        GiftItem giftItem = new GiftItem(oris, username, giftName, total, count, platform);
                        lock (danmus)
                        {
                            danmus.Enqueue(giftItem);
                        }
                        dowork();
                        break;
                    case "-1":
                        String rank_name = jsonObj2[global::Danmu.Common.TEXT("user")][global::Danmu.Common.TEXT("rank_name")].ToString().Trim();
                        String rank = jsonObj2[global::Danmu.Common.TEXT("user")][global::Danmu.Common.TEXT("rank")].ToString().Trim();
                        if (rankInfo.Contains(rank))
                        {
                            rank_name = rankInfo[rank].ToString();
                        }
                        // Join items get -1 in place of a level and the rank title mapped through
                        // rankInfo when the code is known.
                        JoinRoomItem loginItem = new JoinRoomItem(oris, username, "", "", userid, -1, rank_name, GetPlatform(os));
                        lock (danmus)
                        {
                            danmus.Enqueue(loginItem);
                        }
                        dowork();
                        break;
                    case "-4":
                        break;
                    case "-6":
                        break;
                    case "-99":
                        break;
                    case "-3":
                        break;
                    case "-2":
                        break;
                    // Unlisted types are treated as gifts too, but this path returns false and
                    // skips the second dowork call below.
                    default:
                        PlatformGift otherGift = platform.GetGift(type);
                        String otherGiftName = otherGift.nickname;
                        int otherCount = int.Parse(jsonObj2[global::Danmu.Common.TEXT("count")].ToString().Trim());
                        int otherTotal = int.Parse(jsonObj2[global::Danmu.Common.TEXT("number")].ToString());
                        GiftItem otherGiftItem = new GiftItem(oris, username, otherGiftName, otherTotal, otherCount, platform);
                        lock (danmus)
                        {
                            danmus.Enqueue(otherGiftItem);
                        }
                        dowork();
                        return false;
                }
                dowork();
            }
            catch (Exception e)
            {
                Log(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fetches room stats only when the base class asks for it and at least refreshTime has
        /// passed since the last fetch. "weight" is divided by 100 for the gift total, so 123456
        /// becomes 1234.56; "view" and "follow" fill online viewers and fans, and a field that
        /// fails TryParse leaves 0. infoRefreshTime is updated even after an exception, so a
        /// failing endpoint is tried again only after another full interval.
        /// </summary>
        void refreshRoomInfo()
        {
            if (isNeedRefreshRoominfo == false)
            {
                return;
            }
            long nowTime = global::Danmu.Common.GetTimeStamp();
            if (nowTime - infoRefreshTime >= refreshTime)
            {
                try
                {
                    // The t parameter carries the current timestamp, so every request URL is
                    // distinct.
                    String Url = String.Format(global::Danmu.Common.TEXT("http://www.quanmin.tv/json/rooms/{0}/info.json?t={1}"), room.RoomID, nowTime);
                    String content = global::Danmu.Common.HttpGetConnectToServer(Url);
                    JObject jsonObj = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(content);
                    String data_weight = jsonObj[global::Danmu.Common.TEXT("weight")].ToString();
                    double.TryParse(data_weight, out room.GiftTotal);
                    room.GiftTotal = room.GiftTotal / 100;
                    String data_view =jsonObj[global::Danmu.Common.TEXT("view")].ToString();
                    long.TryParse(data_view, out room.OnlineView);
                    String data_total = jsonObj[global::Danmu.Common.TEXT("follow")].ToString();
                    long.TryParse(data_total, out room.Fans);

                    refreshRoom();
                }
                catch (Exception e)
                {
                    Log(e.Message);
                }
                infoRefreshTime = nowTime;
            }
        }


        /// <summary>
        /// Completes one asynchronous read, parses its frames and starts the next read.
        /// lastReadTime is stamped before any check, so even a failing callback resets main's
        /// silence timer. A missing or disconnected client, a zero-byte read or an EndRead failure
        /// sets restartNow and ends the chain of reads, leaving main to tear down and reconnect.
        /// </summary>
        void ReciveBack(IAsyncResult ar)
        {
            try
            {
                if (isStop)
                {
                    return;
                }
                lastReadTime = global::Danmu.Common.GetTimeStamp();
                if (client == null || client.Connected == false)
                {
                    restartNow = true;
                    return;
                }

                int readCount = 0;
                List<String> allOris = null;
                try
                {
                    readCount = stream.EndRead(ar);
                    if (readCount == 0)
                    {
                        //远程链接中断
                        restartNow = true;
                        return;
                    }
                    // The buffer is copied under its lock before parsing, and getData works on the
                    // copy.
                    byte[] localBuffer = new byte[buffer.Length];
                    lock (buffer)
                    {
                        buffer.CopyTo(localBuffer, 0);
                    }
                    allOris = getData(localBuffer, readCount);

                }
                catch (Exception ex)
                {
                    //有时候尤其是设备正在连接时拔出会进入这里
                    Log(ex.Message);
                    restartNow = true;
                    return;
                }
                try
                {
                    // A parsing failure in one string ends the loop for the rest of this read, but
                    // the read is still re-armed below.
                    foreach (String messages in allOris)
                    {
                        String ori = messages;
                        //防止由于确实\0导致最后一个字符为}而未被发现，这里判断如果最后两个字符是}}则去掉最后一位

                        if (ori.Substring(ori.Length - 2) == global::Danmu.Common.TEXT("}}"))
                        {
                            ori = messages.Substring(0, ori.Length - 1);
                        }
                        analyseDanmu(ori);
                    }
                }
                catch (Exception ex)
                {
                    //有时候尤其是设备正在连接时拔出会进入这里
                    Log(ex.Message);
                }

                // Re-arming here is what keeps reads going; if the stream cannot read, the state
                // is 停止中 or the client is gone, no further callbacks occur until main reconnects.
                if (stream != null && state != State.停止中 && stream.CanRead)
                {
                    //不断地使用loop方式去调用BeginRead方法，从而实现持续监听数据（相当于while循环检测指定socket收到的数据），当然还有更好的方式去实现这一功能，这里只是为了方便
                    if (client == null || !client.Connected)
                    {
                        return;
                    }
                    stream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReciveBack), null);
                }
            }
            catch (Exception e)
            {
                // Exceptions whose message mentions IAsyncResult are swallowed without a restart;
                // any other error marks the state as stopped and asks main to reconnect.
                if (!String.IsNullOrEmpty(e.Message) && e.Message.IndexOf(global::Danmu.Common.TEXT("IAsyncResult")) == -1)
                {
                    error(global::Danmu.Common.TEXT("发生错误:") + e.Message + global::Danmu.Common.TEXT("，将自动重新开始。"));
                    state = State.错误已经停止;
                    restartNow = true;
                }
            }
        }


        //心跳包
        void SendBeatheart()
        {
            // Builds one frame in the same layout getData parses: bytes 0,0,0 and then the payload
            // length in the fourth byte, followed by the ASCII JSON with the room id.
            String heartstr = global::Danmu.Common.TEXT("{\"ver\":1,\"os\":5,\"pid\":10003,\"rid\":\"") + room.RoomID + global::Danmu.Common.TEXT("\",\"timestamp\":338}");
            byte[] dataOri = System.Text.Encoding.ASCII.GetBytes(heartstr);
            byte[] data = new byte[dataOri.Length + 4];
            data[0] = 0;data[1] = 0;data[2] = 0;data[3] = (byte)dataOri.Length;
            dataOri.CopyTo(data, 4);

            stream.Write(data, 0, data.Length);
        }


        /// <summary>
        /// Packs three 4-byte values at offsets 0, 4 and 8 into the 12-byte input of
        /// IOControlCode.KeepAliveValues; offsets 0 and 4 both receive keepaliveTime and offset 8
        /// receives keepaliveInterval.
        /// </summary>
        public static void SetTcpKeepAlive(Socket socket, uint keepaliveTime, uint keepaliveInterval)
        {
            uint dummy = 0; //lenth = 4
            byte[] inOptionValues = new byte[System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 3]; // size = lenth * 3 = 12

            BitConverter.GetBytes(keepaliveTime).CopyTo(inOptionValues, 0);
            BitConverter.GetBytes(keepaliveTime).CopyTo(inOptionValues, Marshal.SizeOf(dummy));
            BitConverter.GetBytes(keepaliveInterval).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);

            socket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
        }


        /// <summary>
        /// Outer loop makes one connection attempt per pass while isStop is clear and autoRestart
        /// is set, and each failure sleeps 5 s before the next pass. The inner loop watches a live
        /// connection and breaks back to the outer loop when restartNow is set. An exception
        /// escaping both loops marks an error; on exit the client is closed and the state returns
        /// to 未开始.
        /// </summary>
        private void main()
        {
            try
            {
                while (!isStop && autoRestart)
                {
                    state = State.连接中;
                    report(global::Danmu.Common.TEXT("开始连接..."));
                    try
                    {
                        // The room id and gift table are reloaded on every reconnect; a failure
                        // here is reported but the attempt continues with whatever id is set.
                        room.RoomID = GetRoomID(room.RoomName);
                        initGift();
                    }
                    catch (Exception)
                    {
                        error("无法获得房间礼物信息，请检查");
                    }
                    try
                    {
                        String address = String.Format(global::Danmu.Common.TEXT("http://www.quanmin.tv/site/route?rand=0.{0}&roomId={1}"),
                            global::Danmu.Common.GetTimeStamp(),room.RoomID);
                        // The route endpoint returns raw bytes; replies of 10 bytes or fewer are
                        // treated as no server being available.
                        byte[] ipAndPort = global::Danmu.Common.HttpGetConnectToServerByByte(address);
                        if (ipAndPort.Length <= 10)
                        {
                            error("无法获得弹幕服务器地址，请检查");
                            state = State.错误已经停止;
                            report("发生错误,5秒后重连");
                            Thread.Sleep(5000);
                            continue;
                        }
                        // Every nonzero byte except the last two is XORed with 172 and zero bytes
                        // stay zero; the IP is then read from bytes 3, 7, 11 and 15.
                        for (int i=0; i < ipAndPort.Length-2; i++){
                            if (ipAndPort[i] >0)
                            {
                                ipAndPort[i] = (byte)(ipAndPort[i] ^ 172);
                            }
                        }
                        String ip = String.Format(global::Danmu.Common.TEXT("{0}.{1}.{2}.{3}"),
                            ipAndPort[3], ipAndPort[7], ipAndPort[11], ipAndPort[15]);
                        // The last two bytes form a big-endian number that is XORed with 172 as a
                        // whole: bytes 0x1F and 0x90 give 8080, and 8080 XOR 172 gives 7996.
                        int port = ipAndPort[ipAndPort.Length - 2] * 16*16 + ipAndPort[ipAndPort.Length - 1];
                        port = port ^ 172;
                        //连接应该很多次，故对于只刷新一次的先读出来
                        infoRefreshTime = 0L;
                        refreshRoomInfo();

                        // Connects synchronously; an unreachable server throws into the catch
                        // below, which waits 5 s and retries.
                        client = new TcpClient(ip, port);
                        IPEndPoint serverinfo = (IPEndPoint)client.Client.RemoteEndPoint;

                        stream = client.GetStream();
                        stream.ReadTimeout = 1000 * 60;
                        if (stream != null && state != State.停止中 && stream.CanRead)
                        {
                            // Starts the read chain; every later read is issued from ReciveBack.
                            stream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReciveBack), null);
                        }
                        if (stream != null)
                        {
                            report(global::Danmu.Common.TEXT("连接成功"));
                        }
                        else
                        {
                            error(global::Danmu.Common.TEXT("******当前主播不在线或连接失败******"));
                            state = State.错误已经停止;
                            report("发生错误,5秒后重连");
                            Thread.Sleep(5000);
                            continue;
                        }
                        // Reset so the silence check measures from this connection rather than
                        // from the previous one.
                        lastReadTime = global::Danmu.Common.GetTimeStamp();
                        connectFinish();
                    }
                    catch (Exception e)
                    {
                        report("发生错误,5秒后重连:" + e.Message);
                        Thread.Sleep(5000);
                        continue;
                    }
                    try
                    {
                        // The heartbeat is sent once per connection; if writing fails the client
                        // is closed and the outer loop retries after 5 s.
                        SendBeatheart();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            client.Close();
                        }
                        catch
                        {
                        }
                        Log(e.Message);
                        error(global::Danmu.Common.TEXT("连接中断，5秒后将重试"));
                        Thread.Sleep(5000);
                        continue;
                    }
                    while (!isStop)
                    {
                        try
                        {
                            // restartNow is cleared after the socket is closed and before break,
                            // so the next connection does not tear itself down at once.
                            if (restartNow == true)
                            {
                                try
                                {
                                    //远程链接中断，这里主动断开
                                    stream.Close();
                                    client.Close();
                                    state = State.未开始;
                                }
                                catch
                                {
                                }
                                report(global::Danmu.Common.TEXT("重新连接中..."));
                                Thread.Sleep(1000);
                                restartNow = false;
                                break;
                            }
                            // Only sets restartNow; the teardown happens at the top of the next
                            // pass.
                            if (!global::Danmu.Common.IsOnline(client))
                            {
                                report(global::Danmu.Common.TEXT("TCP断开..."));
                                restartNow = true;
                            }

                            // Sleeps in 50 ms slices so stop is noticed quickly; a sleepTime of
                            // 1000 gives 20 slices.
                            for (int i = 0; i < sleepTime && !isStop; i += 50)
                            {
                                Thread.Sleep(50);
                            }
                            // lastReadTime is zeroed along with the restart, so the check fires
                            // again on the next pass if the reconnect is slow.
                            if (global::Danmu.Common.GetTimeStamp() - lastReadTime >3*60)
                            {
                                report(global::Danmu.Common.TEXT("3分钟没有消息，自动重连.. (防止直播间掉线等)"));
                                lastReadTime = 0;
                                autoRestart = true;
                                restartNow = true;
                            }
                            // Per-pass work while connected: the base class's checkit, then the
                            // throttled room-info refresh.
                            checkit();
                            refreshRoomInfo();
                        }
                        catch (Exception e)
                        {
                            Log(e.Message);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                error(global::Danmu.Common.TEXT("发生错误:") + e.Message + global::Danmu.Common.TEXT("。请重试，如需帮助可加群求助"));
                state = State.错误已经停止;
            }

            // disconnect runs only when the loops ended in an error state.
            if (state == State.错误已经停止)
            {
                disconnect();
            }
            if (client != null)
            {
                client.Close();
            }

            state = State.未开始;
        }


        /// <summary>
        /// Validates the stored cookies for url by asking the site for user.myInfo; success needs a
        /// non-empty cookie string, a non-empty reply and a data.nick field, which becomes
        /// SenderName. Any parse or lookup failure is logged and returns false.
        /// </summary>
        override public bool CheckCookie(String url)
        {
            String cookies = global::Danmu.Common.GetCookies(url);
            if (String.IsNullOrEmpty(cookies))
            {
                return false;
            }

            try
            {
                String hostUrl = global::Danmu.Common.TEXT("http://www.quanmin.tv/api/v1?p=5&rid=-1&rcat=-1&uid=-1&refer=profile");
                String result = global::Danmu.Common.HttpPostForQuanming(hostUrl, global::Danmu.Common.TEXT("{\"m\":\"user.myInfo\",\"p\":{}}"), cookies);
                if (String.IsNullOrEmpty(result))
                {
                    return false;
                }
                JObject jsonObj = null;
                jsonObj = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(result);
                SenderName = jsonObj[global::Danmu.Common.TEXT("data")][global::Danmu.Common.TEXT("nick")].ToString();
            }
            catch (Exception e)
            {
                Log(e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Cuts the message to SendMaxLength characters (a 30-character message keeps its first
        /// 20), converts it with GetUnicode and posts it as a type 0 barrage for this room. A reply
        /// without "code":200 is read for error.text[0] and reported; if that cannot be read a
        /// generic failure is reported. Both cases return false, as does any exception.
        /// </summary>
        override public Boolean Send(String url, String message)
        {
            try
            {
                if (message.Length > SendMaxLength)
                {
                    message = message.Substring(0, SendMaxLength);
                }
                message = global::Danmu.Common.GetUnicode(message);
                
                String cookies = global::Danmu.Common.GetCookies(url);

                String sendUrl = global::Danmu.Common.TEXT("http://www.quanmin.tv/barrage/sendBarrage");
                String data = String.Format(global::Danmu.Common.TEXT("{{\"p\":{{\"type\":0,\"room\":{0},\"text\":\"{1}\"}}}}"),
                    room.RoomID, message);

                String result = global::Danmu.Common.HttpPostForQuanming(sendUrl, data, cookies);
                // Success is judged by a substring match on the raw reply rather than by parsing
                // it.
                if (result.IndexOf("\"code\":200") == -1)
                {
                    try
                    {
                        JObject jsonObj = null;
                        jsonObj = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(result);
                        String ermsg = jsonObj[global::Danmu.Common.TEXT("error")][global::Danmu.Common.TEXT("text")][0].ToString();
                        error(global::Danmu.Common.TEXT("发言失败:") + ermsg);
                        return false;
                    }
                    catch (Exception e)
                    {
                        global::Danmu.Common.Log(e);
                        error(global::Danmu.Common.TEXT("发言发送失败。"));
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
                return false;
            }
            return true;
        }
        #endregion
        #endregion
    }
}
