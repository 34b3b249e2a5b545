/*
 * Connects to a live room's chat service, decodes its packets into danmu and gift items and queues
 * them for the base class. start runs main on its own thread. main resolves the room number to a
 * channel id and a login token over HTTP, talks to a gate server that names a connector server,
 * then logs in to that connector and starts asynchronous reads. ReciveBack appends each read to
 * the shared received list, cuts off the complete packets measured by completeLength and hands
 * their text to analyseDanmu, which parses one JSON object at a time. Meanwhile main loops: it
 * sends heartbeats, refreshes room statistics and reconnects from scratch whenever the read path
 * sets restartNow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Danmu;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
namespace Platforms
{
    public class Huomao : Base
    {
        #region 私有变量
        /// <summary>
        /// Set by stop; main's loops and the top of ReciveBack check it, so no new read is chained
        /// and no new connection attempt begins once it is true.
        /// </summary>
        bool isStop = false;
        /// <summary>
        /// Compared with each chat message's uid to mark the super-admin role; main replaces it
        /// only when the number scraped from the chat script parses as an int.
        /// </summary>
        string superIDString = "37333";
        /// <summary>
        /// main overwrites this with the text found after current_uid:' on the room page, when that
        /// marker is present.
        /// </summary>
        string uidForRoom = "826213";
        /// <summary>
        /// The connector connection opened in main; ReciveBack reads from it and SendBeatheart
        /// writes to it, so both depend on main having assigned it first.
        /// </summary>
        NetworkStream stream;
        TcpClient client;
        /// <summary>
        /// Stamped at the start of every read callback, before any checks.
        /// </summary>
        private long lastReadTime = 0;
        private long sendHeartTime = 0;                                    //上次发送心跳包的时间
        private long infoRefreshTime = 0;                                    //上次刷新贡献榜的时间
        private string token = string.Empty;
        private string hostid = string.Empty;
        private string userid = string.Empty;
        /// <summary>
        /// Counted from a literal of fifty '1' characters, so the value is 50.
        /// </summary>
        private int SendMaxLength = "11111111111111111111111111111111111111111111111111".Length;
        /// <summary>
        /// Keys are face codes as strings ("0" to "103"), and values are display names; it is
        /// filled by initPlatForm and read by GetFace.
        /// </summary>
        Hashtable faces = new Hashtable();

        /// <summary>
        /// Target of every BeginRead, so one callback delivers at most 4096 bytes; a longer packet
        /// is assembled across several callbacks in received.
        /// </summary>
        byte[] buffer = new byte[4096];
        /// <summary>
        /// Holds bytes across callbacks; a packet cut off at the end of a read stays at the tail
        /// until later reads complete it.
        /// </summary>
        List<byte> received = new List<byte>();                            //收到但还没有处理的数据
        #endregion

        #region 继承属性
        public Huomao()
        {
            this.cd = 4;
            this.defaultShowGradeGift = 0;
            this.defaultShowGradeDanmu = 20;//默认显示20级以上的弹幕
        }

        /// <summary>
        /// The raw input goes through GetRoomID into RoomName and is also kept in RoomID; main
        /// later overwrites RoomID with the channel id returned by the lookup API.
        /// </summary>
        public Huomao(string roomName)
        {
            this.cd = 4;
            this.defaultShowGradeGift = 0;
            this.defaultShowGradeDanmu = 20;//默认显示20级以上的弹幕
            this.room.RoomName = GetRoomID(roomName);
            this.room.RoomID = roomName;
        }
        public override string PlatFormBaseURL
        {
            get
            {
                return "http://www.huomaotv.cn/";
            }
        }
        /// <summary>
        /// Matches a room page address; the optional group captures the alphanumeric room name
        /// after live/.
        /// </summary>
        protected override string urlCheck
        {
            get
            {
                return "www.huomaotv.cn/live/([a-zA-Z0-9]+)?";
            }
        }
        /// <summary>
        /// obj must hold a boxed double, because the unboxing cast throws on null or on any other
        /// boxed type. Example: 123456 gives (123456/10000).ToString("0.00") = "12.35" plus 万,
        /// while 9999 is returned as "9999".
        /// </summary>
        public override string getGiftTotalShort(object obj)
        {
            double num = (double)obj;
            if (num >= 10000)
            {
                return (num / 10000).ToString("0.00") + "万";
            }
            return num.ToString();
        }
        /// <summary>
        /// Registers the gift units and the gift table, then rebuilds the face table; ids "0" and
        /// "2" are separate entries with the same name and value.
        /// </summary>
        protected override bool initPlatForm()
        {
            base.initPlatForm();
            platform.freeGiftUnit = "仙豆";
            platform.payGiftUnit = "猫币";
            platform.DefaultGiftUnit = "仙能";
            platform.gifts.Add(new PlatformGift("1", "仙豆", 1, true));
            platform.gifts.Add(new PlatformGift("2", "爱心", 1000, true));
            platform.gifts.Add(new PlatformGift("0", "爱心", 1000, true));
            platform.gifts.Add(new PlatformGift("3", "666", 0.6, false));
            platform.gifts.Add(new PlatformGift("4", "萌", 9.9, false));
            platform.gifts.Add(new PlatformGift("5", "猪队友", 23.3, false));
            platform.gifts.Add(new PlatformGift("6", "金条", 99, false));
            platform.gifts.Add(new PlatformGift("7", "天使之翼", 199, false));
            // Hashtable.Add throws on a duplicate key, so clearing first lets this method run more
            // than once.
            faces.Clear();
            faces.Add("0", "微笑");
            faces.Add("1", "憋嘴");
            faces.Add("2", "色");
            faces.Add("3", "发呆");
            faces.Add("4", "得意");
            faces.Add("5", "流泪");
            faces.Add("6", "害羞");
            faces.Add("7", "闭嘴");
            faces.Add("8", "睡");
            faces.Add("9", "大哭");
            faces.Add("10", "尴尬");
            faces.Add("11", "发怒");
            faces.Add("12", "调皮");
            faces.Add("13", "龇牙");
            faces.Add("14", "惊讶");
            faces.Add("15", "难过");
            faces.Add("16", "酷");
            faces.Add("17", "冷汗");
            faces.Add("18", "抓狂");
            faces.Add("19", "吐");
            faces.Add("20", "偷笑");
            faces.Add("21", "可爱");
            faces.Add("22", "白眼");
            faces.Add("23", "傲慢");
            faces.Add("24", "饥饿");
            faces.Add("25", "困");
            faces.Add("26", "惊恐");
            faces.Add("27", "流汗");
            faces.Add("28", "憨笑");
            faces.Add("29", "大兵");
            faces.Add("30", "奋斗");
            faces.Add("31", "咒骂");
            faces.Add("32", "疑问");
            faces.Add("33", "嘘");
            faces.Add("34", "晕");
            faces.Add("35", "折磨");
            faces.Add("36", "衰");
            faces.Add("37", "骷髅");
            faces.Add("38", "敲打");
            faces.Add("39", "再见");
            faces.Add("40", "擦汗");
            faces.Add("41", "抠鼻");
            faces.Add("42", "鼓掌");
            faces.Add("43", "糗大了");
            faces.Add("44", "坏笑");
            faces.Add("45", "左哼哼");
            faces.Add("46", "右哼哼");
            faces.Add("47", "哈欠");
            faces.Add("48", "鄙视");
            faces.Add("49", "委屈");
            faces.Add("50", "快哭了");
            faces.Add("51", "阴险");
            faces.Add("52", "亲亲");
            faces.Add("53", "吓");
            faces.Add("54", "可怜");
            faces.Add("55", "菜刀");
            faces.Add("56", "西瓜");
            faces.Add("57", "啤酒");
            faces.Add("58", "篮球");
            faces.Add("59", "乒乓球");
            faces.Add("60", "咖啡");
            faces.Add("61", "饭");
            faces.Add("62", "猪头");
            faces.Add("63", "玫瑰");
            faces.Add("64", "凋谢");
            faces.Add("65", "示爱");
            faces.Add("66", "心");
            faces.Add("67", "心碎");
            faces.Add("68", "蛋糕");
            faces.Add("69", "闪电");
            faces.Add("70", "炸弹");
            faces.Add("71", "刀");
            faces.Add("72", "足球");
            faces.Add("73", "瓢虫");
            faces.Add("74", "便便");
            faces.Add("75", "月亮");
            faces.Add("76", "太阳");
            faces.Add("77", "礼物");
            faces.Add("78", "抱抱");
            faces.Add("79", "强");
            faces.Add("80", "弱");
            faces.Add("81", "握手");
            faces.Add("82", "胜利");
            faces.Add("83", "抱拳");
            faces.Add("84", "勾引");
            faces.Add("85", "拳头");
            faces.Add("86", "差劲");
            faces.Add("87", "爱你");
            faces.Add("88", "NO");
            faces.Add("89", "OK");
            faces.Add("90", "爱情");
            faces.Add("91", "飞吻");
            faces.Add("92", "跳跳");
            faces.Add("93", "发抖");
            faces.Add("94", "怄火");
            faces.Add("95", "转圈");
            faces.Add("96", "磕头");
            faces.Add("97", "回头");
            faces.Add("98", "跳绳");
            faces.Add("99", "挥手");
            faces.Add("100", "激动");
            faces.Add("101", "街舞");
            faces.Add("102", "献吻");
            faces.Add("103", "左太极");
            return true;
        }

        /// <summary>
        /// Returns the text between the first startFlag and the first endFlag after it, or "" when
        /// either is missing. Example: ("a[f:12]b", "[f:", "]") finds "[f:" at 1, keeps "12]b",
        /// cuts at "]" and returns "12".
        /// </summary>
        string getKeyValue(string s, string startFlag, string endFlag)
        {
            string result = "";         //返回的字符串
            int startIndex;             //起始位置
            startIndex = s.IndexOf(startFlag);
            if (startIndex < 0)
            {
                return "";
            }
            result = s.Substring(startIndex + startFlag.Length);
            int endIndex = result.IndexOf(endFlag);
            if (endIndex < 0)
            {
                return "";
            }
            result = result.Substring(0, endIndex);
            return result;
        }

        /// <summary>
        /// Each pass takes the first remaining [f:code], and Replace swaps every copy of that code
        /// for [:name], so each distinct code costs one pass. Example: "hi[f:0][f:42]" becomes
        /// "hi[:微笑][:鼓掌]" after two passes. The output form "[:" does not contain "[f:", so
        /// replaced faces are not matched again.
        /// </summary>
        protected override string GetFace(string msg)
        {
            string ori = msg;
            string faceStart = "[f:";
            try
            {
                int num = 0;
                while (msg.IndexOf(faceStart) >= 0)
                {
                    num++;
                    if (num > 100)////避免特殊情况陷入死循环，如果出现这么多表情，大概率有点问题
                        break;
                    string faceCode = getKeyValue(msg, "[f:", "]");

                    if (faces.Contains(faceCode))
                    {
                        string des = "[:" + faces[faceCode] + "]";
                        msg = msg.Replace(faceStart + faceCode + "]", des);
                    }
                    else
                    {
                        return ori;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return ori;
            }
            return msg;
        }

        /// <summary>
        /// Maps the is_mobile value of a chat message: "1" is mobile, "0" is PC web, and anything
        /// else falls to 其他.
        /// </summary>
        protected override ClientPlatformType GetPlatform(string clientPlatformType)
        {
            switch (clientPlatformType.ToLower())
            {
                case "1": return ClientPlatformType.手机;
                case "0": return ClientPlatformType.PCWeb;
                default: break;
            }
            return ClientPlatformType.其他;
        }

        /// <summary>
        /// Maps numeric role codes to RoleType; unlisted codes give 其他.
        /// </summary>
        protected override RoleType GetRole(string role)
        {
            switch (role.ToLower())
            {
                case "120": return RoleType.超管;
                case "90": return RoleType.主播;
                case "60": return RoleType.房管;
                case "30": return RoleType.观众;

                default: break;
            }
            return RoleType.其他;
        }

        #endregion

        #region 父类方法重载
        /// <summary>
        /// main runs on a new thread and this returns true at once; connection results are reported
        /// later through report and error.
        /// </summary>
        public override bool start()
        {
            base.start();
            Thread thd = new Thread(new ThreadStart(main));
            thd.Start();
            return true;
        }

        /// <summary>
        /// Only raises the flag; the socket is closed by main when its loop sees isStop, and
        /// ReciveBack stops chaining reads on its next callback.
        /// </summary>
        public override bool stop()
        {
            base.stop();
            isStop = true;
            return true;
        }

        /// <summary>
        /// Overwrites every zero byte in the whole array with 32 (space), then decodes the first
        /// length bytes as UTF-8. Zero bytes in packet headers therefore become spaces, which
        /// analyseDanmu's Trim and brace search pass over. The caller's array is changed in place.
        /// </summary>
        string getData(byte[] data, int length)
        {
            string s = string.Empty;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 0)
                {
                    data[i] = 32;
                }
            }
            s = Encoding.UTF8.GetString(data, 0, length);
            return s;
        }

        /// <summary>
        /// Completion callback for stream.BeginRead. It stores the new bytes, decodes the complete
        /// packets and then starts the next read. Any failure sets restartNow so that main's inner
        /// loop tears the connection down and reconnects.
        /// </summary>
        void ReciveBack(IAsyncResult ar)
        {
            try
            {
                if (isStop)
                {
                    return;
                }
                lastReadTime = Common.GetTimeStamp();
                // With no live client there is nothing to read; restartNow makes main close and
                // rebuild the connection.
                if (client == null || !client.Connected)
                {
                    restartNow = true;
                    return;
                }
                int nCount = 0;

                try
                {
                    nCount = stream.EndRead(ar);
                    // A zero-byte read means the remote side closed the stream, so a reconnect is
                    // requested.
                    if (nCount == 0)
                    {
                        restartNow = true;
                        return;
                    }
                    // Copies the whole 4096-byte buffer under its lock, then keeps only the first
                    // nCount bytes.
                    byte[] buffer1 = new byte[buffer.Length];
                    lock (buffer)
                    {
                        buffer.CopyTo(buffer1, 0);
                    }
                    received.AddRange(buffer1.Take(nCount));
                    // Only complete packets are cut off and decoded. Example: with 300 bytes held
                    // and complete packets totalling 262 bytes, 262 bytes are decoded and removed,
                    // and 38 stay for the next read.
                    int length = completeLength();
                    // Several packets may be decoded into one string, headers included;
                    // analyseDanmu pulls the JSON objects out of it one by one.
                    string s = getData(received.GetRange(0, length).ToArray(), length);
                    received.RemoveRange(0, length);
                    analyseDanmu(s);
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                    restartNow = true;
                    return;
                }
                // The next read is started only after this one's data is processed, so the reads
                // on one stream form a chain.
                if (stream != null && state != State.未开始 && stream.CanRead)
                {
                    if (client == null || !client.Connected)
                    {
                        return;
                    }
                    stream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReciveBack), null);
                }
            }
            catch (Exception ex2)
            {
                if (!string.IsNullOrEmpty(ex2.Message) && ex2.Message.IndexOf("IAsyncResult") == -1)///忽略释放引起的错误
                {
                    base.error("发生错误:" + ex2.Message + "，将自动重新开始。");
                    state = State.错误已经停止;
                    //需要系统自动重启动
                    restartNow = true;
                }
            }
        }

        /// <summary>
        /// 收到的数据中完整的包（1字节类型、3字节长度和内容）的总长度，不完整的包留到下次
        /// </summary>
        int completeLength()
        {
            // Each packet is a 1-byte type followed by a 3-byte big-endian body length. Example:
            // header bytes 04 00 01 02 give 0x000102 = 258, so next = 0 + 4 + 258 = 262. If the
            // following header or body is incomplete, 262 is returned; with fewer than 4 bytes
            // held, 0 is returned.
            int length = 0;
            while (length + 4 <= received.Count)
            {
                int next = length + 4 + (received[length + 1] << 16) + (received[length + 2] << 8) + received[length + 3];
                if (next > received.Count)
                {
                    break;
                }
                length = next;
            }
            return length;
        }

        /// <summary>
        /// Finds the first '{' and its matching '}', parses that span as JSON and queues an item
        /// according to msg_type. It then calls itself on the text after the span, so one string
        /// carrying several messages is handled recursively. It returns false on empty text, on
        /// text with no object, or on any exception.
        /// </summary>
        private bool analyseDanmu(string oris)
        {
            try
            {
                if (string.IsNullOrEmpty(oris.Trim()))
                {
                    return false;
                }
                if (oris.Count() > 100)
                {
                    // Removes the spaces left by zero header bytes at either end.
                    oris = oris.Trim(); //消除开头结尾的空字符
                }
                //三个花括号，braceFlag记录了多少个起始的花括号，为0时记录下当前的结束标记位置
                int firstIndex = oris.IndexOf("{");
                if (firstIndex < 0)
                {
                    return false;
                }
                // Serves as a fallback end when the scan below finds no closing brace at depth
                // zero.
                int lastIndex = oris.LastIndexOf("}"); ;//当前消息结束位置
                int braceFlag = 0;
                //以第二个开始
                for (int i = firstIndex + 1; i < oris.Count(); i++)
                {
                    if (oris[i] == '{')
                    {
                        braceFlag++;
                        continue;
                    }
                    if (oris[i] == '}')
                    {
                        if (braceFlag == 0)
                        {
                            lastIndex = i;
                            break;
                        }
                        else
                        {
                            braceFlag--;
                        }
                    }
                }
                // lastIndex is -1 when the text holds no '}' at all, so there is nothing to parse.
                if (lastIndex < firstIndex)
                {
                    return false;
                }

                string onlyOne = oris.Substring(firstIndex, lastIndex + 1 - firstIndex);
                string leftStr = "";
                // Text after the object, parsed by the recursive call at the end; it is dropped if
                // anything before that call throws.
                if (lastIndex + 1 < oris.Count())
                {
                    leftStr = oris.Substring(lastIndex + 1);
                }
                string showString = onlyOne;
                JObject jo = null;

                // A parse failure or a missing field throws into the catch below, which logs and
                // returns false.
                jo = (JObject)JsonConvert.DeserializeObject(showString);
                switch (jo["msg_type"].ToString())
                {
                    case "msg":
                        {
                            string content = jo["msg_content"]["content"].ToString().Trim();
                            string name = jo["msg_content"]["username"].ToString();
                            //检查是否系统广播
                            if (name.Equals("系统广播"))
                            {
                                string id = "0";
                                string platformtype = "0";
                                RoleType role = RoleType.特殊;

                                DanmuItem di = new DanmuItem(showString, name, id, GetPlatform(platformtype), role, GetFace(content));
                                lock (danmus)
                                {
                                    danmus.Enqueue(di);
                                }
                            }
                            else
                            {
                                string id = jo["msg_content"]["uid"].ToString();
                                string platformType = jo["msg_content"]["is_mobile"].ToString();

                                string is_fg = jo["msg_content"]["is_fg"].ToString();//房管
                                string zb_name = jo["msg_content"]["zb_name"].ToString();


                                // Later checks override earlier ones, so the precedence is 主播,
                                // then 超管, then 房管, then 观众. Example: a message with is_fg "1"
                                // whose username equals zb_name ends up as 主播.
                                RoleType role = RoleType.观众;
                                if (is_fg == "1")
                                {
                                    role = RoleType.房管;
                                }
                                if (id.Equals(superIDString))
                                {
                                    role = RoleType.超管;
                                }
                                if (zb_name.Equals(name))
                                {
                                    role = RoleType.主播;
                                }

                                DanmuItem di = new DanmuItem(showString, name, id, GetPlatform(platformType), role, GetFace(content));
                                // The lid field is used as the user grade; GetGradeString also
                                // fills userGradeName through the out argument.
                                di.userGrade = jo["msg_content"]["lid"].ToString();
                                di.userGradeShow = string.Format("[{0}]", GetGradeString(di.userGrade, out di.userGradeName));

                                lock (danmus)
                                {
                                    danmus.Enqueue(di);
                                }
                            }

                            break;
                        }
                    // Takes the gift code from gift_name. send_gift_now_num and amount go to
                    // GiftItem as num and hits; int.Parse throws on a non-numeric value and ends
                    // processing of this string.
                    case "gift":
                        {
                            string name = jo["msg_content"]["username"].ToString();
                            string code = jo["msg_content"]["gift_name"].ToString();
                            int num = int.Parse(jo["msg_content"]["send_gift_now_num"].ToString());
                            int hits = int.Parse(jo["msg_content"]["amount"].ToString());
                            GiftItem gi = new GiftItem(showString, name, code, hits, num, platform);
                            lock (danmus)
                            {
                                danmus.Enqueue(gi);
                            }
                            break;
                        }
                    // Same as gift, but the code is read from the gift field.
                    case "newgift":
                        {
                            string name = jo["msg_content"]["username"].ToString();
                            string code = jo["msg_content"]["gift"].ToString();
                            int num = int.Parse(jo["msg_content"]["send_gift_now_num"].ToString());
                            int hits = int.Parse(jo["msg_content"]["amount"].ToString());
                            GiftItem gi = new GiftItem(showString, name, code, hits, num, platform);
                            // For gifts that are not free, giftNumber is forced to 1 whatever
                            // count the message gave.
                            if (!gi.gift.isFree)
                            {
                                gi.giftNumber = 1;
                            }
                            lock (danmus)
                            {
                                danmus.Enqueue(gi);
                            }
                            break;
                        }
                    // Messages of this type are recognised and nothing is queued for them.
                    case "gift2":
                        break;
                    // Free-currency messages: the code is fixed to 仙豆, num is 1 and only amount is
                    // read.
                    case "beans":
                        {string name = jo["msg_content"]["username"].ToString();
                        string code = "仙豆";
                        int num = 1;
                        int hits = int.Parse(jo["msg_content"]["amount"].ToString());
                        GiftItem gi = new GiftItem(showString, name, code, hits, num, platform);
                        lock (danmus)
                        {
                            danmus.Enqueue(gi);
                        }
                            break;
                        }
                }
                // Runs after each parsed object is queued and before the remaining text is parsed.
                dowork();
                analyseDanmu(leftStr);
                return true;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Fetches viewer, follower and gift totals for the channel id in RoomID. It does nothing
        /// unless refreshing is enabled and refreshTime has passed since the last attempt, measured
        /// in Common.GetTimeStamp units.
        /// </summary>
        private void refreshRoomInfo()
        {
            if (!isNeedRefreshRoominfo)
            {
                return;
            }
            long ts = Common.GetTimeStamp();
            if ((ts - infoRefreshTime) >= refreshTime)     ////如果大于30秒刷新贡献榜
            {
                try
                {
                    string url = string.Format("http://api.huomao.com/channels/channelInfo?cid={0}", room.RoomID);
                    string s = Common.HttpGetConnectToServer(url);
                    JObject jo = (JObject)(JsonConvert.DeserializeObject(s));
                    string s1 = jo["data"]["views"].ToString();
                    string s2 = jo["data"]["desrc_count"].ToString();
                    string s3 = jo["data"]["credits_2_get_vip"].ToString();
                    // TryParse writes 0 on failure, so an unparsable field resets the stored value
                    // instead of keeping the old one.
                    long.TryParse(s1, out room.OnlineView);
                    long.TryParse(s2, out room.Fans);
                    double.TryParse(s3, out room.GiftTotal);
                    base.refreshRoom();
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                }
                // Updated after failures too, so a failing request is retried only after the next
                // full interval.
                infoRefreshTime = ts;
            }
        }

        /// <summary>
        /// Writes a four-byte packet, a type byte followed by a zero body length in the header
        /// layout that completeLength reads. A write failure throws to the caller in main.
        /// </summary>
        private void SendBeatheart()
        {
            byte[] sendBeatheart = new byte[4] {
                3,
                0,
                0,
                0
            };
            stream.Write(sendBeatheart, 0, sendBeatheart.Length);
        }
        /// <summary>
        /// 程序主体部分
        /// </summary>

        private void main()
        {
            try
            {
                // Each pass of the outer loop is one full connection attempt, repeating the HTTP
                // lookups; it ends when stop is called, when autoRestart is off, or when a break
                // marks a fatal error.
                while (!isStop && autoRestart)
                {
                    //状态开始准备连接
                    report("开始连接...");
                    if (string.IsNullOrEmpty(room.RoomName))
                    {
                        error("未输入房间号或出错，如需帮助请加群");
                        state = State.错误已经停止;
                        break;
                    }
                    //获取服务器信息
                    string getUrl = "http://api.huomao.com/channels/getCidbyRoomNumber?room_number=" + room.RoomName;
                    string getinfo = Common.HttpGetConnectToServer(getUrl);
                    if (string.IsNullOrEmpty(getinfo))
                    {
                        error("错误码1220，房间id获得失败。");
                        state = State.错误已经停止;
                        break;
                    }
                    JObject jo = (JObject)JsonConvert.DeserializeObject(getinfo);
                    room.RoomID = jo["data"].ToString();

                    string getTokenUrl = string.Format("http://api.huomao.com/user/getToken?cid={0}", room.RoomID);
                    string getinfoTokenGet = Common.HttpGetConnectToServer(getTokenUrl);
                    // Removes one wrapping pair of parentheses so the body can be parsed as plain
                    // JSON; for example "({...})" becomes "{...}".
                    if (getinfoTokenGet.StartsWith("("))
                    {
                        getinfoTokenGet = getinfoTokenGet.Substring(1);
                        if (getinfoTokenGet.EndsWith(")"))
                        {
                            getinfoTokenGet = getinfoTokenGet.Substring(0, getinfoTokenGet.Length - 1);
                        }
                    }

                    string getServersInfo = "http://static.huomaotv.cn/static/v2/js/ChatRoom.js";
                    // Both scrapes are best-effort: any exception, including Substring running
                    // past the end of the text, is swallowed by the empty catch and the previous
                    // values stay.
                    try
                    {
                        string getServers = Common.HttpGetConnectToServer(getServersInfo);
                        //hmc.super_uid='37333'
                        if (getServers.IndexOf("super_uid") > 0)
                        {
                            // Skips past the marker by the length of "super_uid ='" plus one and
                            // keeps the text up to the next quote; superIDString changes only if
                            // that text parses as an int.
                            getServers = getServers.Substring(getServers.IndexOf("super_uid") + "super_uid ='".Length + 1);
                            if (getServers.IndexOf("'") > 0)
                            {
                                getServers = getServers.Substring(0, getServers.IndexOf("'"));
                            }
                            int uidForRoomInt = 0;
                            if (int.TryParse(getServers, out uidForRoomInt))
                            {
                                superIDString = uidForRoomInt.ToString();
                            }
                        }
                        string url2 = Common.HttpGetConnectToServer(PlatFormBaseURL + "live/" + room.RoomName);
                        if (url2.IndexOf("current_uid:") > 0)
                        {
                            // Takes a fixed 20 characters after the marker and then cuts them at
                            // the first quote.
                            url2 = url2.Substring(url2.IndexOf("current_uid:'") + "current_uid:'".Length, 20);
                            if (url2.IndexOf("'") > 0)
                            {
                                url2 = url2.Substring(0, url2.IndexOf("'"));
                            }
                            uidForRoom = url2;
                        }
                    }
                    catch
                    {
                    }

                    // Declared outside the try so the catch can close the gate connection if a
                    // later step throws.
                    TcpClient gateClient = null;
                    try
                    {
                        JObject j2 = null;
                        // The token response's data object supplies the gate host, the port, the
                        // login token and the uid used in the login packet.
                        j2 = (JObject)JsonConvert.DeserializeObject(getinfoTokenGet);
                        JObject j3 = (JObject)j2["data"];
                        string server = j3["host"].ToString();
                        string port = j3["port"].ToString();
                        string token2 = j3["token"].ToString();
                        string uid = j3["uid"].ToString();

                        // Zeroing the last refresh time makes refreshRoomInfo fetch at once
                        // instead of waiting an interval.
                        infoRefreshTime = 0;
                        refreshRoomInfo();
                        //正式连接开始
                        gateClient = new TcpClient(server, int.Parse(port));
                        EndPoint gateEndPoint = gateClient.Client.RemoteEndPoint;
                        NetworkStream stm = gateClient.GetStream();
                        byte[] buf = new byte[1024 * 4];

                        byte[] fstGet = new byte[] { 0x01, 0x00, 0x00, 0x5b, 0x7b, 0x22, 0x75, 0x73, 0x65, 0x72, 0x22, 0x3a, 0x6e, 0x75, 0x6c, 0x6c, 0x2c, 0x22, 0x73, 0x79, 0x73, 0x22, 0x3a, 0x7b, 0x22, 0x76, 0x65, 0x72, 0x73, 0x69, 0x6f, 0x6e, 0x22, 0x3a, 0x22, 0x30, 0x2e, 0x31, 0x2e, 0x36, 0x62, 0x22, 0x2c, 0x22, 0x70, 0x6f, 0x6d, 0x65, 0x6c, 0x6f, 0x5f, 0x76, 0x65, 0x72, 0x73, 0x69, 0x6f, 0x6e, 0x22, 0x3a, 0x22, 0x30, 0x2e, 0x37, 0x2e, 0x78, 0x22, 0x2c, 0x22, 0x74, 0x79, 0x70, 0x65, 0x22, 0x3a, 0x22, 0x70, 0x6f, 0x6d, 0x65, 0x6c, 0x6f, 0x2d, 0x66, 0x6c, 0x61, 0x73, 0x68, 0x2d, 0x74, 0x63, 0x70, 0x22, 0x7d, 0x7d };
                        // Opening handshake on the gate. A reply of more than 5 bytes must contain
                        // "200" after its first character, while a shorter reply is not checked.
                        stm.Write(fstGet, 0, fstGet.Length);
                        int nCount = stm.Read(buf, 0, buf.Length);
                        if (nCount > 5)
                        {
                            string first = getData(buf, nCount);
                            if (first.IndexOf("200") <= 0)
                            {
                                error("错误码1201，发生连接错误。");
                                gateClient.Close();
                                // A rejected handshake returns from main, which ends the
                                // connection thread without another attempt.
                                return;//第一次返回200就好
                            }
                        }

                        //第二次链接 lookupConnector
                        byte[] scondGet = new byte[] { 0x02, 0x00, 0x00, 0x00, 0x04, 0x00, 0x00, 0x55, 0x00, 0x01, 0x20 };
                        // The route name is followed directly by a JSON body holding the channel
                        // id and the userid field.
                        string str = string.Format("gate.gateHandler.lookupConnector{{\"channelId\":\"{0}\",\"log\":true,\"userId\":\"{1}\"}}", room.RoomID, userid);
                        byte[] strNum = System.Text.Encoding.ASCII.GetBytes(str);
                        scondGet[7] = (byte)(strNum.Length + 3);
                        // The header and the payload go out as two writes on the same stream, back
                        // to back.
                        stm.Write(scondGet, 0, scondGet.Length);
                        stm.Write(strNum, 0, strNum.Length);
                        byte[] scondGetTotal = new byte[scondGet.Length + strNum.Length];
                        // Copy both the source arrays into a new array
                        scondGet.CopyTo(scondGetTotal, 0);
                        strNum.CopyTo(scondGetTotal, scondGet.Length);
                        nCount = stm.Read(buf, 0, buf.Length);
                        string connectionServer = "";
                        if (nCount > 5)
                        {
                            string connectionServerGet = getData(buf, nCount);
                            // The reply must contain code":0; the part from its first '{' onward
                            // is kept as the JSON naming the connector host and port.
                            if (connectionServerGet.IndexOf("code\":0") <= 0)
                            {
                                error("错误码1201，发生连接错误。");
                                gateClient.Close();
                                return;//第二次返回200就好
                            }
                            if (connectionServerGet.IndexOf("{") >= 0)
                            {
                                connectionServer = connectionServerGet.Substring(connectionServerGet.IndexOf("{"));
                            }
                        }

                        //关闭连接1，开始连接2
                        stm.Close();
                        gateClient.Close();
                        // If no JSON was captured, this parse or the field reads throw into the
                        // catch, which closes both clients and retries after 5 seconds.
                        j2 = (JObject)(JsonConvert.DeserializeObject(connectionServer));
                        server = j2["host"].ToString();
                        port = j2["port"].ToString();

                        client = new TcpClient(server, int.Parse(port));
                        EndPoint connectorEndPoint = client.Client.RemoteEndPoint;
                        // stream and client are the fields that ReciveBack and SendBeatheart use
                        // from this point on.
                        stream = client.GetStream();

                        byte[] forthGet = new byte[] { 0x01, 0x00, 0x00, 0x5b, 0x7b, 0x22, 0x75, 0x73, 0x65, 0x72, 0x22, 0x3a, 0x6e, 0x75, 0x6c, 0x6c, 0x2c, 0x22, 0x73, 0x79, 0x73, 0x22, 0x3a, 0x7b, 0x22, 0x76, 0x65, 0x72, 0x73, 0x69, 0x6f, 0x6e, 0x22, 0x3a, 0x22, 0x30, 0x2e, 0x31, 0x2e, 0x36, 0x62, 0x22, 0x2c, 0x22, 0x70, 0x6f, 0x6d, 0x65, 0x6c, 0x6f, 0x5f, 0x76, 0x65, 0x72, 0x73, 0x69, 0x6f, 0x6e, 0x22, 0x3a, 0x22, 0x30, 0x2e, 0x37, 0x2e, 0x78, 0x22, 0x2c, 0x22, 0x74, 0x79, 0x70, 0x65, 0x22, 0x3a, 0x22, 0x70, 0x6f, 0x6d, 0x65, 0x6c, 0x6f, 0x2d, 0x66, 0x6c, 0x61, 0x73, 0x68, 0x2d, 0x74, 0x63, 0x70, 0x22, 0x7d, 0x7d };
                        // The same opening handshake is repeated on the connector, with the same
                        // "200" check on replies longer than 5 bytes.
                        stream.Write(forthGet, 0, forthGet.Length);

                        nCount = stream.Read(buf, 0, buf.Length);
                        if (nCount > 5)
                        {
                            string first = getData(buf, nCount);
                            if (first.IndexOf("200") <= 0)
                            {
                                error("错误码1201，发生连接错误。");
                                client.Close();
                                return;//第三次返回200就好
                            }
                        }

                        byte[] scondHearGet = new byte[] { 0x02, 0x00, 0x00, 0x00 };
                        // Sends a four-byte packet and reads one reply, whose content is not
                        // checked.
                        stream.Write(scondHearGet, 0, scondHearGet.Length);
                        buf = new byte[1024 * 4];
                        nCount = stream.Read(buf, 0, buf.Length);
                        // Login header: byte 3 carries the payload length plus 3, which is the
                        // same rule as the lookup header.
                        byte[] thirdGet = new byte[] { 0x04, 0x00, 0x00, 0x70, 0x00, 0x02, 0x20 };
                        str = string.Format("connector.connectorHandler.login{{\"token\":\"{0}\",\"userId\":\"{2}\",\"channelId\":\"{1}\"}}", token2, room.RoomID, uid);
                        thirdGet[3] = (byte)(str.Length + 3);
                        byte[] arrSend = System.Text.Encoding.ASCII.GetBytes(str);
                        byte[] totalSend = new byte[thirdGet.Length + arrSend.Length];

                        // Copy both the source arrays into a new array
                        thirdGet.CopyTo(totalSend, 0);
                        arrSend.CopyTo(totalSend, thirdGet.Length);
                        totalSend[3] = (byte)(str.Length + 3);

                        // The header and the login payload are sent as a single write; the reply
                        // must contain code":0 when it is longer than 5 bytes.
                        stream.Write(totalSend, 0, totalSend.Length);

                        //第三次链接
                        nCount = stream.Read(buf, 0, buf.Length);
                        if (nCount > 5)
                        {
                            string first = getData(buf, nCount);
                            if (first.IndexOf("code\":0") < 0)
                            {
                                error("错误码1202，发生连接错误。");
                                client.Close();
                                return;//第三次返回200就好
                            }
                        }

                        // Drops bytes left from an earlier connection so that packet boundaries
                        // start fresh on the new stream.
                        received.Clear();
                        // From here on, ReciveBack handles all incoming data while this thread
                        // only keeps the connection alive.
                        stream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReciveBack), null);
                        if (stream != null)
                        {
                            report("连接成功");
                        }
                        else
                        {
                            error("******当前主播不在线或连接失败******");
                            state = State.错误已经停止;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure during setup closes whatever was opened, waits 5 seconds and
                        // starts the whole sequence again.
                        if (gateClient != null)
                        {
                            gateClient.Close();
                        }
                        if (client != null)
                        {
                            client.Close();
                        }
                        //连接失败休眠5秒后继续连接
                        error("错误码1205，发生连接错误。5秒后重连" + ex.Message);
                        Thread.Sleep(5000);
                        continue;
                    }
                    //执行连接完成的函数
                    connectFinish();
                    sendHeartTime = Common.GetTimeStamp();
                    while (!isStop)
                    {
                        try
                        {
                            // restartNow is set by the read path; the client is closed, the flag
                            // is cleared and the break returns to the outer loop, which reconnects
                            // from the HTTP lookups onward.
                            if (restartNow)
                            {
                                try
                                {
                                    client.Close();
                                }
                                catch (Exception)
                                {

                                }
                                report("重新连接中...");
                                Thread.Sleep(1000);
                                restartNow = false;
                                break;
                            }
                            //如果大于30秒就发送
                            try
                            {
                                long ts = Common.GetTimeStamp();
                                // A heartbeat goes out once more than 30 timestamp units have
                                // passed since the last one.
                                if (ts - sendHeartTime > 30)
                                {
                                    sendHeartTime = ts;
                                    SendBeatheart();
                                }
                            }
                            catch (Exception ex3)
                            {
                                try
                                {
                                    client.Close();
                                }
                                catch (Exception)
                                {

                                }
                                Log(ex3.Message);
                                error("连接中断，5秒后将重试");
                                Thread.Sleep(5000);
                                break;
                            }
                            //检查是否为休眠状态，每50毫秒检查一次，如果小于休眠标记
                            for (int i = 0; i < sleepTime && !isStop; i += 50)
                            {
                                Thread.Sleep(50);
                            }
                            // Runs once per loop pass, after the wait; refreshRoomInfo itself
                            // applies its interval check.
                            checkit();
                            refreshRoomInfo();
                        }
                        catch (Exception ex2)
                        {
                            // Errors inside one pass are only logged, and the loop keeps running
                            // on the same connection.
                            Log(ex2.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error("发生错误:" + ex.Message + "。请重试，如需帮助可加群求助");
                state = State.错误已经停止;
            }
            // disconnect runs only after a fatal error; in every case that reaches here, the
            // client is closed and the state returns to 未开始.
            if (state == State.错误已经停止)
            {
                disconnect();
            }
            if (client != null)
            {
                client.Close();
            }
            state = State.未开始;
            return;
        }
        #endregion

        #region 发送弹幕及相关扩展功能
        public override bool CheckCookie(string url)
        {
            string s = Common.GetCookies(url);
            return string.IsNullOrEmpty(s) && false;
        }

        public override bool Send(string url, string message)
        {
            try
            {
                error("当前版本未开放此功能，请等待新版本。");
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return false;
            }
            return false;
        }
        #endregion
    }
}
