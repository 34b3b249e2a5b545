/*
 * Connects to a Douyu live room and turns its chat, gift and room-entry traffic into items queued
 * for the shared Base pipeline. start launches main on a new thread, and main repeats while not
 * stopped and while autoRestart is set: it loads gifts, scrapes the room page for the numeric room
 * ID and an encoded server config, and, when isNeedSend is set, logs in a second user connection.
 * It then opens the chat connection, sends loginreq and joingroup, and hands reading to the
 * ReciveBackForDanmu callback chain. Each outgoing message is framed by generateDouyuPackage, and
 * each incoming chunk is split and decoded by analyseDanmu through Sttdecode, which enqueues items
 * into danmus under a lock and calls dowork. The isStop and restartNow flags, the four stream and
 * client fields and room are shared by the worker thread, the read callback and stop.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Net;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net.Sockets;
using WebSocketSharp;
using System.Net.NetworkInformation;
using Newtonsoft.Json;	
using Newtonsoft.Json.Linq;
using System.Windows.Forms;	
using Danmu;
namespace Platforms
{
    /// <summary>
    /// Fields such as room, platform, danmus, state, restartNow and isNeedSend are not declared
    /// here and come from Base; this class fills them from Douyu's web pages and its two TCP
    /// connections.
    /// </summary>
    public class Douyu : Base
    {
        /// <summary>
        /// Chat-server connection opened in main; it is closed by stop, by the restart branch of
        /// main's inner loop, or at the end of main.
        /// </summary>
        TcpClient danmuClient;
        /// <summary>
        /// Remote end of the user connection, assigned in main right after userClient connects.
        /// </summary>
        IPEndPoint userIpendpoint;
        /// <summary>
        /// Second connection to the ip and port from server_config; it is opened only when
        /// isNeedSend is set, so it can be null.
        /// </summary>
        TcpClient userClient;
        /// <summary>
        /// Used by SendBeatheart and main only when isNeedSend is set; reads on it block for at
        /// most the 25000 ms ReceiveTimeout set in main.
        /// </summary>
        NetworkStream userStream;
        /// <summary>
        /// Set to false by start before the worker thread runs and to true by stop; main's loops
        /// and ReciveBackForDanmu check it to end work.
        /// </summary>
        bool isStop;
        /// <summary>
        /// Stream of danmuClient; ReciveBackForDanmu tests it for null and CanRead before every
        /// read, because stop can close it from another thread.
        /// </summary>
        NetworkStream danmuStream;
        bool isMassMode = true;
        byte[] buffer = new byte[8192];
        /// <summary>
        /// Maps emote codes to display names; filled in initPlatForm and read by GetFace.
        /// </summary>
        Hashtable faces = new Hashtable();

        /// <summary>
        /// Target of every asynchronous read; each completed read is decoded and parsed on its own,
        /// so a read holds at most 8192 bytes of messages.
        /// </summary>
        byte[] bufferForDanmu = new byte[8192];
        int SendMaxLength = 40;
        /// <summary>
        /// Reset to an empty string at the top of each connection attempt and sent in the qrl
        /// request on the user connection.
        /// </summary>
        string rid = "";
        /// <summary>
        /// Chat group joined after login; main sets it to "-9999" before the joingroup request.
        /// </summary>
        string gid = "";
        /// <summary>
        /// Reset to empty on each attempt; the loginreq and reqog requests and the nickname choice
        /// in main use it.
        /// </summary>
        string userName = "";
        /// <summary>
        /// Time of the last room-info refresh; main resets it to 0 on each attempt, so the first
        /// refreshRoomInfo call after connecting refreshes at once.
        /// </summary>
        long infoRefreshTime = 0;

        /// <summary>
        /// 构造函数
        /// </summary>
        public Douyu()
            : base()
        {
            // refreshRoomInfo compares this against the difference of two Common.GetTimeStamp
            // values, so it is counted in that function's units.
            refreshTime = 60;
            defaultShowGradeDanmu = 1;
            defaultShowGradeGift = 1;
        }
        public Douyu(String roomName)
            : base()
        {
            refreshTime = 60;
            // The given name passes through GetRoomID before it is stored, and initGift, main and
            // refreshRoomInfo all build their URLs from this stored value.
            room.RoomName = GetRoomID(roomName);
            defaultShowGradeDanmu = 1;
            defaultShowGradeGift = 1;
        }

        public override string PlatFormBaseURL
        {
            get
            {
                // Base address of the site, returned through Common.TEXT like the other literals
                // in this class.
                return Common.TEXT("http://www.douyu.com/");
            }
        }

        protected override string urlCheck
        {
            get
            {
                // Pattern for recognizing room addresses; the path segment after the host is
                // optional and limited to letters and digits.
                return Common.TEXT("douyutv.com/([a-zA-Z0-9]+)?");
            }
        }

        /// <summary>
        /// /获取礼物列表
        /// </summary>
        /// <returns>获取是否成功。true 成功,false 失败</returns>
        public override bool initGift()
        {
            // Both gift URLs need the room name, so without one nothing is fetched, the hard-coded
            // gifts are not added and the method reports failure.
            if (string.IsNullOrEmpty(room.RoomName))
            {
                return false;
            }
            // The two sources sit in separate try blocks so that a failure in the first (network,
            // JSON shape, a missing key) still lets the second add gifts; a parse error ends only
            // the rest of that one list.
            try
            {   
                //开放API获取礼物列表
                String url = Common.TEXT("http://open.douyucdn.cn/api/RoomApi/room/") + room.RoomName;
                String s = Common.HttpGetConnectToServerForDouyu(url);
                JObject jsonObj = (JObject)JsonConvert.DeserializeObject(s);
                // Expects data.gift to be an array; a null or differently shaped value throws, and
                // the catch below only logs it.
                JArray giftList = (JArray)jsonObj[Common.TEXT("data")][Common.TEXT("gift")];
                foreach (JToken jt in giftList)
                {
                    String id = ((JObject)jt)[Common.TEXT("id")].ToString();
                    String name = ((JObject)jt)[Common.TEXT("name")].ToString();
                    // The pc field is parsed as a double with the current culture; a missing field
                    // throws on ToString and abandons the remaining entries of this list.
                    double cost = double.Parse(((JObject)jt)[Common.TEXT("pc")].ToString());
                    bool isFree = ((JObject)jt)[Common.TEXT("type")].ToString() == Common.TEXT("1");                    
                    // isGiftExist keeps an id from being added twice, so when both sources list
                    // the same id the open API's entry stays.
                    if (!platform.isGiftExist(id))
                    {
                        platform.gifts.Add(new PlatformGift(id, name, cost, isFree));
                    }
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
            }
            try
            {
                //网页端预加载礼物列表
                String url = Common.TEXT("http://www.douyu.com/project/getgift?room_id=") + room.RoomName;
                String s = Common.HttpGetConnectToServerForDouyu(url);
                JObject jsonObj = (JObject)JsonConvert.DeserializeObject(s);
                JArray giftList = (JArray)jsonObj[Common.TEXT("giftList")];
                foreach (JToken jt in giftList)
                {
                    String id = ((JObject)jt)[Common.TEXT("id")].ToString();
                    String name = ((JObject)jt)[Common.TEXT("name")].ToString();
                    // Prices from this source are scaled below: a paid gift with price 600 is
                    // stored as 6, while free gifts keep their raw price.
                    double cost = double.Parse(((JObject)jt)[Common.TEXT("price")].ToString());
                    // Here a unit of "1" marks a free gift, where the open API above used its type
                    // field for the same flag.
                    bool isFree = ((JObject)jt)[Common.TEXT("unit")].ToString() == Common.TEXT("1");                    
                    if (!isFree)
                    {
                        cost = cost / 100;
                    }
                    if (!platform.isGiftExist(id))
                    {
                        platform.gifts.Add(new PlatformGift(id, name, cost, isFree));
                    }
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
            }
            #region 写死补充部分
            //添加鱼丸包
            if (!platform.isGiftExist(Common.TEXT("100鱼丸")))
            {
                platform.gifts.Add(new PlatformGift(Common.TEXT("191"), Common.TEXT("100鱼丸"), 100, isFree: true));
            }
            //添加基本礼物，写死
            if (!platform.isGiftExist(Common.TEXT("弱鸡")))
            {
                platform.gifts.Add(new PlatformGift(Common.TEXT("193"), Common.TEXT("弱鸡"), 0.2, isFree: false));
            }
            if (!platform.isGiftExist(Common.TEXT("赞")))
            {
                platform.gifts.Add(new PlatformGift(Common.TEXT("192"), Common.TEXT("赞"), 0.1, isFree: false));
            }
            if (!platform.isGiftExist(Common.TEXT("666")))
            {
                platform.gifts.Add(new PlatformGift(Common.TEXT("194"), Common.TEXT("666"), 6, isFree: false));
            }
            if (!platform.isGiftExist(Common.TEXT("飞机")))
            {
                platform.gifts.Add(new PlatformGift(Common.TEXT("195"), Common.TEXT("飞机"), 100, isFree: false));
            }
            if (!platform.isGiftExist(Common.TEXT("火箭")))
            {
                platform.gifts.Add(new PlatformGift(Common.TEXT("59"), Common.TEXT("火箭"), 500, isFree: false));
            }
            #endregion
            // Runs after every source has been tried; the method returns true even when both API
            // requests failed and only the fixed gifts were added.
            base.initGift();
            return true;
        }
        /// <summary>
        /// Shortens a weight total into grams, kilograms or tonnes; obj must be a boxed double,
        /// otherwise the cast throws.
        /// </summary>
        public override string getGiftTotalShort(object obj)
        {
            var result = "";
            double value = (double)obj;
            // Values of one million or more become tonnes with at most two decimals: 1234567
            // becomes 1.23 and prints "1.23t", and 2500000 becomes "2.50", loses one trailing zero
            // and prints "2.5t".
            if (value >= 1000000)
            {
                string tmp = String.Format(Common.TEXT("{0:f}"), Math.Round(1.0 * value / 1000000, 2, MidpointRounding.AwayFromZero));
                // A whole number such as "3.00" loses its decimals entirely; otherwise a single
                // trailing zero is cut, so "2.50" becomes "2.5" while "2.55" is left alone.
                if (tmp.EndsWith(Common.TEXT(".00")))
                {
                    tmp = tmp.Replace(Common.TEXT(".00"), Common.TEXT(""));
                }
                else if (tmp.EndsWith(Common.TEXT("0")) && tmp.Length > 0)
                {
                    tmp = tmp.Substring(0, tmp.Length - 1);
                }

                result = tmp + Common.TEXT("t");
            }
            else if (value >= 1000)
            {
                string tmp = String.Format(Common.TEXT("{0:f}"), Math.Round(1.0 * value / 1000, 2, MidpointRounding.AwayFromZero));
                if (tmp.EndsWith(Common.TEXT(".00")))
                {
                    tmp = tmp.Replace(Common.TEXT(".00"), Common.TEXT(""));
                }
                else if (tmp.EndsWith(Common.TEXT("0")) && tmp.Length > 0)
                {
                    tmp = tmp.Substring(0, tmp.Length - 1);
                }
                result = tmp + Common.TEXT("kg");
            }
            else
            {
                // Below 1000 the value is truncated, not rounded, to an int, so 999.9 prints
                // "999g".
                result = String.Format(Common.TEXT("{0:d}g"), (int)value);
            }
            return result;
        }

        /// <summary>
        /// Sets the gift units, adds the three tiered gifts and rebuilds the emote table;
        /// base.initPlatForm runs first so these settings are applied after the base ones.
        /// </summary>
        protected override bool initPlatForm()
        {
            base.initPlatForm();
            platform.DefaultGiftUnit = Common.TEXT("体重");//设置默认单位
            platform.freeGiftUnit = Common.TEXT("鱼丸");
            platform.payGiftUnit = Common.TEXT("鱼翅");
            // These gifts use the same string as id and name; analyseDanmu passes exactly these
            // strings as gift ids for bc_buy_deserve messages with lev 1 to 3.
            platform.gifts.Add(new PlatformGift(Common.TEXT("初级酬勤"), Common.TEXT("初级酬勤"), 15, isFree: false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("中级酬勤"), Common.TEXT("中级酬勤"), 30, isFree: false));
            platform.gifts.Add(new PlatformGift(Common.TEXT("高级酬勤"), "高级酬勤", 50, isFree: false));

            // Hashtable.Add throws on a key that is already present, so the table is cleared
            // first; without this a second call of initPlatForm would throw on the first Add.
            faces.Clear();
            faces.Add(Common.TEXT("dy101"), Common.TEXT("666"));
            faces.Add(Common.TEXT("dy102"), Common.TEXT("发呆"));
            faces.Add(Common.TEXT("dy103"), Common.TEXT("拜拜"));
            faces.Add(Common.TEXT("dy104"), Common.TEXT("晕"));
            faces.Add(Common.TEXT("dy105"), Common.TEXT("弱"));
            faces.Add(Common.TEXT("dy106"), Common.TEXT("傲慢"));
            faces.Add(Common.TEXT("dy107"), Common.TEXT("开心"));
            faces.Add(Common.TEXT("dy108"), Common.TEXT("奋斗"));
            faces.Add(Common.TEXT("dy109"), Common.TEXT("很酷"));
            faces.Add(Common.TEXT("dy110"), Common.TEXT("流泪"));
            faces.Add(Common.TEXT("dy111"), Common.TEXT("鄙视"));
            faces.Add(Common.TEXT("dy112"), Common.TEXT("得意"));
            faces.Add(Common.TEXT("dy113"), Common.TEXT("抠鼻"));
            faces.Add(Common.TEXT("dy114"), Common.TEXT("亲亲"));
            faces.Add(Common.TEXT("dy115"), Common.TEXT("偷笑"));
            faces.Add(Common.TEXT("dy116"), Common.TEXT("口罩"));
            faces.Add(Common.TEXT("dy117"), Common.TEXT("委屈"));
            faces.Add(Common.TEXT("dy118"), Common.TEXT("难过"));
            faces.Add(Common.TEXT("dy119"), Common.TEXT("吐血"));
            faces.Add(Common.TEXT("dy120"), Common.TEXT("大怒"));
            faces.Add(Common.TEXT("dy121"), Common.TEXT("赞"));
            faces.Add(Common.TEXT("dy122"), Common.TEXT("睡觉"));
            faces.Add(Common.TEXT("dy123"), Common.TEXT("骷髅"));
            faces.Add(Common.TEXT("dy124"), Common.TEXT("调皮"));
            faces.Add(Common.TEXT("dy125"), Common.TEXT("惊讶"));
            faces.Add(Common.TEXT("dy126"), Common.TEXT("撇嘴"));
            faces.Add(Common.TEXT("dy127"), Common.TEXT("拥抱"));
            faces.Add(Common.TEXT("dy128"), Common.TEXT("背锅"));
            faces.Add(Common.TEXT("dy129"), Common.TEXT("闭嘴"));
            faces.Add(Common.TEXT("dy130"), Common.TEXT("吃药"));
            faces.Add(Common.TEXT("dy131"), Common.TEXT("可怜"));
            faces.Add(Common.TEXT("dy132"), Common.TEXT("呕吐"));
            faces.Add(Common.TEXT("dy133"), Common.TEXT("敲打"));
            faces.Add(Common.TEXT("dy134"), Common.TEXT("心碎"));
            faces.Add(Common.TEXT("dy135"), Common.TEXT("嘘"));
            faces.Add(Common.TEXT("dy136"), Common.TEXT("中箭"));
            faces.Add(Common.TEXT("dy137"), Common.TEXT("抓狂"));

            // A second group of codes; several of them share a display name with other codes, for
            // example dy005, fil and dyhc all map to the same text.
            faces.Add(Common.TEXT("dy001"), Common.TEXT("流汗"));
            faces.Add(Common.TEXT("dy002"), Common.TEXT("丢药"));
            faces.Add(Common.TEXT("dy003"), Common.TEXT("白眼"));
            faces.Add(Common.TEXT("dy004"), Common.TEXT("火箭"));
            faces.Add(Common.TEXT("dy005"), Common.TEXT("色"));
            faces.Add(Common.TEXT("dy006"), Common.TEXT("点蜡"));
            faces.Add(Common.TEXT("dy007"), Common.TEXT("抽烟"));
            faces.Add(Common.TEXT("dy008"), Common.TEXT("可爱"));
            faces.Add(Common.TEXT("dy009"), Common.TEXT("炸弹"));
            faces.Add(Common.TEXT("dy010"), Common.TEXT("吃丸子"));
            faces.Add(Common.TEXT("dy011"), Common.TEXT("害怕"));
            faces.Add(Common.TEXT("dy012"), Common.TEXT("疑问"));
            faces.Add(Common.TEXT("dy013"), Common.TEXT("阴险"));
            faces.Add(Common.TEXT("dy014"), Common.TEXT("害羞"));
            faces.Add(Common.TEXT("dy015"), Common.TEXT("笑哭"));
            faces.Add(Common.TEXT("dy016"), Common.TEXT("猪头"));
            faces.Add(Common.TEXT("dy017"), Common.TEXT("困"));
            faces.Add(Common.TEXT("good"), Common.TEXT("鼓掌"));
            faces.Add(Common.TEXT("kiss"), Common.TEXT("亲亲"));
            faces.Add(Common.TEXT("drop"), Common.TEXT("流汗"));
            faces.Add(Common.TEXT("fil"), Common.TEXT("色"));
            faces.Add(Common.TEXT("grief"), Common.TEXT("流泪"));
            faces.Add(Common.TEXT("badluck"), Common.TEXT("倒霉"));
            faces.Add(Common.TEXT("indecent"), Common.TEXT("抠鼻"));
            faces.Add(Common.TEXT("laugh"), Common.TEXT("偷笑"));
            faces.Add(Common.TEXT("lovely"), Common.TEXT("可怜"));
            faces.Add(Common.TEXT("rage"), Common.TEXT("发怒"));
            faces.Add(Common.TEXT("scare"), Common.TEXT("惊吓"));
            faces.Add(Common.TEXT("sleep"), Common.TEXT("哈欠"));
            faces.Add(Common.TEXT("trick"), Common.TEXT("奸笑"));
            faces.Add(Common.TEXT("awesome"), Common.TEXT("强"));
            faces.Add(Common.TEXT("snicker"), Common.TEXT("坏笑"));
            faces.Add(Common.TEXT("doubt"), Common.TEXT("疑问"));
            faces.Add(Common.TEXT("guise"), Common.TEXT("得瑟"));
            faces.Add(Common.TEXT("sorry"), Common.TEXT("抱歉"));
            faces.Add(Common.TEXT("nosebleed"), Common.TEXT("流鼻血"));
            faces.Add(Common.TEXT("moving"), Common.TEXT("感动"));
            faces.Add(Common.TEXT("grimace"), Common.TEXT("扮鬼脸"));
            faces.Add(Common.TEXT("laughing"), Common.TEXT("大笑"));
            faces.Add(Common.TEXT("revel"), Common.TEXT("陶醉"));
            faces.Add(Common.TEXT("excited"), Common.TEXT("兴奋"));
            faces.Add(Common.TEXT("dizzy"), Common.TEXT("晕"));
            faces.Add(Common.TEXT("bye"), Common.TEXT("再见"));
            faces.Add(Common.TEXT("up"), Common.TEXT("上线"));
            faces.Add(Common.TEXT("a"), Common.TEXT("怕怕"));
            faces.Add(Common.TEXT("dzt"), Common.TEXT("得意"));
            faces.Add(Common.TEXT("js"), Common.TEXT("可爱"));
            faces.Add(Common.TEXT("kx"), Common.TEXT("笑哭"));
            faces.Add(Common.TEXT("uccu"), Common.TEXT("哼"));
            faces.Add(Common.TEXT("wy"), Common.TEXT("无语"));
            faces.Add(Common.TEXT("dyfn"), Common.TEXT("火箭"));
            faces.Add(Common.TEXT("dyw"), Common.TEXT("疑问"));
            faces.Add(Common.TEXT("dyhp"), Common.TEXT("点蜡"));
            faces.Add(Common.TEXT("dycy"), Common.TEXT("吃药"));
            faces.Add(Common.TEXT("dylb"), Common.TEXT("害羞"));
            faces.Add(Common.TEXT("dyjj"), Common.TEXT("抽烟"));
            faces.Add(Common.TEXT("dydoge"), Common.TEXT("撇嘴"));
            faces.Add(Common.TEXT("dylyl"), Common.TEXT("炸弹"));
            faces.Add(Common.TEXT("dyhc"), Common.TEXT("色"));
            faces.Add(Common.TEXT("dytk"), Common.TEXT("偷看"));
            faces.Add(Common.TEXT("dysyw"), Common.TEXT("吃丸子"));
            return true;
        }

        /// <summary>
        /// ct values "1" and "2" map to mobile; any other value, including the empty string
        /// analyseDanmu uses when ct is absent, maps to PC web. A null argument would throw in
        /// ToLower.
        /// </summary>
        protected override ClientPlatformType GetPlatform(string clientPlatformType)
        {
            switch (clientPlatformType.ToLower())
            {
                case "1": return ClientPlatformType.手机;
                case "2": return ClientPlatformType.手机;
                default: return ClientPlatformType.PCWeb;
            }
        }
        /// <summary>
        /// Reads the pg field: values "2" and "5" give super admin and every other value gives 其他,
        /// which the chatmessage branch then turns into a viewer.
        /// </summary>
        protected RoleType GetRoleIsAdmin(string role)
        {
            switch (role.ToLower())
            {
                case "2": return RoleType.超管;
                case "5": return RoleType.超管;
                default: return RoleType.其他;
            }
        }
        /// <summary>
        /// Reads the rg field; "2", "3" and unknown values all give 其他, which in the chatmessage
        /// branch sends the decision on to GetRoleIsAdmin.
        /// </summary>
        protected override RoleType GetRole(string role)
        {
            switch (role.ToLower())
            {
                case "1": return RoleType.观众;
                case "2": return RoleType.其他;
                case "3": return RoleType.其他;
                case "4": return RoleType.房管;
                case "5": return RoleType.主播;
                default: return RoleType.其他;
            }
        }
        /// <summary>
        /// Replaces each [emot:code] tag with [:name] from faces; for example "hi[emot:dy101]"
        /// becomes "hi[:666]".
        /// </summary>
        protected override string GetFace(string msg)
        {
            string tmp = msg;
            string maybeFlag = Common.TEXT("[emot:");
            try
            {
                int times = 0;
                // Each pass takes the first tag and Replace rewrites every copy of it, so each
                // pass removes at least one distinct code; the counter caps the loop at 100 passes
                // for messages with very many tags.
                while (msg.IndexOf(maybeFlag) >= 0)
                {
                    times++;
                    if (times > 100)
                    {
                        break;
                    }
                    // A tag with no closing bracket gives an empty code, which is not in faces, so
                    // that case returns the original text.
                    string face = getKeyValue(msg, Common.TEXT("[emot:"), Common.TEXT("]"));
                    if (faces.Contains(face))
                    {
                        string tmp2 = Common.TEXT("[:") + faces[face] + Common.TEXT("]");
                        msg = msg.Replace(maybeFlag + face + Common.TEXT("]"), tmp2);
                    }
                    else
                    {
                        // One unknown code makes the method return the untouched input, which also
                        // drops any replacements already made in earlier passes.
                        return tmp;
                    }
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
                return tmp;
            }
            return msg;
        }
        /// <summary>
        /// 开始连接
        /// </summary>
        /// <returns></returns>
        public override bool start()
        {
            base.start();
            // Cleared before the thread starts so that main's loop condition does not see the
            // value left by a previous stop.
            isStop = false;
            report(Common.TEXT("开始连接..."));
            Thread t = new Thread(main);
            t.Start();
            return true;
        }
        /// <summary>
        /// 结束连接
        /// </summary>
        public override bool stop()
        {
            report(Common.TEXT("连接结束。"));
            base.stop();
            isStop = true;
            try
            {
                if (danmuStream != null)
                {
                    danmuStream.Close();
                }
                if (danmuClient != null)
                {
                    danmuClient.Close();
                }
                if (userStream != null)
                {
                    userStream.Close();
                }
                if (userClient != null)
                {
                    userClient.Close();
                }
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// Parses one received text chunk that may hold several messages; the first message is
        /// handled here and the rest are passed to a recursive call. With haveViews set, it only
        /// reads the online-viewer count from a heartbeat reply.
        /// </summary>
        bool analyseDanmu(string oris, bool haveViews)
        {
            try
            {
                if (isDebug)
                {
                    Log(oris);
                }
                string sub = oris;
                // Any bytes before the first "type@=" (for example the binary length header that
                // GetString leaves in the text) are skipped.
                int start = sub.IndexOf(Common.TEXT("type@="));
                if (start < 0)
                {
                    return false;
                }
                if (sub.Length == 0)
                {
                    return false;
                }
                // Dropping one character past the match start keeps the next search from finding
                // the same "type@=" again; the missing "t" is put back below. For
                // "..type@=chatmsg/..type@=dgb/.." sub becomes the chatmsg message and sub2 the
                // text from the dgb message on.
                sub = sub.Substring(start + 1);
                int start2 = sub.IndexOf(Common.TEXT("type@="));
                string sub2 = "";
                if (start2 >= 0)
                {
                    sub2 = sub.Substring(start2);
                    sub = Common.TEXT("t") + sub.Substring(0, start2);
                }
                else
                {
                    sub = Common.TEXT("t") + sub;
                }
                // Sttdecode splits the message into unescaped key/value pairs; only the first
                // value of a repeated key is kept.
                Hashtable ht = Sttdecode(sub);
                string type = ht.Contains(Common.TEXT("type")) ? ht[Common.TEXT("type")].ToString() : "";
                if (string.IsNullOrEmpty(type))
                {
                    return false;
                }
                bool haveDanmu = false;
                // Heartbeat replies from the user connection return inside this branch, so any
                // further messages in the same chunk are not parsed.
                if (haveViews == true)
                {
                    switch (type)
                    {
                        case "keeplive":
                            {
                                // "-1" marks a missing uc field, so the viewer count and
                                // refreshinfo are only touched when the reply carries a count.
                                string uc = ht.Contains(Common.TEXT("uc")) ? ht[Common.TEXT("uc")].ToString() : Common.TEXT("-1");
                                if (uc != Common.TEXT("-1"))
                                {
                                    long.TryParse(uc, out room.OnlineView);
                                    refreshinfo();
                                }
                                return true;
                            }
                        default:
                            break;
                    }
                    return true;
                }
                else
                {
                    switch (type)
                    {
                        case "keeplive":
                            {
                                break;
                            }
                        // Tiered reward purchase: lev 1, 2 and 3 map to the three gifts registered
                        // in initPlatForm, and any other level to an unrecognized-gift id.
                        case "bc_buy_deserve":
                            {
                                String hits = ht.Contains("hits") ? ht["hits"].ToString() : "1";
                                String lv = ht.Contains("lev") ? ht["lev"].ToString() : "";
                                string userName2 = "";
                                // The nested sui value was unescaped by Sttdecode, so its inner
                                // "/" and "@=" separators are back and it can be decoded again as
                                // a message; without sui the nick is cut from the still escaped
                                // raw text between "Snick@A=" and "@Srg".
                                if (ht.Contains("sui"))
                                {
                                    Hashtable ht2 = Sttdecode(ht["sui"].ToString());
                                    if (ht2.Contains("nick"))
                                    {
                                        userName2 = ht2["nick"].ToString();
                                    }
                                }
                                else
                                {
                                    userName2 = getKeyValue(sub, Common.TEXT("Snick@A="), Common.TEXT("@Srg")).Trim();
                                }

                                // A hit count is kept only when Common.getIntFromString gives a
                                // positive number, otherwise -1 is passed; an absent hits field
                                // defaults to "1".
                                int hitsInt = (Common.getIntFromString(hits) > 0 ? Common.getIntFromString(hits) : -1);

                                string giftId = "";
                                switch (lv)
                                {
                                    case "1": giftId = Common.TEXT("初级酬勤"); break;
                                    case "2": giftId = Common.TEXT("中级酬勤"); break;
                                    case "3": giftId = Common.TEXT("高级酬勤"); break;
                                    default: giftId = Common.TEXT("未识别礼物"); break;
                                }
                                int count = 1;
                                GiftItem gift = new GiftItem(sub, userName2, giftId, count, hitsInt, platform);
                                gift.userGrade = ht.Contains("level") ? ht["level"].ToString() : Common.TEXT("0");
                                gift.userGradeShow = string.Format(Common.TEXT("[LV{0}]"), gift.userGrade);
                                // danmus is shared with the rest of the pipeline and the async
                                // read thread, so enqueueing and the following dowork call happen
                                // under its lock, as in every branch below.
                                lock (danmus)
                                {
                                    danmus.Enqueue(gift);
                                    dowork();
                                }
                                haveDanmu = true;
                                break;
                            }
                        // Chat message: the role starts as viewer, pg "2" or "5" makes it super
                        // admin, then rg "4" (room admin) or "5" (anchor) overrides it, so pg=5
                        // with rg=4 ends as room admin.
                        case "chatmsg":
                            {
                                string txt = ht.Contains(Common.TEXT("txt")) ? ht[Common.TEXT("txt")].ToString() : "";
                                string id = ht.Contains(Common.TEXT("uid")) ? ht[Common.TEXT("uid")].ToString() : "";
                                string nickname = ht.Contains(Common.TEXT("nn")) ? ht[Common.TEXT("nn")].ToString() : "";
                                string ct = ht.Contains(Common.TEXT("ct")) ? ht[Common.TEXT("ct")].ToString() : "";
                                string rg = ht.Contains(Common.TEXT("rg")) ? ht[Common.TEXT("rg")].ToString() : "";
                                string pg = ht.Contains(Common.TEXT("pg")) ? ht[Common.TEXT("pg")].ToString() : "";
                                RoleType role = RoleType.观众;
                                if (pg == Common.TEXT("2") || pg == Common.TEXT("5"))
                                {
                                    role = RoleType.超管;
                                }
                                if (rg == Common.TEXT("4"))
                                {
                                    role = RoleType.房管;
                                }
                                if (rg == Common.TEXT("5"))
                                {
                                    role = RoleType.主播;
                                }
                                DanmuItem danmu = new DanmuItem(sub, nickname, id, GetPlatform(ct), role, GetFace(txt));
                                // The level defaults to "0" and is shown as, for example,
                                // "[LV12]"; the text goes through GetFace so emote tags are turned
                                // into names.
                                danmu.userGrade = ht.Contains("level") ? ht["level"].ToString() : Common.TEXT("0");
                                danmu.userGradeShow = string.Format(Common.TEXT("[LV{0}]"), danmu.userGrade);
                                lock (danmus)
                                {
                                    danmus.Enqueue(danmu);
                                    dowork();
                                }
                                haveDanmu = true;
                                break;
                            }
                        // Older chat format: rg and pg are first cut from the escaped raw text and
                        // replaced by the values in the nested sui record when it has them.
                        case "chatmessage":
                            {
                                string content = ht.Contains(Common.TEXT("content")) ? ht[Common.TEXT("content")].ToString() : "";
                                string sender = ht.Contains(Common.TEXT("sender")) ? ht[Common.TEXT("sender")].ToString() : "";
                                string snick = ht.Contains(Common.TEXT("snick")) ? ht[Common.TEXT("snick")].ToString() : "";
                                string ct = ht.Contains(Common.TEXT("ct")) ? ht[Common.TEXT("ct")].ToString() : "";
                                string rg = getKeyValue(sub, Common.TEXT("Srg@A="), Common.TEXT("@Spg")).Trim();
                                string pg = getKeyValue(sub, Common.TEXT("Spg@A="), Common.TEXT("@Sstrength")).Trim();
                                if (ht.Contains(Common.TEXT("sui")))
                                {
                                    Hashtable sui = Sttdecode(ht[Common.TEXT("sui")].ToString());
                                    if (sui.Contains(Common.TEXT("rg")))
                                    {
                                        rg = sui[Common.TEXT("rg")].ToString();
                                    }
                                    if (sui.Contains(Common.TEXT("pg")))
                                    {
                                        pg = sui[Common.TEXT("pg")].ToString();
                                    }
                                }
                                // Role fallback chain: rg "1" gives a viewer directly, rg "2" with
                                // pg "5" falls through to GetRoleIsAdmin and gives super admin,
                                // and anything still unmapped becomes a viewer.
                                RoleType role = GetRole(rg);
                                if (role == RoleType.其他)
                                {
                                    role = GetRoleIsAdmin(pg);
                                }
                                if (role == RoleType.其他)
                                {
                                    role = RoleType.观众;
                                }
                                // An empty content queues nothing, yet haveDanmu is still set to
                                // true below.
                                if (!string.IsNullOrEmpty(content))
                                {
                                    DanmuItem danmu = new DanmuItem(sub, snick, sender, GetPlatform(ct), role, GetFace(content));
                                    lock (danmus)
                                    {
                                        danmus.Enqueue(danmu);
                                        dowork();
                                    }
                                }
                                haveDanmu = true;
                                break;
                            }
                        // Gift message where the sender is read from src_ncnm; a missing hits
                        // field gives "" and therefore -1 hits. The gfid value is handed to
                        // GiftItem with platform as the gift identifier.
                        case "dgn":
                            {
                                string userName2 = ht.Contains(Common.TEXT("src_ncnm")) ? ht[Common.TEXT("src_ncnm")].ToString() : "";
                                string giftName = ht.Contains(Common.TEXT("gfid")) ? ht[Common.TEXT("gfid")].ToString() : "";
                                string hits = ht.Contains(Common.TEXT("hits")) ? ht[Common.TEXT("hits")].ToString() : "";
                                int hitsInt = Common.getIntFromString(hits) > 0 ? Common.getIntFromString(hits) : -1;
                                int count = 1;
                                GiftItem gift = new GiftItem(sub, userName2, giftName, count, hitsInt, platform);
                                lock (danmus)
                                {
                                    danmus.Enqueue(gift);
                                    dowork();
                                }
                                haveDanmu = true;
                                break;
                            }
                        // Gift message where the sender is read from nn; here a missing hits field
                        // defaults to "1" and the user level is attached as in chatmsg.
                        case "dgb":
                            {
                                string userName2 = ht.Contains(Common.TEXT("nn")) ? ht[Common.TEXT("nn")].ToString() : "";
                                string giftName = ht.Contains(Common.TEXT("gfid")) ? ht[Common.TEXT("gfid")].ToString() : "";
                                string hits = ht.Contains(Common.TEXT("hits")) ? ht[Common.TEXT("hits")].ToString() : "1";
                                int hitsInt = Common.getIntFromString(hits) > 0 ? Common.getIntFromString(hits) : -1;
                                int count = 1;
                                GiftItem gift = new GiftItem(sub, userName2, giftName, count, hitsInt, platform);
                                gift.userGrade = ht.Contains("level") ? ht["level"].ToString() : Common.TEXT("0");
                                gift.userGradeShow = string.Format(Common.TEXT("[LV{0}]"), gift.userGrade);
                                lock (danmus)
                                {
                                    danmus.Enqueue(gift);
                                    dowork();
                                }
                                haveDanmu = true;
                                break;
                            }
                        case "onlinegift":
                            {
                                break;
                            }
                        // Room-entry message; the client type is fixed to PC web and the ct
                        // argument is empty.
                        case "uenter":
                            {
                                #region 进入房间
                                string id = ht.Contains(Common.TEXT("uid")) ? ht[Common.TEXT("uid")].ToString() : "";
                                string nickname = ht.Contains(Common.TEXT("nn")) ? ht[Common.TEXT("nn")].ToString() : "";
                                string lv = ht.Contains(Common.TEXT("level")) ? ht[Common.TEXT("level")].ToString() : "";
                                int iLv = -1;
                                // int.TryParse writes 0 to iLv when lv is empty or not a number,
                                // so the initial -1 is replaced by 0 in that case.
                                int.TryParse(lv, out iLv);
                                string ct = "";
                                JoinRoomItem jri = new JoinRoomItem(sub, nickname, ct, "", id, iLv, "", ClientPlatformType.PCWeb);

                                lock (danmus)
                                {

                                    danmus.Enqueue(jri);
                                    dowork();
                                }
                                haveDanmu = true;
                                break;
                                #endregion
                            }
                        default:
                            break;
                    }
                }
                // The remaining messages are parsed after this one; the recursive call is written
                // first in the OR so that it runs even when this message already set haveDanmu.
                if (!string.IsNullOrEmpty(sub2))
                {
                    haveDanmu = analyseDanmu(sub2, haveViews: false) || haveDanmu;
                }
                return haveDanmu;
            }
            catch (Exception e)
            {
                // An exception drops this message and every message after it in the chunk, because
                // the recursion has not run yet.
                Log(e.Message);
                return false;
            }
        }
        bool requrieSendTcp()
        {
            return false;
        }
        /// <summary>
        /// Reads the digits between "/uc@=" and the next "/": "/uc@=1234/x" sets OnlineView to
        /// 1234; text that does not parse sets it to 0, since long.TryParse writes 0 on failure.
        /// </summary>
        void GetLiveNumber(string s)
        {
            int start = s.IndexOf(Common.TEXT("/uc@="));

            if (start >= 0)
            {
                s = s.Substring(start + 5);

                if (s.IndexOf(Common.TEXT("/")) > 0)
                {
                    s = s.Substring(0, s.IndexOf(Common.TEXT("/")));
                }
                long.TryParse(s, out room.OnlineView);
            }
        }

        /// <summary>
        /// Cuts the fan count and the weight total out of a raw reply by their surrounding markers;
        /// a missing marker leaves the field unchanged, while a present but unparsable value
        /// becomes 0.
        /// </summary>
        void GetFansAndGift(string s)
        {
            string txtFans = getKeyValue(s, Common.TEXT("fans_count@="), Common.TEXT("/fl@=")).Trim();
            if (!string.IsNullOrEmpty(txtFans))
            {
                long.TryParse(txtFans, out room.Fans);
            }
            string txtWeight = getKeyValue(s, Common.TEXT("weight@="), Common.TEXT("/exp@")).Trim();
            if (!string.IsNullOrEmpty(txtWeight))
            {
                double.TryParse(txtWeight, out room.GiftTotal);
            }
        }

        /// <summary>
        /// Completion callback for BeginRead; each call parses one chunk and starts the next read,
        /// forming the receive chain that main starts once per connection.
        /// </summary>
        void ReciveBackForDanmu(IAsyncResult ar)
        {
            try
            {
                // stop may have closed or cleared the stream while this read was pending, so these
                // checks return before EndRead is called.
                if (isStop)
                {
                    return;
                }
                if (danmuStream == null)
                {
                    return;
                }
                if (!danmuStream.CanRead)
                {
                    return;
                }
                int length = danmuStream.EndRead(ar);
                // Zero bytes means the server closed the connection; restartNow makes main's inner
                // loop close everything and reconnect.
                if (length == 0)
                {
                    restartNow = true;
                    return;
                }

                string s = GetString(bufferForDanmu, length);
                analyseDanmu(s, false);

                // The next read is started only while state is not 未开始; main sets that state at
                // its end, which stops the chain.
                if (danmuStream != null && state != State.未开始 && danmuStream.CanRead)
                {
                    if (danmuStream == null || !danmuStream.CanRead)
                    {
                        return;
                    }
                    danmuStream.BeginRead(bufferForDanmu, 0, bufferForDanmu.Length, ReciveBackForDanmu, null);
                }
            }
            catch (ObjectDisposedException e)
            {
                Log(e.Message);
            }
            catch (Exception e)
            {
                // Exceptions whose message mentions IAsyncResult are ignored; any other error sets
                // the error state and asks main to reconnect.
                if (!string.IsNullOrEmpty(e.Message) && e.Message.IndexOf(Common.TEXT("IAsyncResult")) == -1)
                {
                    error(Common.TEXT("发生错误:") + e.Message + Common.TEXT("，将自动重新开始。"));
                    state = State.错误已经停止;
                    restartNow = true;
                }
            }
        }
        /// <summary>
        /// Sends a keeplive on the chat connection with k = md5(tick + "&amp;0"); for tick 1500
        /// that is md5("1500&amp;0"). Exceptions are left to the caller, which main uses to detect
        /// a broken connection.
        /// </summary>
        void SendBeatheart()
        {
            long newtm = Common.GetTimeStamp2();
            string str = String.Format(Common.TEXT("type@=keeplive/tick@={0}/vbw@=0/k@={1}/"), newtm, Common.md5(newtm + Common.TEXT("&0")));
            byte[] danmuPkt = generateDouyuPackage(str);
            danmuStream.Write(danmuPkt, 0, danmuPkt.Length);
            // On the user connection a second keeplive is sent and its reply read, blocking for up
            // to the 25000 ms receive timeout; the reply is parsed as a heartbeat only if it
            // contains "uc".
            if (isNeedSend)
            {
                byte[] userBuffer = new byte[2048];
                long view = 0;
                long newtmwh = Common.GetTimeStamp();
                string str2 = String.Format(Common.TEXT("type@=keeplive/tick@={0}/vbw@={1}/k@={2}/"), newtmwh, view, Common.md5(newtmwh.ToString() + Common.TEXT("&") + view));
                byte[] userPkt = generateDouyuPackage(str2);
                userStream.Write(userPkt, 0, userPkt.Length);
                int userSize = userStream.Read(userBuffer, 0, userBuffer.Length);
                string s = GetString(userBuffer, userSize);
                if (s.IndexOf("uc") >= 0)
                {
                    analyseDanmu(s, true);
                }
            }
        }
        /// <summary>
        /// Worker thread body: each outer pass is one full connection attempt, and a break out of
        /// the inner loop leads to a new attempt while isStop is false and autoRestart is true.
        /// </summary>
        void main()
        {
            try
            {
                #region 网页
                while (!isStop && autoRestart)
                {
                    // Per-connection state is cleared so that values from a failed attempt do not
                    // leak into the next one.
                    rid = "";
                    gid = "";
                    userName = "";
                    infoRefreshTime = 0;
                    initGift();
                    string rn = room.RoomName;
                    string url = "http://www.douyu.com/" + rn;
                    string roomInfo = Common.HttpGetConnectToServerForDouyu(url);
                    if (string.IsNullOrEmpty(roomInfo))
                    {
                        report("Error 1101: 服务器获取房间信息失败");
                        state = State.错误已经停止;
                        break;
                    }
                    if (roomInfo.IndexOf("您观看的房间已被关闭，请选择其他直播进行观看哦") >= 0)
                    {
                        report("Error 1301: 此房间已被关闭，请检查。");
                        state = State.错误已经停止;
                        break;
                    }
                    // The numeric room id is taken from the first "room_id":digits, in the page;
                    // the room name used in the URL may differ from it.
                    Regex myReg = new Regex(@"""room_id"":([0-9]+),");
                    Match m = myReg.Match(roomInfo);
                    if (!m.Success)
                    {
                        report("Error 1102: 服务器获取房间信息失败");
                        state = State.错误已经停止;
                        break;
                    }
                    room.RoomID = m.Groups[1].Value;
                    string botTop = "$ROOM.args = ";
                    string topFlag = "};";
                    // The room arguments start after one of two markers, and the object is cut at
                    // the first "};" with the closing brace put back so that it parses as JSON.
                    int bot = roomInfo.IndexOf(botTop);
                    if (bot < 0)
                    {
                        botTop = "var room_args =";
                        bot = roomInfo.IndexOf(botTop);
                        if (bot < 0)
                        {
                            report("Error 1103: 服务器获取房间信息失败");
                            state = State.错误已经停止;
                            break;
                        }
                    }
                    roomInfo = roomInfo.Substring(bot).Replace(botTop, "");
                    int to = roomInfo.IndexOf(topFlag);
                    if (to < 0)
                    {
                        report("Error 1104: 服务器获取房间信息失败");
                        state = State.错误已经停止;
                        break;
                    }
                    Random random = new Random();
                    string ip = "";
                    string port = "";
                    try
                    {
                        roomInfo = roomInfo.Substring(0, to) + Common.TEXT("}");
                        JObject jRoomInfo = null;
                        jRoomInfo =
                        (JObject)JsonConvert.DeserializeObject(roomInfo);
                        // server_config holds a URL-encoded JSON string; it is decoded with
                        // Encoding.Default and the first ip and port pair is taken with a regex
                        // rather than parsed as JSON.
                        JValue jRoomConfig = (JValue)jRoomInfo[Common.TEXT("server_config")];
                        string roomConfig = jRoomConfig.ToString();

                        //*******************提取需要的信息

                        //解码
                        roomConfig = System.Web.HttpUtility.UrlDecode(roomConfig, Encoding.Default);
                        Regex serverInfoReg = new Regex(@"""ip"":""([0-9.]+)"",""port"":""([0-9]+)""");
                        Match serverInfoMatch = serverInfoReg.Match(roomConfig);
                        if (!serverInfoMatch.Success)
                        {
                            // break leaves the outer while loop from inside the try, so no retry
                            // follows this failure.
                            Log("Error 1105: 服务器获取房间信息失败");
                            state = State.错误已经停止;
                            break;
                        }

                        ip = serverInfoMatch.Groups[1].Value;
                        port = serverInfoMatch.Groups[2].Value;
                        // The device id is a new GUID without dashes in upper case, 32 hex
                        // characters, and a new one is made on each connection attempt.
                        Guid devIdGuid = Guid.NewGuid();
                        var devID = devIdGuid.ToString().Replace(Common.TEXT("-"), "").ToUpper();
                        var getTimeStamp = Common.GetTimeStamp();

                        // vk is the md5 of the timestamp, a fixed text and the device id, in that
                        // order, and is sent with loginreq.
                        var vk = Common.md5(getTimeStamp.ToString() + "YOUR_VK_SALT" + (devID));
                        var ver = "20150929";
                        string password = "";
                        // The user connection is opened only when isNeedSend is set; its replies
                        // supply the fan count, the weight total and the online-viewer count.
                        if (isNeedSend)
                        {
                            userClient = new TcpClient(ip, int.Parse(port));
                            userIpendpoint = userClient.Client.RemoteEndPoint as IPEndPoint;
                            userClient.ReceiveTimeout = 25000;
                            userStream = userClient.GetStream();
                            string str =
                                String.Format(Common.TEXT("type@=loginreq/username@={5}/ct@=0/password@={6}/roomid@={0}/devid@={1}/rt@={2}/vk@={3}/ver@={4}/"), room.RoomID, devID, getTimeStamp, vk, ver, userName, password);
                            byte[] ab = generateDouyuPackage(str);
                            userStream.Write(ab, 0, ab.Length);
                            byte[] userBuffer = new byte[2048];
                            int userSize = userStream.Read(userBuffer, 0, userBuffer.Length);
                            string ss = String.Empty;
                            ss = Encoding.Default.GetString(userBuffer, 0, userSize);
                            ss = ss.Substring(9);
                            long newtm = Common.GetTimeStamp();
                            string str2 = String.Format(Common.TEXT("type@=qrl/rid@={0}/"), rid);
                            byte[] pk1 = generateDouyuPackage(str2);
                            string str4 = String.Format(Common.TEXT("type@=reqog/uid@={0}/"), userName);
                            byte[] pk3 = generateDouyuPackage(str4);
                            string str7 = String.Format(Common.TEXT("type@=keeplive/tick@={0}/vbw@=0/k@={1}/"), newtm, Common.md5(newtm + Common.TEXT("&0")));
                            byte[] pk6 = generateDouyuPackage(str7);
                            // The three requests are concatenated and written at once, and a
                            // single Read of up to 2048 bytes takes the reply from which fans and
                            // weight are read.
                            byte[] pks = new byte[pk1.Length + pk3.Length + pk6.Length];
                            pk1.CopyTo(pks, 0);//名称、房管
                            pk3.CopyTo(pks, pk1.Length);//管理员
                            pk6.CopyTo(pks, pk1.Length + pk3.Length);//心跳
                            userStream.Write(pks, 0, pks.Length);
                            byte[] userBuffer2 = new byte[2048];
                            int userSize2 = userStream.Read(userBuffer2, 0, userBuffer2.Length);
                            string ss2 = String.Empty;
                            ss2 = GetString(userBuffer2, userSize2);
                            GetFansAndGift(ss2);

                            long view = 0;
                            long newtmwh = Common.GetTimeStamp();
                            string str8 = String.Format(Common.TEXT("type@=keeplive/tick@={0}/vbw@={1}/k@={2}/"), newtmwh, view, Common.md5(newtmwh.ToString() + Common.TEXT("&") + view));
                            byte[] pk8 = generateDouyuPackage(str8);
                            userStream.Write(pk8, 0, pk8.Length);
                            // The same buffer is reused; this reply is parsed in heartbeat mode,
                            // which only updates the online-viewer count.
                            int userSize8 = userStream.Read(userBuffer2, 0, userBuffer2.Length);
                            ss2 = GetString(userBuffer2, userSize8);
                            analyseDanmu(ss2, true);
                        }
                    }
                    catch (Exception e)
                    {
                        error(Common.TEXT("发生错误:") + e.Message);
                    }
                    //开启正常弹幕接收
                    //连接端口号随机为8601或8602，加入判断
                    string danmuip = Common.TEXT("danmu.douyutv.com");
                    string danmuport = "";
                    string serverPort = "8601";
                    string backupServerPort = "8602";
                    long beatheart = 0;
                    ////依次尝试连接三个端口
                    try
                    {
                        // Ports 8601 and then 8602 on the fixed host are tried first; only when
                        // both fail is the ip and port from server_config used.
                        danmuport = serverPort;
                        danmuClient = new TcpClient(danmuip, int.Parse(danmuport));
                        IPEndPoint mIpendpoint = danmuClient.Client.RemoteEndPoint as IPEndPoint;
                        danmuStream = danmuClient.GetStream();
                        if (danmuStream != null)
                        {
                            report(Common.TEXT("连接弹幕服务器成功"));
                        }
                        else
                        {
                            Log("******当前主播不在线或连接弹幕服务器失败******");
                        }
                    }
                    catch (Exception)
                    {
                        try
                        {
                            danmuport = backupServerPort;
                            danmuClient = new TcpClient(danmuip, int.Parse(danmuport));
                            IPEndPoint mIpendpoint = danmuClient.Client.RemoteEndPoint as IPEndPoint;
                            danmuStream = danmuClient.GetStream();
                            if (danmuStream != null)
                            {
                                report(Common.TEXT("连接弹幕服务器成功"));
                            }
                            else
                            {
                                Log("******当前主播不在线或连接弹幕服务器失败******");
                            }
                        }
                        catch (Exception)
                        {
                            try
                            {
                                danmuip = ip;
                                danmuport = port;
                                danmuClient = new TcpClient(danmuip, int.Parse(danmuport));
                                IPEndPoint mIpendpoint = danmuClient.Client.RemoteEndPoint as IPEndPoint;
                                danmuStream = danmuClient.GetStream();
                                if (danmuStream != null)
                                {
                                    report(Common.TEXT("连接弹幕服务器成功"));
                                }
                                else
                                {
                                    Log("******当前主播不在线或连接弹幕服务器失败******");
                                }
                            }
                            catch (Exception e)
                            {
                                error(Common.TEXT("连接中断，5秒后将重试") + e.Message);
                                Thread.Sleep(5000);
                                // continue starts a new outer pass, which reloads gifts and room
                                // data before connecting again.
                                continue;
                            }
                        }
                    }
                    //发送登录和查询弹幕通道请求
                    //发送弹幕通道加入组消息
                    //发送消息,接收弹幕消息
                    try
                    {
                        // A visitor name is made from the timestamp digits after the sixth and two
                        // random digits, and replaced by userName when that is set.
                        string userNickname = Common.TEXT("visitor") + Common.GetTimeStamp().ToString().Substring(6) + random.Next(10, 99);
                        if (!string.IsNullOrEmpty(userName))
                        {
                            userNickname = userName;
                        }
                        if (string.IsNullOrEmpty(userNickname))
                        {
                            userNickname = "visitor22136459";
                        }
                        // Login on the chat connection needs only the numeric room id; joingroup
                        // must follow so that the server starts sending the room's messages.
                        String danmustr = String.Format(Common.TEXT("type@=loginreq/roomid@={0}/"), room.RoomID);
                        byte[] danmuPkt = generateDouyuPackage(danmustr);
                        danmuStream.Write(danmuPkt, 0, danmuPkt.Length);
                        gid = "-9999";
                        //主弹幕组-9999，每500个弹幕分配一个组，组号从1开始分配,组名可以和组ID重名
                        string danmuString3 = String.Format(Common.TEXT("type@=joingroup/rid@={0}/gid@={1}/"), room.RoomID, gid);
                        byte[] danmuPkt3 = generateDouyuPackage(danmuString3);
                        danmuStream.Write(danmuPkt3, 0, danmuPkt3.Length);
                        beatheart = Common.GetTimeStamp();
                        // An error in the first heartbeat is ignored so that the first reply can
                        // still be read and the receive chain started.
                        try
                        {
                            SendBeatheart();
                        }
                        catch (Exception)
                        {
                        }
                        byte[] danmuBuffer = new byte[4096];
                        // The first reply is read synchronously, before BeginRead hands every
                        // later read to ReciveBackForDanmu.
                        int danmuSize = danmuStream.Read(danmuBuffer, 0, danmuBuffer.Length);
                        string s = GetString(danmuBuffer, danmuSize);
                        analyseDanmu(s, false);
                        //接收弹幕消息
                        refreshRoomInfo();
                        danmuStream.BeginRead(bufferForDanmu, 0, bufferForDanmu.Length, ReciveBackForDanmu, null);
                    }
                    catch (Exception e)
                    {
                        Log(e.Message);
                    }
                    // Called even when login or the first read failed, since the exceptions above
                    // are only logged.
                    connectFinish();
                    //线程沉睡等待重启
                    while (!isStop)
                    {
                        // Set by the read callback on a closed or failed connection; everything is
                        // closed, the loop waits 3 seconds and breaks out to reconnect. Exceptions
                        // from closing, for example when the user connection was never opened, are
                        // ignored.
                        if (restartNow)
                        {
                            try
                            {
                                danmuStream.Close();
                                danmuClient.Close();
                                userStream.Close();
                                userClient.Close();
                            }
                            catch (Exception)
                            {
                            }
                            report(Common.TEXT("重新连接中..."));
                            Thread.Sleep(3000);
                            restartNow = false;
                            break;
                        }
                        try
                        {
                            // A heartbeat goes out once more than 30 GetTimeStamp units have
                            // passed; a failed heartbeat closes both clients, waits 5 seconds and
                            // leaves the inner loop to reconnect.
                            if (Common.GetTimeStamp() - beatheart > 30)
                            {
                                beatheart = Common.GetTimeStamp();
                                SendBeatheart();
                            }
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                danmuClient.Close();
                                userClient.Close();
                            }
                            catch (Exception)
                            {
                            }
                            Log(e.Message);
                            error(Common.TEXT("连接中断，5秒后将重试") + e.Message);
                            Thread.Sleep(5000);
                            break;
                        }
                        // The wait is split into 50 ms steps so that a stop call ends the wait
                        // within about 50 ms instead of a full sleepTime.
                        for (int i = 0; i < sleepTime && !isStop; i += 50)
                            Thread.Sleep(50);
                        checkit();
                        refreshRoomInfo();
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                error(Common.TEXT("发生错误:") + e.Message + Common.TEXT("。请重试，如需帮助可加群求助"));
                state = State.错误已经停止;
            }
            // After an error the base disconnect is used; otherwise the connections are closed
            // here, and exceptions from null or already closed objects are ignored.
            if (state == State.错误已经停止)
            {
                disconnect();
            }
            else
            {
                try
                {
                    danmuStream.Close();
                    danmuClient.Close();
                    userStream.Close();
                    userClient.Close();
                }
                catch (Exception)
                {
                }
            }
            // Set last; ReciveBackForDanmu checks this state and starts no further reads once it
            // is 未开始.
            state = State.未开始;
        }

        /// <summary>
        /// Refreshes fans and the weight total at most once per refreshTime and only when
        /// isNeedRefreshRoominfo is set; main calls it after connecting and on every pass of its
        /// wait loop.
        /// </summary>
        void refreshRoomInfo()
        {
            if (!isNeedRefreshRoominfo)
            {
                return;
            }
            long now = Common.GetTimeStamp();
            if (now - infoRefreshTime >= refreshTime)
            {
                try
                {
                    //更新房间信息
                    string url = "http://open.douyucdn.cn/api/RoomApi/room/" + room.RoomName;
                    string s = Common.HttpGetConnectToServer(url);
                    JObject jsonObj = (JObject)JsonConvert.DeserializeObject(s);
                    int fans = int.Parse(jsonObj[Common.TEXT("data")][Common.TEXT("fans_num")].ToString());
                    room.Fans = fans;
                    // owner_weight is a text with a unit, converted back into grams: "12.5kg"
                    // becomes 12500, "3.2t" becomes 3200000 and "800g" stays 800.
                    string ownerWeight = jsonObj[Common.TEXT("data")][Common.TEXT("owner_weight")].ToString();
                    int total = 1;
                    if (ownerWeight.IndexOf(Common.TEXT("kg")) >= 0)
                    {
                        total = 1000;
                    }
                    if (ownerWeight.IndexOf("t") >= 0)
                    {
                        total = 1000000;
                    }
                    ownerWeight = ownerWeight.Replace(Common.TEXT("kg"), "").Replace("t", "").Replace("g", "").Trim();
                    double giftTotal = 0;
                    // When the number does not parse, the previous GiftTotal is kept.
                    if (double.TryParse(ownerWeight, out giftTotal))
                    {
                        giftTotal = giftTotal * total;
                        room.GiftTotal = giftTotal;
                    }
                }
                catch (Exception e)
                {
                    Log(e.Message);
                }
                // The time is updated even after a failed request, so a failure waits a full
                // interval before the next try.
                base.refreshRoom();
                infoRefreshTime = now;
            }
        }
        /// <summary>
        /// 检查是否设置了弹幕发射Cookies
        /// </summary>
        /// <param name="url">目标网址</param>
        /// <returns>是否设置了弹幕发射Cookies</returns>
        public override bool CheckCookie(string url)
        {
            try
            {
                string strcookie = Common.GetCookies(url);
                if (string.IsNullOrEmpty(strcookie))//cookie不存在
                {
                    return false;
                }
                // The nickname is the text after acf_nickname= up to the next ";", so the cookie
                // entry must be followed by a semicolon to match.
                Regex myReg = new Regex(@"acf_nickname=(.+?);");
                Match m = myReg.Match(strcookie);
                // Groups always contains group 0, so this test passes even without a match;
                // Groups[1].Value is then empty, SenderName becomes empty and the method returns
                // false.
                if (m.Groups.Count > 0)
                {
                    SenderName = m.Groups[1].Value;
                }
                if (string.IsNullOrEmpty(SenderName))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Zero bytes, such as the terminator and zero bytes in the length header, are overwritten
        /// with spaces in the caller's buffer before UTF-8 decoding; non-zero header bytes stay in
        /// the text and are skipped by analyseDanmu's search for "type@=".
        /// </summary>
        private string GetString(byte[] datas, int len)
        {
            for (int i = 0; i < len; i++)
            {
                if (datas[i] == 0)
                {
                    datas[i] = 32;
                }
            }
            return Encoding.UTF8.GetString(datas, 0, len).Trim();
        }
        /// <summary>
        /// 发送弹幕
        /// </summary>
        /// <param name="url">目标网址</param>
        /// <param name="message">弹幕消息</param>
        /// <param name="cd">下次可发送弹幕的毫秒时间值</param>
        /// <returns>是否发送成功</returns>
        public override bool Send(string url, string message, out int cd)
        {
            // Nothing is sent; the method returns false with cd set to 0.
            cd = 0;
            return false;
        }
        /// <summary>
        /// 发送弹幕
        /// </summary>
        /// <param name="url">目标网址</param>
        /// <param name="message">弹幕消息</param>
        /// <returns>发送成功与否。true 成功;false 失败 </returns>
        public override bool Send(string url, string message)
        {
            // Forwards to the three-argument overload, so it returns false as well.
            return Send(url, message, out cd);
        }
        #region 数据包格式
        /// <summary>
        /// Frames one message: bytes 0 to 3 and 4 to 7 hold length = body + 9, bytes 8 to 11 the
        /// fixed header, then the UTF-8 body and a final zero byte. For the 25-byte body
        /// "type@=loginreq/roomid@=1/", length is 34, the array has 38 bytes and the body fills
        /// bytes 12 to 36.
        /// </summary>
        public static byte[] generateDouyuPackage(String packet1PeerCoreContent)
        {
            byte[] packetHeader = new byte[] { 0xb1, 0x02, 0x00, 0x00 };//自定义协议TCP包最前面的4位 消息值 + 2位版本 + 2位密钥

            byte[] packet1PeerCoreBytes = Encoding.UTF8.GetBytes(packet1PeerCoreContent);
            int length = packet1PeerCoreBytes.Length + 9;

            // BitConverter uses the machine's byte order, so on a little-endian machine 34 is
            // written as 22 00 00 00.
            byte[] tmpLengthBytes = BitConverter.GetBytes(length);//数据包总长度的4位(尾巴多了一个0的结束符，头部的4位数据包实际数据长度好像没发挥作用)
            byte[] lengthBytes = new byte[4];

            if (tmpLengthBytes.Length == 1)
            {
                lengthBytes[0] = tmpLengthBytes[0];
            }
            else if (tmpLengthBytes.Length == 2)
            {
                lengthBytes[0] = tmpLengthBytes[0];
                lengthBytes[1] = tmpLengthBytes[1];
            }
            else if (tmpLengthBytes.Length == 3)
            {
                lengthBytes[0] = tmpLengthBytes[0];
                lengthBytes[1] = tmpLengthBytes[1];
                lengthBytes[2] = tmpLengthBytes[2];
            }
            else
            {
                lengthBytes[0] = tmpLengthBytes[0];
                lengthBytes[1] = tmpLengthBytes[1];
                lengthBytes[2] = tmpLengthBytes[2];
                lengthBytes[3] = tmpLengthBytes[3];
            }
            //见过一次反例：lengthBytes[0]和lengthBytes[3]都发挥了作用

            byte[] newPacketGeneratedBytes = new byte[4 + length];
            lengthBytes.CopyTo(newPacketGeneratedBytes, 0);//拷贝包总长度的4字节，传输层没影响
            lengthBytes.CopyTo(newPacketGeneratedBytes, 4);//重复拷贝包总长度的4字节，传输层有影响
            packetHeader.CopyTo(newPacketGeneratedBytes, 8);//拷贝消息类型值+版本+密钥的4字节,头部固定依次b1 02 00 00
            packet1PeerCoreBytes.CopyTo(newPacketGeneratedBytes, 12);//正文
            // The array is zero-filled when created, so this only makes the terminator explicit;
            // the body ends one byte before it.
            newPacketGeneratedBytes[4 + length - 1] = 0x00;//结尾的终结符

            return newPacketGeneratedBytes;
        }


        string deFilterStr(string str)
        {
            if (str == null)
                return null;
            return str.Trim().Replace(Common.TEXT("@A"), Common.TEXT("@")).Replace(Common.TEXT("@S"), Common.TEXT("/"));
        }
        string filterStr(string str)
        {
            if (str == null)
                return null;
            return str.Trim().Replace(Common.TEXT("@"), Common.TEXT("@A")).Replace(Common.TEXT("/"), Common.TEXT("@S"));
        }
        /// <summary>
        /// Decodes one message: "type@=chatmsg/nn@=ab/txt@=hi/" becomes type=chatmsg, nn=ab,
        /// txt=hi. An empty input returns null instead of an empty table.
        /// </summary>
        Hashtable Sttdecode(string f)
        {
            if (f == "")
                return null;
            Hashtable ht = new Hashtable();
            // Splitting on "/" before unescaping keeps a nested value such as sui, whose inner
            // separators are still written as "@S", inside one segment.
            string[] keyvals = f.Split('/');
            foreach (string keyval in keyvals)
                if (keyval.IndexOf("@=") != -1)
                {
                    // RemoveEmptyEntries drops an empty value, so a pair like "nn@=/" has one part
                    // and is skipped; when a value contains "@=" again, only the part up to it is
                    // kept.
                    string[] s = keyval.Split(new string[] { "@=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (s.Length >= 2)
                    {
                        string s0 = de_filter_str(s[0]);
                        string s1 = de_filter_str(s[1]);
                        // The first value of a key wins; later duplicates are ignored rather than
                        // letting Hashtable.Add throw.
                        if (!ht.Contains(s0))
                        {
                            ht.Add(s0, s1);
                        }
                    }
                }
            return ht;
        }
        /// <summary>
        /// Same unescaping as deFilterStr without trimming; an empty string is returned as it is.
        /// </summary>
        string de_filter_str(string b)
        {
            if (b != "")
                b = b.Replace("@A", "@").Replace("@S", "/");
            return b;
        }

        /// <summary>
        /// Returns the text between the first startFlag and the first endFlag after it, for example
        /// "dy101" from "a[emot:dy101]b" with "[emot:" and "]"; if either flag is missing the
        /// result is empty.
        /// </summary>
        string getKeyValue(string s, string startFlag, string endFlag)
        {
            string v = "";
            int flag = s.IndexOf(startFlag);
            if (flag < 0)
                return "";
            v = s.Substring(flag + startFlag.Length);
            int flag2 = v.IndexOf(endFlag);
            if (flag2 < 0)
                return "";
            v = v.Substring(0, flag2);
            return v;
        }
        #endregion
    }
}
