/*
 * Connects to a live-streaming site's chat service for one room and turns its messages into chat,
 * gift and join items queued on the inherited danmus queue. start runs main on a new thread, which
 * reads the room page and several HTTP JSON replies for the room id, session values and a chat
 * server list, opens a TCP connection, sends a handshake and login, and then loops sending
 * heartbeats and refreshing room statistics. Incoming bytes arrive through a chain of asynchronous
 * reads in ReciveBack, which strips the 12-byte frame header with getData and hands the text to
 * analyseDanmu. The reader callback and main share the stream, the client and the restartNow flag:
 * a read failure sets restartNow, and main then closes the client and rebuilds the session from
 * the first HTTP step. stop only sets isStop, which both the read chain and main's loops check.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Danmu;

namespace Platforms
{
    public class Zhanqi : Base
    {
        /// <summary>
        /// Set only by stop; main's loops and ReciveBack check it, so once set no further read is
        /// started and main leaves its loops after its current step.
        /// </summary>
        private Boolean isStop = false;
        /// <summary>
        /// Shared between main, which creates and replaces them on every connection attempt, and
        /// ReciveBack, which reads from the stream on a callback thread.
        /// </summary>
        private NetworkStream stream;
        private TcpClient client;

        private Hashtable faces = new Hashtable();

        public Zhanqi()
        {
            this.cd = 4;
            this.defaultShowGradeDanmu = 10;
            this.defaultShowGradeGift = 1;
        }

        public Zhanqi(String roomName)
        {
            this.cd = 4;
            // GetRoomID is inherited; its result becomes RoomName, which main appends to the page
            // URL and requires to be non-empty before connecting.
            this.room.RoomName = this.GetRoomID(roomName);
            this.defaultShowGradeDanmu = 10;
            this.defaultShowGradeGift = 1;
        }

        public override String PlatFormBaseURL
        {
            get
            {
                return "http://www.zhanqi.tv/";
            }
        }

        protected override String urlCheck
        {
            get
            {
                return "zhanqi.tv/([a-zA-Z0-9]+)?";
            }
        }

        /// <summary>
        /// obj must be a boxed double, since the unboxing cast throws InvalidCastException for any
        /// other boxed type, an int or float included; the value is truncated toward zero before
        /// formatting, so 12.9 gives "12" and -3.7 gives "-3".
        /// </summary>
        public override String getGiftTotalShort(Object obj)
        {
            String ret = "";
            double sum = (double)obj;
            ret = String.Format("{0:d}", (int)sum);
            return ret;
        }

        /// <summary>
        /// Resets the gift list to the single built-in flower entry; addNewGift later appends the
        /// room's own gifts, and this is the only place the list is emptied.
        /// </summary>
        protected override Boolean initPlatForm()
        {
            base.initPlatForm();

            //设置各个单位，是否有礼物
            this.platform.DefaultGiftUnit = "守护";
            this.platform.freeGiftUnit = "战旗币";
            this.platform.payGiftUnit = "金币";

            this.platform.gifts.Clear();
            this.platform.gifts.Add(new PlatformGift("flower", "鲜花", 1, true));

            faces.Clear();
            faces.Add("1", "微笑");

            return true;
        }

        protected override String GetFace(String msg)
        {
            return msg;
        }

        /// <summary>
        /// Maps the extra field of a chat message; the named values match case-insensitively, so
        /// "Android" and "android" both give 安卓, and any other value, an empty string included,
        /// gives 其他. analyseDanmu passes "1" when the field is missing, which gives PCWeb.
        /// </summary>
        protected override ClientPlatformType GetPlatform(String clientPlatformType)
        {
            switch (clientPlatformType.ToLower())
            {
                case "1":
                    return ClientPlatformType.PCWeb;
                case "iphone":
                    return ClientPlatformType.IOS;
                case "android":
                    return ClientPlatformType.安卓;
                default:
                    return ClientPlatformType.其他;
            }
        }

        /// <summary>
        /// Null, empty and unlisted codes all give 观众, including "1", the default analyseDanmu uses
        /// when no permission field is present; the comparison is exact, so "10 " with a trailing
        /// space is not 房管.
        /// </summary>
        protected override RoleType GetRole(String role)
        {
            if (String.IsNullOrEmpty(role))
            {
                return RoleType.观众;
            }
            switch (role)
            {
                case "10":
                    return RoleType.房管;
                case "40":
                    return RoleType.超管;
                case "30":
                    return RoleType.主播;
                default:
                    return RoleType.观众;
            }
        }

        //开始运行
        public override Boolean start()
        {
            // base.start runs first; main then runs on a new foreground thread and this returns
            // true at once, so the result says nothing about whether the room was reached.
            base.start();
            Thread trd = new Thread(new ThreadStart(main));
            trd.Start();
            return true;
        }

        //结束
        public override Boolean stop()
        {
            // Only raises the flag; main closes the socket itself once its loop notices isStop,
            // which happens after the current sleep slice or blocking call finishes.
            base.stop();
            this.isStop = true;
            return true;
        }

        /// <summary>
        /// Turns one received chunk into text. Every zero byte in the whole array, not only in the
        /// first length bytes, is replaced in place by a space (0x20), so a caller sharing the
        /// array must pass a copy.
        /// </summary>
        private String getData(byte[] data, int length)
        {
            String Str = string.Empty;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 0)
                {
                    data[i] = 0x20;
                }
            }
            //12位是协议头
            if (length > 12)
            {
                // The first 12 bytes are the frame header main also writes (6-byte header, 4-byte
                // length, 2-byte trailer). With length 40 bytes 12 to 39 are decoded; with 12 or
                // fewer bytes everything from byte 0 is decoded.
                Str = System.Text.Encoding.UTF8.GetString(data, 12, length - 12);
            }
            else
            {
                Str = System.Text.Encoding.UTF8.GetString(data, 0, length);
            }
            return Str;
        }

        private long lastReadTime;
        /// <summary>
        /// The one array every BeginRead fills; ReciveBack decodes a copy, so getData's
        /// zero-to-space rewrite never alters it.
        /// </summary>
        private byte[] buffer = new byte[4096];
        /// <summary>
        /// Completion callback for the chained asynchronous reads started in main. Each call
        /// finishes one read, parses it and starts the next, so only one read is outstanding at a
        /// time. Failures set restartNow instead of reconnecting here, leaving the reconnect to
        /// main's loop.
        /// </summary>
        private void ReciveBack(IAsyncResult ar)
        {
            try
            {
                if (this.isStop)
                    return;
                this.lastReadTime = Common.GetTimeStamp();
                if (client == null || !client.Connected)
                {
                    // A dropped connection is left to main, which sees restartNow, closes the
                    // client and rebuilds the session.
                    this.restartNow = true;
                    return;
                }
                int i = 0;
                try
                {
                    i = stream.EndRead(ar);
                    // EndRead returning 0 means the server closed the connection, so a restart is
                    // requested and no further read is started.
                    if (i == 0)
                    {
                        this.restartNow = true;
                        return;
                    }
                    // Parsing works on a copy because getData rewrites zero bytes in place.
                    byte[] buffer = new byte[this.buffer.Length];
                    lock (this.buffer)
                        this.buffer.CopyTo(buffer, 0);
                    string s = getData(buffer, i);
                    analyseDanmu(s);
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                    this.restartNow = true;
                    return;
                }
                // The next read starts only while the stream is readable and state is not 未开始;
                // main sets 未开始 as its last step, so the chain ends after main exits.
                if (this.stream != null && this.state != State.未开始 && this.stream.CanRead)
                {
                    if (client == null || !client.Connected)
                        return;
                    // The same buffer is reused, and this method runs again when the new read
                    // completes.
                    this.stream.BeginRead(this.buffer, 0, this.buffer.Length, new AsyncCallback(ReciveBack), null);
                    return;
                }
            }
            catch(Exception ex) 
            {
                // Exceptions whose message contains IAsyncResult are ignored and request no
                // restart; every other exception is reported, sets the state to 错误已经停止 and sets
                // restartNow.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("IAsyncResult") == -1)
                {
                    this.error("发生错误:" + ex.Message + "，将自动重新开始。");
                    this.state = Base.State.错误已经停止;
                    this.restartNow = true;
                }
            }
            
        }

        /// <summary>
        /// Parses the first JSON object in oris, queues at most one item for it, then calls itself
        /// on the text after that object, so one read carrying several messages yields several
        /// items. Recursion ends when the remainder is empty or holds no '{'. Returns true once the
        /// first object was handled, whatever the recursive call returns, and false on blank input,
        /// no object or any exception.
        /// </summary>
        private bool analyseDanmu(string oris)
        {
            try
            {
                if (string.IsNullOrEmpty(oris.Trim()))
                    return false;

                // Text before the first '{' is ignored.
                int index = oris.IndexOf("{");
                if (index < 0)
                {
                    return false;
                }
                // index2 starts at the last '}' and is replaced by the brace that closes the first
                // '{', found by counting nesting depth. In xx{"a":{"b":1}}{"c":2} the inner '{'
                // raises count to 1, its '}' lowers it to 0, and the next '}' at depth 0 ends the
                // first object, leaving {"c":2} as the remainder. If no closing brace is found,
                // the last '}' stays.
                int index2 = oris.LastIndexOf("}");
                int count = 0;
                for (int i = index + 1; i < oris.Count(); i++)
                {
                    if (oris[i] == '{')
                    {
                        count++;
                    }
                    else if (oris[i] == '}')
                    {
                        if (count == 0)
                        {
                            index2 = i;
                            break;
                        }
                        count--;
                    }
                }

                // With no '}' at all index2 is -1, below index, so the chunk is dropped.
                if (index2 < index)
                {
                    return false;
                }
                string s = oris.Substring(index, index2 + 1 - index);

                string s2 = "";
                if (index2 + 1 < oris.Count())
                {
                    s2 = oris.Substring(index2 + 1);
                }

                JObject dyn = null;
                // A top-level JSON array makes this cast throw. That, and any missing key below
                // whose value is then read with ToString, lands in the catch, which logs and
                // returns false, so the remainder s2 is not parsed either.
                dyn = (JObject)JsonConvert.DeserializeObject(s);
                if (dyn == null)
                {
                    return false;
                }

                // cmdid is matched case-insensitively; unlisted commands queue nothing but still
                // reach dowork and the remainder.
                string cmdid = dyn["cmdid"].ToString().Trim();
                switch (cmdid.ToLower())
                {
                    case "chatmessage":
                        String content = dyn["content"].ToString().Trim();
                        String fromUid = dyn["fromuid"].ToString();
                        String fromName = dyn["fromname"].ToString();
                        String extra = "1";
                        // A missing extra stays "1", which GetPlatform maps to PCWeb; a missing
                        // permission stays "1", which GetRole maps to 观众.
                        if (s.Contains("\"extra\"") && dyn["extra"] != null)
                            extra = dyn["extra"].ToString();
                        String permission = "1";
                        if (s.Contains("\"permission\"") && dyn["permission"] != null)
                            permission = dyn["permission"].ToString();
                        RoleType role = this.GetRole(permission);
                        DanmuItem danmu = new DanmuItem(s, fromName, fromUid, GetPlatform(extra), role, GetFace(content));

                        // slevel is optional; when present it must parse as an int in
                        // GetGradeString, otherwise the exception drops this message and the rest
                        // of the chunk.
                        if (s.Contains("\"slevel\"") && dyn["slevel"] != null)
                        {
                            danmu.userGrade = dyn["slevel"].ToString();
                            danmu.userGradeShow = String.Format("[{0}]", GetGradeString(danmu.userGrade, out danmu.userGradeName));
                        }

                        lock (this.danmus)
                        {
                            danmus.Enqueue(danmu);
                        }
                        break;
                    case "gift.use": //礼物甩出来
                    case "gift.show":
                        // Gift frames carry their own room id; frames for any other room than the
                        // roomId parsed in main (-1 before that) queue nothing.
                        String rid = dyn["data"]["roomid"].ToString().Trim();
                        if (rid != this.roomId.ToString())
                            break;
                        String action = dyn["data"]["action"].ToString().Trim();
                        String userName = dyn["data"]["nickname"].ToString();
                        String fromId = dyn["data"]["id"].ToString();
                        String giftId = dyn["data"]["name"].ToString();
                        // int.Parse throws on a missing or non-integer count, which sends control
                        // to the catch below.
                        int giftCount = int.Parse(dyn["data"]["count"].ToString());
                        GiftItem gift = new GiftItem(s, userName, giftId, giftCount, 0, this.platform);
                        if (s.Contains("\"slevel\"") && dyn["data"]["slevel"] != null)
                        {
                            gift.userGrade = dyn["data"]["slevel"].ToString();
                            gift.userGradeShow = String.Format("[{0}]", GetGradeString(gift.userGrade, out gift.userGradeName));
                        }
                        lock (this.danmus)
                        {
                            danmus.Enqueue(gift);
                        }
                        break;
                    case "getuc": //累计pc端观众人数
                        String ucs = dyn["count"].ToString().Trim();
                        // When parsing fails, long.TryParse writes 0 into OnlineView instead of
                        // keeping the previous count.
                        long.TryParse(ucs, out this.room.OnlineView);
                        this.refreshRoom();
                        break;
                    case "notefanslevel"://成为粉丝
                        // A new fan is queued as a join item with the platform fixed to PCWeb; a
                        // level of "3" becomes the info text "3级", and an empty level leaves it
                        // empty. slevel here is read from the top level, not from data.
                        String fansname = dyn["data"]["fansname"].ToString().Trim();
                        String suid = dyn["data"]["uid"].ToString().Trim();
                        string fanslevel = dyn["data"]["fanslevel"].ToString();
                        String info1 = "";
                        if (!string.IsNullOrEmpty(fanslevel))
                        {
                            info1 = fanslevel + "级";
                        }
                        JoinRoomItem join1 = new JoinRoomItem(s, fansname, "", "", suid, -1, info1, ClientPlatformType.PCWeb);
                        if (s.Contains("\"slevel\"") && dyn["slevel"] != null)
                        {
                            join1.userGrade = dyn["slevel"].ToString();
                            join1.userGradeShow = String.Format("[{0}]", GetGradeString(join1.userGrade, out join1.userGradeName));
                        }
                        lock (this.danmus)
                        {
                            danmus.Enqueue(join1);
                        }
                        break;
                    case "car.show":
                        // This case has its own empty catch, so a malformed entry is dropped
                        // without logging and parsing still goes on to dowork and the remainder,
                        // unlike the other cases.
                        try
                        {
                            String carurl = oris;
                            carurl = carurl.Trim();
                            String caraction = dyn["data"]["action"].ToString().Trim(); //新进
                            String carname = dyn["data"]["name"].ToString().Trim(); //用户名
                            String caruid = dyn["data"]["uid"].ToString().Trim(); //用户id
                            String info = "";
                            
                            JoinRoomItem join = new JoinRoomItem(s, carname, "", "", caruid, -1, info, ClientPlatformType.PCWeb);
                            lock (this.danmus)
                            {
                                danmus.Enqueue(join);
                            }
                        }
                        catch { }
                        break;
                    case "thirdchatmsg":
                        // No sender id, platform or role field is read for this command: uid is
                        // fixed to "0", and the same "1" defaults as chatmessage give PCWeb and
                        // 观众.
                        String thirdcontent = dyn["content"].ToString().Trim();
                        String thirduid = "0";
                        String thirdfromName = dyn["fromname"].ToString();
                        String thirdextra = "1";
                        String thirdpermission = "1";
                        RoleType thirdrole = this.GetRole(thirdpermission);
                        DanmuItem thirddanmu = new DanmuItem(s, thirdfromName, thirduid, GetPlatform(thirdextra), thirdrole, GetFace(thirdcontent));
                        lock (this.danmus)
                        {
                            this.danmus.Enqueue(thirddanmu);
                        }
                        break;
                    default:
                        break;
                }

                // dowork is called once per parsed object, before the remainder is parsed.
                dowork();
                analyseDanmu(s2);
                return true;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return false;
            }
        }

        private long infoRefreshTime;
        private string superIDString = "37333";

        /// <summary>
        /// Refreshes follower and guard counts at most once per refreshTime, measured in
        /// Common.GetTimeStamp units from infoRefreshTime; main zeroes infoRefreshTime right after
        /// connecting to force an immediate run. infoRefreshTime advances even when a request
        /// fails, so a failure waits a full interval before the next try.
        /// </summary>
        private void refreshRoomInfo()
        {
            if (!this.isNeedRefreshRoominfo)
                return;
            long t = Common.GetTimeStamp();

            if ((t - this.infoRefreshTime) >= this.refreshTime)
            {
                try
                {
                    string preurl = "http://www.zhanqi.tv/{0}";
                    string url = String.Format(preurl, this.room.RoomName);
                    string ret = Common.HttpGetConnectToServer(url);

                    String follows = "";
                    if (!string.IsNullOrEmpty(ret))
                    {
                        // Only the first match is used and only its follows group is stored, into
                        // room.Fans; when the page has no match Fans keeps its previous value.
                        string preg = @"""follows"":(?<follows>[0-9]+),""fans"":(?<fans>[0-9]+),""isStar""";
                        MatchCollection ms = Regex.Matches(ret, preg);
                        foreach (Match m in ms)
                        {
                            GroupCollection gs = m.Groups;
                            follows = gs["follows"].Value;
                            long.TryParse(follows, out room.Fans);
                            break;
                        }
                    }
                    // _v is the timestamp divided by 60 and truncated, so the URL changes once
                    // every 60 timestamp units; roomId is placed both in the path and in the
                    // query.
                    url = String.Format("http://www.zhanqi.tv/api/static/room.guardlist/{0}-50.json?roomId={1}&_v={2}", roomId, roomId, (int)(Common.GetTimeStamp() / 60));
                    ret = Common.HttpGetConnectToServer(url);
                    int ct = 0;
                    {
                        JObject dyn = null;
                        dyn = (JObject)JsonConvert.DeserializeObject(ret);
                        if (dyn != null)
                        {
                            // The guard count is the number of entries in data.guard and is stored
                            // as GiftTotal; an exception here, such as a missing key, is only
                            // logged and skips base.refreshRoom for this round.
                            ct = dyn["data"]["guard"].Count();
                            this.room.GiftTotal = ct;
                        }
                        base.refreshRoom();
                    }
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                }

                this.infoRefreshTime = t;
            }
        }

        /// <summary>
        /// Levels come in tiers of five. v1 is the 1-based tier and v2 counts down inside it: grade
        /// 7 gives v1 = 6/5+1 = 2 (白银) and v2 = 6-(7-5) = 4, so "白银4"; grade 5 gives 青铜1 and grade
        /// 35 gives 王者1. Above 35 the tier has no name and only the number is returned; grade 0
        /// gives 青铜6 because -1/5 truncates to 0. A non-integer grade throws FormatException to the
        /// caller.
        /// </summary>
        protected override string GetGradeString(string grade, out string userGradName)
        {
            int v = int.Parse(grade);
            int v1 = (v - 1) / 5 + 1;
            int v2 = 6 - (v - (v1 - 1) * 5);
            string gradeName = "";
            switch (v1)
            {
                case 1:
                    gradeName = "青铜";
                    break;
                case 2:
                    gradeName = "白银";
                    break;
                case 3:
                    gradeName = "黄金";
                    break;
                case 4:
                    gradeName = "白金";
                    break;
                case 5:
                    gradeName = "钻石";
                    break;
                case 6:
                    gradeName = "大师";
                    break;
                case 7:
                    gradeName = "王者";
                    break;
            }
            userGradName = gradeName;
            return gradeName + v2;
        }

        /// <summary>
        /// Writes a fixed 12-byte frame on the thread running main; a write failure throws into
        /// main's heartbeat block, which closes the client and reconnects after 5 seconds.
        /// </summary>
        private void SendBeatheart()
        {

            byte[] b = new byte[]{ 
               0xBB,0xCC,0x00,0x00,
               0x00,0x00,0x00,0x00,
               0x00,0x00,0x59,0x27, 
            };
            stream.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Reads the gift list embedded in the room page between the aGiftList and aGiftB markers,
        /// wraps it as {"data": ...} so it parses as a JObject, and appends one PlatformGift per
        /// element, passing true as the fourth argument when coinType is "1". main calls this on
        /// every connection attempt and the list is appended to, not cleared. Any failure, such as
        /// a missing marker or a non-numeric price, is reported and leaves gifts already added in
        /// place.
        /// </summary>
        private void addNewGift()
        {
            try
            {
                String url = "http://www.zhanqi.tv/" + this.room.RoomName;
                String ret = Common.HttpGetConnectToServer(url);
                ret = ret.Substring(ret.IndexOf("window.oPageConfig.aGiftList") + "window.oPageConfig.aGiftList".Length);
                // After the first cut the text starts right after the aGiftList marker; this drops
                // its first 2 characters and ends 4 characters before aGiftB, since 2 + (index -
                // 6) = index - 4.
                ret = ret.Substring(2, ret.IndexOf("window.oPageConfig.aGiftB") - 6);
                ret = "{\"data\":" + ret.Trim() + "}";
                JObject dyn = null;
                dyn = (JObject)JsonConvert.DeserializeObject(ret);
                JArray array = (JArray)dyn["data"];
                foreach (JToken token in array)
                {
                    String id = token["id"].ToString().Trim();
                    String name = token["name"].ToString().Trim();
                    String amount = token["price"].ToString().Trim();
                    String type = token["coinType"].ToString().Trim();
                    platform.gifts.Add(new PlatformGift(id, name, float.Parse(amount), type == "1"));
                }
            }
            catch (Exception ex)
            {
                error("更新新礼物出错，请检查房间号是否正确。如需帮助可加群求助" + Common.qqNumber);
                Log(ex.Message);
            }
        }

        /// <summary>
        /// Stays -1 until main parses it from the room page; gift frames are filtered against it
        /// and the login, count and guard-list requests send it.
        /// </summary>
        private int roomId = -1;
        private String token = string.Empty;
        private String hostid = string.Empty;

        private String userid = string.Empty;

        //主线程
        private void main()
        {
            try
            {
                while (!isStop && autoRestart)
                {
                    try
                    {
                        report("开始连接...");
                        if (String.IsNullOrEmpty(this.room.RoomName))
                        {
                            error("未输入房间号或出错，如需帮助请加群");
                            state = State.错误已经停止;
                            break;
                        }
                        #region http01
                        String url = "http://www.zhanqi.tv/" + this.room.RoomName;
                        String ret = Common.HttpGetConnectToServer(url);
                        //<script type="text/javascript">window.oPageConfig.oRoom = {"id":
                        String uid = "";
                        if (String.IsNullOrEmpty(ret))
                        {
                            error("房间信息获得失败，请检查房间号是否正确，5秒后将自动重连，如需帮助请加群"+Common.qqNumber);
                            state = State.错误已经停止;
                            Thread.Sleep(5000);
                            continue;
                        }
                        // Only the first match is used. If the page does not match, roomId keeps
                        // its previous value (-1 on the first pass) and uid stays empty, and the
                        // requests below are still made with them.
                        string preg = @"window.oPageConfig.oRoom = {""id"":""(?<room_id>[0-9]+)"",""uid"":""(?<uid>[0-9]+)""";
                        MatchCollection ms = Regex.Matches(ret, preg);
                        foreach (Match m in ms)
                        {
                            GroupCollection gs = m.Groups;
                            this.roomId = int.Parse(gs["room_id"].Value);
                            uid = gs["uid"].Value;
                            break;
                        }
                        #endregion

                        #region http0
                        this.addNewGift();
                        // _t is the timestamp divided by 60; the reply's data.sid, data.gid and
                        // data.timestamp are sent back later in the login frame.
                        url = String.Format("http://www.zhanqi.tv/api/public/room.viewer?uid={0}&_t={1}", uid, (int)(Common.GetTimeStamp() / 60));
                        ret = Common.HttpGetConnectToServer(url);
                        if (String.IsNullOrEmpty(ret))
                        {
                            error("房间信息获得失败，请检查网络，5秒后将自动重连，如需帮助请加群");
                            state = State.错误已经停止;
                            Thread.Sleep(5000);
                            continue;
                        }

                        String sid = "";
                        String gid = "";
                        String timetamp = "";
                        {
                            JObject dyn = (JObject)JsonConvert.DeserializeObject(ret);
                            if (dyn == null)
                            {
                                error("房间信息获得失败，请检查网络，5秒后将自动重连，如需帮助请加群");
                                state = State.错误已经停止;
                                Thread.Sleep(5000);
                                continue;
                            }
                            sid = dyn["data"]["sid"].ToString();
                            gid = dyn["data"]["gid"].ToString();
                            timetamp = dyn["data"]["timestamp"].ToString();
                        }

                        //获取弹幕服务器地址
                        String serverHost = "112.124.61.106";
                        // Both defaults are overwritten from the chosen list entry below;
                        // serverPort's default is also the text counted to size the random choice.
                        string serverPort = "15010";
                        String nickName = "";
                        url = String.Format("http://www.zhanqi.tv/api/static/live.roomid/{0}.json", this.roomId);
                        ret = Common.HttpGetConnectToServer(url);
                        if (String.IsNullOrEmpty(ret))
                        {
                            error("弹幕服务器地址获得失败，请检查网络，5秒后将自动重连，如需帮助请加群");
                            state = State.错误已经停止;
                            Thread.Sleep(5000);
                            continue;
                        }
                        {
                            JObject service_dyn = (JObject)JsonConvert.DeserializeObject(ret);
                            if (service_dyn == null)
                            {
                                error("弹幕服务器地址获得失败，请检查网络，5秒后将自动重连，如需帮助请加群");
                                state = State.错误已经停止;
                                Thread.Sleep(5000);
                                continue;
                            }
                            var flashvalues = service_dyn["data"]["flashvars"]["Servers"].ToString();
                            nickName = service_dyn["data"]["nickname"].ToString();
                            // data.flashvars.Servers holds Base64 text; its decoded bytes are read
                            // with the system's default encoding and parsed as JSON holding a list
                            // of servers.
                            byte[] outputb = Convert.FromBase64String(flashvalues);

                            ret = Encoding.Default.GetString(outputb);

                            if (String.IsNullOrEmpty(ret))
                            {
                                error("弹幕服务器地址获得失败，请检查网络，5秒后将自动重连，如需帮助请加群");
                                state = State.错误已经停止;
                                Thread.Sleep(5000);
                                continue;
                            }
                            JObject dyn = (JObject)JsonConvert.DeserializeObject(ret);
                            if (dyn == null)
                            {
                                error("弹幕服务器地址获得失败，请检查网络，5秒后将自动重连，如需帮助请加群");
                                state = State.错误已经停止;
                                Thread.Sleep(5000);
                                continue;
                            }
                            // port_count is the number of times "port":<default port> occurs in
                            // the decoded text, found by splitting on it: three occurrences give
                            // four pieces, so 3. The random index is below that count, so only the
                            // first port_count entries of list can be chosen; with no occurrence
                            // Random.Next(0) returns 0 and the first entry is used.
                            int port_count = Regex.Split(ret, "\"port\":" + serverPort).Count() - 1;
                            Random rand = new Random();
                            int index = rand.Next(port_count);
                            serverHost = dyn["list"][index]["ip"].ToString();
                            serverPort = dyn["list"][index]["port"].ToString();
                            var g = dyn["list"][index]["chatroom_id"].ToString();
                            var c = dyn["list"][index]["id"].ToString();

                            // Any client from an earlier pass is closed first. The stream of the
                            // first connection is taken and that client closed at once; the second
                            // connection to the same host and port is the one kept, and only its
                            // failure is reported here, while a failure of the first reaches the
                            // outer catch.
                            if (client != null)
                            {
                                client.Close();
                            }
                            client = new TcpClient(serverHost, int.Parse(serverPort));
                            IPEndPoint point = (IPEndPoint)client.Client.RemoteEndPoint;

                            this.stream = client.GetStream();
                            client.Close();
                            try
                            {
                                client = new TcpClient(serverHost, int.Parse(serverPort));
                                IPEndPoint point1 = (IPEndPoint)client.Client.RemoteEndPoint;

                                this.stream = client.GetStream();
                            }
                            catch (Exception ex)
                            {
                                error("发生错误:" + ex.Message + ", 5秒后将自动重连，如需帮助请加群");
                                state = State.错误已经停止;
                                Thread.Sleep(5000);
                                continue;
                            }
                            // Zeroing infoRefreshTime makes refreshRoomInfo fetch at once instead
                            // of waiting a refreshTime interval.
                            this.infoRefreshTime = 0;
                            this.refreshRoomInfo();
                        }
                        #endregion
                        // Fixed frame sent first on the new connection; its reply must be a JSON
                        // object with ok equal to "1" before any other request is written.
                        byte[] vercmd = new byte[]{
                            0xBB,0xCC,0x00,0x00,
                            0x00,0x00,
                            0x16,0x00,0x00,0x00,0xE8,0x03,
                            0x7b,0x22,0x63,0x6d,0x64,0x69,0x64,0x22,0x3a,0x22,0x73,0x76,0x72,0x69,0x73,0x6f,0x6b,0x72,0x65,0x71,0x22,0x7d
                        };

                        stream.Write(vercmd, 0, vercmd.Length);

                        byte[] outbufb = new byte[4096];
                        // One blocking Read is taken as the whole reply, and getData drops its
                        // 12-byte header before parsing.
                        int readCount = stream.Read(outbufb, 0, outbufb.Length);

                        string Str = getData(outbufb, readCount);
                        {
                            JObject dyn = (JObject)JsonConvert.DeserializeObject(Str);
                            if (dyn == null)
                            {
                                error("房间信息获得失败，请检查网络，5秒后将自动重连，如需帮助请加群");
                                state = State.错误已经停止;
                                Thread.Sleep(5000);
                                continue;
                            }
                            var ok = dyn["ok"].ToString();
                            if (ok != "1")
                            {
                                error("房间信息获得失败，请检查网络，5秒后将自动重连，如需帮助请加群");
                                state = State.错误已经停止;
                                Thread.Sleep(5000);
                                continue;
                            }

                            #region   write06
                            // Each request frame is a 6-byte header starting 0xBB 0xCC followed by
                            // four zero bytes, the body length as 4 bytes from BitConverter
                            // (machine byte order, little-endian on common hardware), a 2-byte
                            // trailer and the ASCII body, so the header part totals the 12 bytes
                            // getData strips. A 50-byte body gives a 62-byte frame whose bytes 6
                            // to 9 are 0x32 0x00 0x00 0x00.
                            byte[] header = new byte[6];
                            header[0] = 0xBB;
                            header[1] = 0xCC;
                            byte[] trailer = new byte[] { 0x10, 0x27 };
                            // Doubled braces are literal braces in String.Format; roomId is
                            // inserted as a quoted string here but unquoted in the login body
                            // below.
                            string s = String.Format("{{\"vod\":0,\"cmdid\":\"getdefaultuc\",\"roomid\":\"{0}\"}}", this.roomId);
                            byte[] body = System.Text.Encoding.ASCII.GetBytes(s);
                            int cc = body.Count();
                            byte[] sendbuffer = BitConverter.GetBytes(cc);

                            byte[] outp = new byte[header.Length + sendbuffer.Length + trailer.Length + body.Length];
                            header.CopyTo(outp, 0);
                            sendbuffer.CopyTo(outp, header.Length);
                            trailer.CopyTo(outp, header.Length + sendbuffer.Length);
                            body.CopyTo(outp, header.Length + sendbuffer.Length + trailer.Length);
                            stream.Write(outp, 0, outp.Length);
                            #endregion

                            #region write01
                            header = new byte[6];
                            header[0] = 0xBB;
                            header[1] = 0xCC;
                            trailer = new byte[] { 0x10, 0x27 };
                            // gid, roomid and timestamp are inserted unquoted, so they must be
                            // numeric text for the body to stay valid JSON, and sid fills both sid
                            // and ssid. Encoding.ASCII turns any non-ASCII character, for example
                            // in the nickname, into '?'.
                            s = String.Format("{{\"cmdid\":\"loginreq\",\"develop_date\":\"2015-06-07\",\"fhost\":\"zhanqi.tool\",\"fx\":0,\"gid\":{0},\"nickname\":\"{1}\",\"roomid\":{2},\"sid\":\"{3}\",\"ssid\":\"{4}\",\"t\":0,\"thirdacount\":\"\",\"timestamp\":{5},\"uid\":0,\"ver\":2,\"vod\":0}}", gid, nickName, this.roomId, sid, sid, timetamp);
                            body = System.Text.Encoding.ASCII.GetBytes(s);
                            if (this.stream != null)
                            {
                                report("连接成功");
                            }
                            else
                            {
                                error("发生错误:连接弹幕服务器失败, 5秒后将自动重连，如需帮助请加群");
                                state = State.错误已经停止;
                                Thread.Sleep(5000);
                                continue;
                            }
                            int bodylen = body.Count();
                            sendbuffer = BitConverter.GetBytes(bodylen);

                            outp = new byte[header.Length + sendbuffer.Length + trailer.Length + body.Length];
                            header.CopyTo(outp, 0);
                            sendbuffer.CopyTo(outp, header.Length);
                            trailer.CopyTo(outp, header.Length + sendbuffer.Length);
                            body.CopyTo(outp, header.Length + sendbuffer.Length + trailer.Length);
                            stream.Write(outp, 0, outp.Length);
                            #endregion

                            // The read chain starts only after both requests are written; from
                            // here on ReciveBack makes all reads on this stream.
                            this.stream.BeginRead(this.buffer, 0, this.buffer.Length, new AsyncCallback(ReciveBack), null);
                            this.connectFinish();
                            // The heartbeat clock starts now, so the first heartbeat goes out once
                            // more than 30 timestamp units have passed.
                            this.sendHeartTime = Common.GetTimeStamp();
                            while (!this.isStop)
                            {
                                try
                                {
                                    // restartNow is set by ReciveBack on a read failure or closed
                                    // connection; closing the client and breaking here rebuilds
                                    // the whole session from the page scrape after a 1-second
                                    // pause, but only while autoRestart is still true.
                                    if (restartNow)
                                    {
                                        try
                                        {
                                            client.Close();
                                        }
                                        catch (Exception) { }
                                        this.report("重新连接中...");
                                        Thread.Sleep(1000);
                                        restartNow = false;
                                        break;
                                    }
                                    #region write04
                                    try
                                    {
                                        long now = Common.GetTimeStamp();
                                        if (now - sendHeartTime > 30) //zhanqi ping 要等30秒
                                        {
                                            sendHeartTime = Common.GetTimeStamp();
                                            SendBeatheart();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed heartbeat write counts as a lost connection:
                                        // the client is closed and, after 5 seconds, the outer
                                        // loop reconnects.
                                        try
                                        {
                                            client.Close();
                                        }
                                        catch (Exception) { }
                                        Log(ex.Message);
                                        error("连接中断，5秒后将重试");
                                        Thread.Sleep(5000);
                                        break;
                                    }


                                    #endregion 02
                                    #region write03
                                    // sleepTime is waited out in 50 ms slices so a stop is noticed
                                    // within one slice; with sleepTime 200 the loop sleeps four
                                    // times.
                                    for (int i = 0; i < this.sleepTime && !this.isStop; i += 50)
                                    {
                                        Thread.Sleep(50);
                                    }
                                    // checkit and refreshRoomInfo run once per round after the
                                    // wait; refreshRoomInfo itself does nothing until refreshTime
                                    // has passed.
                                    this.checkit();
                                    this.refreshRoomInfo();
                                    #endregion 03
                                }
                                catch (Exception ex)
                                {
                                    // Exceptions from these steps are only logged, and the inner
                                    // loop goes on with the same connection.
                                    Log(ex.Message);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception not handled above, such as a failed first TCP connection
                        // or a missing JSON key, ends this pass; after 5 seconds the outer loop
                        // starts over if isStop is still false and autoRestart still true.
                        report("发生错误,5秒后重连:" + ex.Message);
                        Thread.Sleep(5000);
                    }
                }
            }
            catch (Exception ex)
            {
                error("发生错误:" + ex.Message + "。请重试，如需帮助可加群求助");
                state = State.错误已经停止;
            }
            // Runs after the outer loop ends: disconnect is called only when the last state is
            // 错误已经停止, the client is closed, and state becomes 未开始, which also stops ReciveBack
            // from starting another read.
            if (this.state == State.错误已经停止)
            {
                this.disconnect();
            }
            if (client != null)
            {
                client.Close();
            }
            this.state = State.未开始;
        }

        //检查cookie
        public override Boolean CheckCookie(string url)
        {
            String cookie = Common.GetCookies(url);
            if (string.IsNullOrEmpty(cookie))
            {
                return false;
            }
            return false;
        }

        //发送弹幕
        public override Boolean Send(String url, String message)
        {
            try
            {
                this.error("当前版本未开放此功能，请等待新版本。");
            }
            catch (Exception ex)
            {
                this.Log(ex.Message);
                return false;
            }

            return false;
        }

        #region write4
        /// <summary>
        /// Time of the last heartbeat, set when a session starts and whenever main sends
        /// SendBeatheart.
        /// </summary>
        private long sendHeartTime;
        #endregion

        int SendMaxLength = Common.TEXT("11111111111111111111111111111111111111111111111111").Length;
    }
}
