/*
 * Connects to a Panda live room's chat service, turns its messages into chat, gift and
 * viewer-count events, and can post chat messages as a logged-in user. start launches main on a
 * worker thread. main resolves a chat server over HTTP, authenticates over TCP, then loops:
 * heartbeat, read, parse with analyseDanmu, sleep. Parsed items go into the shared danmus queue
 * under a lock, and room figures go into room, also refreshed by refreshRoomInfo. CheckCookie must
 * succeed before Send, because it fills the token, hostid and userid fields that Send puts into
 * its requests.
 */
using System;
using System.Net;
using System.Net.Sockets;
using WebSocketSharp;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using Danmu;
using static Danmu.Common;

namespace Platforms {
    /// <summary>
    /// Panda subclass of Base; cd is set to 4 in both constructors, and the platform's gift list is
    /// built in initPlatForm.
    /// </summary>
    public class Panda : Base
    {
        /// <summary>
        /// Written by start and stop on the caller's thread and polled by the worker thread in
        /// main; setting it true ends both loops of main at their next check.
        /// </summary>
        bool isStop = false;
        /// <summary>
        /// Timestamp of the last room-info refresh from Common.GetTimeStamp; main resets it to 0 so
        /// the first refreshRoomInfo after connecting always runs.
        /// </summary>
        long infoRefreshTime = 0;

        /// <summary>
        /// token, hostid and userid start empty and are filled by a successful CheckCookie; Send
        /// reads them when it builds its requests.
        /// </summary>
        string token = string.Empty;
        string hostid = string.Empty;
        string userid = string.Empty;

        /// <summary>
        /// Send truncates messages to this many characters: the length of the string TEXT returns
        /// for the literal, so the limit changes only by editing that literal.
        /// </summary>
        int SendMaxLength = TEXT("11111111111111111111111111111111111111111111111111").Length;
        
        public Panda()
        {
            cd = 4;
        }
        public Panda(string roomName)
        {
            cd = 4;
            // The room name passed in goes through GetRoomID before it is stored; main refuses to
            // connect if the result is null or empty.
            room.RoomName = GetRoomID(roomName);
        }

        public override string PlatFormBaseURL { get { return TEXT("http://www.panda.tv/"); } }
        /// <summary>
        /// Pattern for recognising room page URLs: the domain followed by a slash and an optional
        /// run of letters and digits.
        /// </summary>
        protected override string urlCheck { get { return TEXT("panda.tv/([a-zA-Z0-9]+)?"); } }
 
        /// <summary>
        /// Shortens a gift total for display, using "m" for millions and "k" for thousands with one
        /// decimal place dropped when it is zero; values below 1000 are shown as a whole number.
        /// </summary>
        public override string getGiftTotalShort(Object obj)
        {
            String str = "";
            // Unboxing cast: obj must hold a boxed double, since a boxed int or long throws
            // InvalidCastException here.
            double val = (double)obj;
            if (val >= 1000000)
            {
                // Example: 2,350,000 gives 2.35, which rounds away from zero to 2.4, and the
                // result is "2.4m"; 3,000,000 formats as "3.0", the ".0" is stripped, and the
                // result is "3m".
                string tmp = String.Format(TEXT("{0:0.0}"), Math.Round(1.0 * val / 1000000, 1, MidpointRounding.AwayFromZero));
                if (tmp.EndsWith(TEXT(".00"))) tmp = tmp.Replace(TEXT(".00"), TEXT(""));
                else if (tmp.EndsWith(TEXT(".0"))) tmp = tmp.Replace(TEXT(".0"), TEXT(""));
                str = tmp + TEXT("m");
            }
            else if (val >= 1000)
            {
                // Example: 1234 gives 1.234, which formats as "1.2", so the result is "1.2k".
                // 999,999 rounds up to "1000.0" and becomes "1000k" rather than moving to the
                // million branch, because the branch was already chosen from the unrounded value.
                string tmp = String.Format(TEXT("{0:0.0}"), Math.Round(1.0 * val / 1000, 1, MidpointRounding.AwayFromZero));
                if (tmp.EndsWith(TEXT(".00"))) tmp = tmp.Replace(TEXT(".00"), TEXT(""));
                else if (tmp.EndsWith(TEXT(".0"))) tmp = tmp.Replace(TEXT(".0"), TEXT(""));
                str = tmp +TEXT("k");
            }
            else
            {
                // The cast truncates the fraction, so 999.9 is shown as "999".
                str = String.Format(TEXT("{0:d}"), (int)val);
            }
            return str;
        }



        /// <summary>
        /// Seeds the gift units and five built-in gifts, then appends gifts from a remote JSON
        /// list. A failed download or parse is only logged, so the platform still initialises with
        /// the built-in gifts, and the method returns true either way.
        /// </summary>
        protected override bool initPlatForm()
        {
            base.initPlatForm();

            platform.freeGiftUnit = TEXT("竹子");
            platform.payGiftUnit = TEXT("猫币");
            platform.DefaultGiftUnit = TEXT("竹子");

            // The arguments are name, display name, price and free flag; bamboo is the only free
            // built-in gift, at price 1.
            platform.gifts.Add(new PlatformGift(TEXT("bamboo"), TEXT("竹子"),  1,true));
            platform.gifts.Add(new PlatformGift(TEXT("饭团"), TEXT("饭团"),  2, false));
            platform.gifts.Add(new PlatformGift(TEXT("烤鱼"), TEXT("烤鱼"),  50, false));
            platform.gifts.Add(new PlatformGift(TEXT("龙虾"), TEXT("龙虾"),  1000, false));
            platform.gifts.Add(new PlatformGift(TEXT("佛跳墙"), TEXT("佛跳墙"),  10000, false));


            try
            {
                string url = TEXT(@"http://gift.giftlist.example/gift/panda.gift");
                string ret = Common.HttpGetConnectToServer(url);
                JObject obj = null;
                obj = (JObject)JsonConvert.DeserializeObject(ret);
                JArray gifts = (JArray)obj[TEXT("Gift")];

                // Each entry must have name, nickname, isFree and price fields. A missing or badly
                // typed field throws, which stops the loop, but gifts already added stay in the
                // list.
                for (int k = 0; k < gifts.Children().Count(); k++)
                {
                    JToken gift = gifts[k];
                    string name =gift[TEXT("name")].ToString().Trim();
                    string nickname = gift[TEXT("nickname")].ToString().Trim();
                    bool isFree = (bool)gift[TEXT("isFree")];
                    double price = (double)gift[TEXT("price")];

                    // Entries with an empty name are skipped. The others are appended without
                    // checking them against the built-in gifts, so one name can appear twice.
                    if (!string.IsNullOrEmpty(name))
                    {
                        platform.gifts.Add(new PlatformGift(name, nickname, price, isFree));
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log(ex);
            }


            return true;
        }
        /// <summary>
        /// Messages pass through unchanged; no emoticon conversion is done for this platform.
        /// </summary>
        protected override string GetFace(string msg)
        {
            return msg;
        }
        /// <summary>
        /// Matching ignores case through ToLower, and both "ios" and "ipad" map to IOS; any other
        /// value maps to 其他. A null argument throws.
        /// </summary>
        protected override ClientPlatformType GetPlatform(string clientPlatformType)
        {
            switch (clientPlatformType.ToLower())
            {
                case "android": return ClientPlatformType.安卓;
                case "ios": return ClientPlatformType.IOS;
                case "ipad": return ClientPlatformType.IOS;
                case "pc_web": return ClientPlatformType.PCWeb;
            }
            return ClientPlatformType.其他;
        }
        /// <summary>
        /// Maps the numeric identity codes from chat messages (120, 90, 60, 30) to roles; any other
        /// code gives 其他.
        /// </summary>
        protected override RoleType GetRole(string role)
        {
            switch (role.ToLower())
            {
                case "120": return RoleType.超管;
                case "90": return RoleType.主播;
                case "60": return RoleType.房管;
                case "30": return RoleType.观众;
            }
            return RoleType.其他;
        }

        /// <summary>
        /// Returns true as soon as the worker thread starts, before any connection is made; each
        /// call starts another thread running main.
        /// </summary>
        public override bool start()
        {
            base.start();
            isStop = false;
            Thread objThread = new Thread(main);
            objThread.Start();
            return true;
        }
        /// <summary>
        /// Only raises the flag. The worker finishes its current blocking read or sleep slice
        /// before it notices, then closes the socket and resets the state.
        /// </summary>
        public override bool stop()
        {
            base.stop();
            isStop = true;
            return true;
        }

        /// <summary>
        /// Decodes a received buffer as UTF-8 text for the string-based parser in analyseDanmu.
        /// </summary>
        private string getData(byte[] data,int length)
        {
            string dataStr = string.Empty;
            // Every zero byte in the whole buffer is overwritten in place with a space, not just
            // the first length bytes, so binary framing bytes become whitespace in the decoded
            // text.
            for (int k = 0; k < data.Length; k++)
            {
                if (data[k] == 0)
                {
                    data[k] = 0x20;
                }
            }

            // Only the first length bytes are decoded; older data still held in the reused buffer
            // past that point is ignored.
            dataStr = Encoding.UTF8.GetString(data, 0, length);
            return dataStr;
        }
        /// <summary>
        /// Turns a numeric level into a tier name plus a rank, five levels per tier, and returns
        /// the tier name through userGradName.
        /// </summary>
        protected override string GetGradeString(string grade, out string userGradName)
        {

            // A non-numeric grade throws FormatException here; the only caller shown is inside
            // analyseDanmu's try block.
            int gid = int.Parse(grade);
            // Tier index, with each block of five levels forming a tier: levels 1–5 give 1, levels
            // 6–10 give 2.
            int big = (gid - 1) / 5 + 1;
            // Rank counts down within a tier. Level 7 gives big 2 and small 5-(7-5)+1 = 4, so the
            // result is "白银4". Level 1 gives "青铜5" and level 5 gives "青铜1".
            int small = 5 - (gid - (big - 1) * 5) + 1;



            string gradeName = "";
            switch (big)
            {
                case 1: gradeName = TEXT("青铜"); break;
                case 2: gradeName = TEXT("白银"); break;
                case 3: gradeName = TEXT("黄金"); break;
                case 4: gradeName = TEXT("铂金"); break;
                case 5: gradeName = TEXT("钻石"); break;
                case 6: gradeName = TEXT("大师"); break;
                case 7: gradeName = TEXT("宗师"); break;
                case 8: gradeName = TEXT("王者"); break;
                case 9: gradeName = TEXT("至尊"); break;
            }
            userGradName = gradeName;
            // Levels above 45 give big 10 or more, which matches no case, so only the number is
            // returned and the name is empty. Level 0 gives big 1 and small 6 because integer
            // division truncates toward zero.
            return gradeName + small;

        }

        /// <summary>
        /// Extracts the messages it recognises from a chunk of received text, one per call, and
        /// recurses on the rest of the chunk. It returns false when no message is found or when
        /// parsing throws.
        /// </summary>
        private bool analyseDanmu(string oris)
        {
            try
            {
                string nextMsg = string.Empty;

                string str = oris;

                // The message type is read by plain text search for the "type" key and its quoted
                // value rather than by parsing the whole chunk, because one read may hold several
                // concatenated messages and framing bytes.
                string header = "\"type\":\"";
                int headerIndex = str.IndexOf(header);
                if(headerIndex<0)return false;
                str = str.Substring(headerIndex + header.Length);
                int checkIndex = str.IndexOf(TEXT("\""));
                if (checkIndex < 0) return false;
                string tag = str.Substring(0, checkIndex);


                // The closing sequence depends on how deeply the message type nests its JSON: chat
                // (1), bamboo (206) and viewer count (207) messages end at the first "}}", and
                // gift (306) messages at the first "}}}".
                string tail = TEXT("}}");
                switch (tag)
                {
                    case "1":
                    case "206":
                    case "207":
                        tail = TEXT("}}");
                        break;
                    case "306":
                        tail = TEXT("}}}");
                        break;
                    default:
                        // Unknown types are skipped by searching for the next "type" key after
                        // this one. If none is found the whole chunk is rejected, and the
                        // recursive result becomes the return value.
                        int nextIndex = str.IndexOf(header);
                        return nextIndex >= 0 && analyseDanmu(str.Substring(nextIndex));
                }

                // The first match of tail after the type value is treated as the end of the
                // message, so the message body must not contain that sequence any earlier.
                int tailIndex = str.IndexOf(tail);
                if (tailIndex < 0||tailIndex-headerIndex<0)
                {
                    return false;
                }
                // Rebuilds one standalone JSON object from the cut-out text. The key type is
                // unquoted, which Json.NET's default reader accepts.
                string json = "{type:\"" + str.Substring(0, tailIndex) + tail;
                switch (tag)
                {
                    case "1":
                        {
                            {
                                JObject obj = null;
                                obj = (JObject)JsonConvert.DeserializeObject(json);
                                string userMsg = obj[TEXT("data")][TEXT("content")].ToString().Trim();
                                string userId = obj[TEXT("data")][TEXT("from")][TEXT("rid")].ToString();
                                string userName = obj[TEXT("data")][TEXT("from")][TEXT("nickName")].ToString();
                                string PlatForm = obj[TEXT("data")][TEXT("from")][TEXT("__plat")].ToString();
                                string RoleStr = obj[TEXT("data")][TEXT("from")][TEXT("identity")].ToString();
                                var fromObj =((JObject)obj[TEXT("data")][TEXT("from")]).Value<JObject>();
                                var RoleType = GetRole(RoleStr);
                                // A non-zero sp_identity overrides the role from identity with 特殊;
                                // when the property is absent, the identity mapping stands.
                                if (fromObj.Property(TEXT("sp_identity"))!=null)
                                {
                                    int isSp = int.Parse(fromObj["sp_identity"].ToString());
                                    if (isSp != 0) RoleType = RoleType.特殊;
                                }
                               
                                DanmuItem item = new DanmuItem(json, userName, userId, GetPlatform(PlatForm),RoleType , GetFace(userMsg));

                                item.userGrade = obj[TEXT("data")][TEXT("from")][TEXT("level")].ToString();
                                // GetGradeString fills userGradeName through its out parameter and
                                // returns the tier name with its rank, which is shown in square
                                // brackets.
                                item.userGradeShow = string.Format(TEXT("[{0}]"), GetGradeString(item.userGrade, out item.userGradeName));
                              
                                // The queue itself is the lock object, so any other code touching
                                // danmus must lock it too.
                                lock (danmus)
                                {
                                    danmus.Enqueue(item);
                                }
                                break;
                            }
                        }
                       
                    case "206":
                        {
                            JObject obj = null;
                            obj = (JObject)JsonConvert.DeserializeObject(json);

                            string userName = obj[TEXT("data")][TEXT("from")][TEXT("nickName")].ToString();
                            string giftName = TEXT("竹子");
                            // Bamboo messages carry only a count in content; the gift name is
                            // fixed to the free unit and combo is 0.
                            int giftNum = int.Parse(obj[TEXT("data")][TEXT("content")].ToString());

                            GiftItem gift = new GiftItem(json, userName, giftName, giftNum, 0, platform);
                           
                            lock (danmus)
                            {
                                danmus.Enqueue(gift);
                            }
                            break;
                        }
                    case "306":
                        {
                            JObject obj = null;
                            obj = (JObject)JsonConvert.DeserializeObject(json);

                            string userName = obj[TEXT("data")][TEXT("from")][TEXT("nickName")].ToString();
                            string giftName = obj[TEXT("data")][TEXT("content")][TEXT("name")].ToString();
                            string comboNum = obj[TEXT("data")][TEXT("content")][TEXT("combo")].ToString();


                            int num = 0;
                            // A combo that is missing or not positive according to
                            // Common.getIntFromString is recorded as -1; the quantity itself comes
                            // from the separate count field.
                            if (Common.getIntFromString(comboNum) > 0)
                            {
                                num = Common.getIntFromString(comboNum);
                            }
                            else
                            {
                                num = -1;
                            }

                            int combo = num;

                            int realGiftNum = int.Parse(obj[TEXT("data")][TEXT("content")][TEXT("count")].ToString());


                            GiftItem gift = new GiftItem(json, userName, giftName, realGiftNum, combo, platform);

                         
                            lock (danmus)
                            {
                                danmus.Enqueue(gift);
                            }


                            break;
                        }
                    // Viewer-count messages update room.OnlineView directly. A failed TryParse
                    // sets it to 0, which lets the next refreshRoomInfo fill it from the room API.
                    case "207": {


                            JObject obj = null;
                            obj = (JObject)JsonConvert.DeserializeObject(json);
                            string onlinenum = obj[TEXT("data")][TEXT("content")].ToString();
                            long.TryParse(onlinenum, out room.OnlineView);
                            refreshRoom();


                            break;
                        }
                    default: return false;
                }

                // dowork runs once for each recognised message, after its item has been queued or
                // the room has been refreshed.
                dowork();
                // The rest of the chunk is taken from the original input, after the first
                // occurrence of tail in it, and parsed by recursion. An exception in any message
                // is logged and ends parsing of that chunk.
                nextMsg = oris.Substring(oris.IndexOf(tail) + tail.Length).Trim();
                if (!string.IsNullOrEmpty(nextMsg))
                {
                    analyseDanmu(nextMsg);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return false;
            }
        }
       

        /// <summary>
        /// Refreshes gift total, viewer count and fan count from the room API, at most once per
        /// refreshTime, and only when isNeedRefreshRoominfo is set.
        /// </summary>
        private void refreshRoomInfo()
        {
            if (isNeedRefreshRoominfo == false)
            {
                return;
            }
            long nowTime = Common.GetTimeStamp();
            if (nowTime - infoRefreshTime>= refreshTime)
            {
                try
                {


                    string infoUrl = string.Format(TEXT(@"http://www.panda.tv/api_room?roomid={0}&pub_key=&_={1}"),
                     room.RoomName, nowTime);

                    string ret = Common.HttpGetConnectToServer(infoUrl);

                    JObject obj = null;
                    obj = (JObject)JsonConvert.DeserializeObject(ret);
                    string bamboo = obj[TEXT("data")][TEXT("hostinfo")][TEXT("bamboos")].ToString();
                    // The host's bamboo total is used as the room's gift total.
                    double.TryParse(bamboo, out room.GiftTotal);


                    string viewers = obj[TEXT("data")][TEXT("roominfo")][TEXT("person_num")].ToString();
                    // The API's viewer count is used only while no positive count has arrived, so
                    // live 207 messages take priority once they set a value.
                    if (room.OnlineView <= 0)
                    {
                        long.TryParse(viewers, out room.OnlineView);
                    }
                    string fans = obj[TEXT("data")][TEXT("roominfo")][TEXT("fans")].ToString();
                    long.TryParse(fans, out room.Fans);

                    base.refreshRoom();
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                }
                // The timestamp is updated even when the request fails, so a failed refresh is not
                // retried until a full interval has passed.
                infoRefreshTime = nowTime;
            }
        }
        /// <summary>
        /// Worker-thread loop. The outer loop reconnects after errors or restart requests; the
        /// inner loop keeps one TCP session alive. It exits only when isStop is set, when
        /// autoRestart is false at a check, or on the fatal cases that break out directly.
        /// </summary>
        private void main() { 
            try
            {
                // autoRestart must be true when the thread starts, or main falls straight through
                // to the cleanup below without connecting.
                while (!isStop && autoRestart)
                {
                    try
                    {
                        report(TEXT("开始连接..."));
                        // With no room id there is nothing to retry, so the loop is left with the
                        // error state, which triggers disconnect after the loop.
                        if (string.IsNullOrEmpty(room.RoomName))
                        {
                            error(TEXT("未输入房间号或出错，如需帮助请加群"));
                            state = State.错误已经停止;
                            break;
                        }


                        string host = "";
                        string port = "";
                        string roomid = "";
                        string appid = "";
                        string sign = "";
                        string ts = "";
                        bool getRoomSuccess = false;
                        // Two-step lookup: the first API returns a room id, timestamp and
                        // signature, and the second uses them to return the chat server list and
                        // fresh credentials for the TCP login.
                        try
                        {
                            string infoUrl = string.Format(TEXT(@"http://static.api.m.panda.tv/index.php?method=chat.chatinfo&roomid={0}&rid=0&__plat=barragetool&__version=1.0.4.1029"),
                                 room.RoomName);
                            string ret = Common.HttpGetConnectToServer(infoUrl);
                            JObject obj = null;
                            JObject infoObj = null;

                            obj = (JObject)JsonConvert.DeserializeObject(ret);
                            infoObj = (JObject)obj[TEXT("data")];
                            roomid = infoObj[TEXT("rid")].ToString();
                            ts = infoObj[TEXT("ts")].ToString();
                            sign = infoObj[TEXT("sign")].ToString();


                            infoUrl = string.Format(TEXT(@"http://api.homer.panda.tv/chatroom/getinfo?rid={0}&roomid={1}&retry=0&sign={2}&ts={3}&__plat=barragetool&__version=1.0.4.1029"),
                               roomid, room.RoomName,sign,ts);
                            ret = Common.HttpGetConnectToServerForPanda(infoUrl);
                            
                            obj = (JObject)JsonConvert.DeserializeObject(ret);
                            infoObj = (JObject)obj[TEXT("data")];


                            JArray chatAddrArray = (JArray)obj[TEXT("data")][TEXT("chat_addr_list")];
                            // Only the first server in chat_addr_list is used, and it must have
                            // the form host:port.
                            string[] ipAndPort = chatAddrArray[0].ToString().Split(':');
                            host = ipAndPort[0];
                            port = ipAndPort[1];
                            roomid = infoObj[TEXT("rid")].ToString();
                            appid = infoObj[TEXT("appid")].ToString();
                            sign = infoObj[TEXT("sign")].ToString();
                            ts = infoObj[TEXT("ts")].ToString();


                            getRoomSuccess = true;
                        }
                        catch (Exception)
                        {
                            getRoomSuccess = false;
                        }
                        // Room lookup failures wait 5 seconds and restart the outer loop, fetching
                        // the room info again.
                        if(!getRoomSuccess)
                        {
                        
                            error(TEXT("房间信息获得失败，请检查网络，5秒后将自动重连，如需帮助请加群")+qqNumber);
                            state = State.错误已经停止; 
                            Thread.Sleep(5000); continue;
                        }


                        TcpClient tc = null;
                        NetworkStream stream = null;

                        byte[] readBuffer = new byte[4096];
                        int readSize = 0;
                        string dataString = String.Empty;

                        try
                        {
                            // Forces an immediate room-info refresh for the new session, whatever
                            // the last refresh time was.
                            infoRefreshTime = 0;

                           
                            refreshRoomInfo();

                            tc = new System.Net.Sockets.TcpClient(host, int.Parse(port));
                            EndPoint remoteEP = tc.Client.RemoteEndPoint;
                            stream = tc.GetStream();
                          
                            if (stream != null)
                            {
                                report(TEXT("连接成功"));
                            }
                            else
                            {
                                error(TEXT("******当前主播不在线或连接失败******"));
                                state = State.错误已经停止;
                                break;
                            }


                            // Login packet: a 6-byte header followed by the ASCII credential text.
                            byte[] header = new byte[6];

                            header[1] = 6;
                            header[3] = 2;
                            string authString = String.Format(TEXT("u:{0}@{1}\nk:1\nt:30\nts:{2}\nsign:{3}\nauthtype:3"),
                                 roomid,appid, ts,sign);
                            byte[] authBytes = Encoding.ASCII.GetBytes(authString);
                            byte[] requestPack = new byte[header.Length + authBytes.Length];
                            // The length goes into a single byte, so only its low 8 bits are sent.
                            // ASCII encoding gives one byte per character, so the character count
                            // equals the byte count.
                            header[5] = (byte)authString.Length;
                            header.CopyTo(requestPack, 0);
                            authBytes.CopyTo(requestPack, header.Length);
                            stream.Write(requestPack, 0, requestPack.Length);

                            readSize = stream.Read(readBuffer, 0, readBuffer.Length);
                            // Reads of 22 bytes or fewer are not passed to the parser; this
                            // threshold also applies in the receive loop below.
                            if (readSize > 22)
                            {
                                dataString = getData(readBuffer, readSize);
                                analyseDanmu(dataString);
                            }

                            

                            // Reached only after the login packet has been written and the first
                            // read has returned.
                            connectFinish();
                        }
                        catch (Exception ex)
                        {
                            if (tc != null)
                            {
                                tc.Close();
                            }
                            error(TEXT("发生错误:") + ex.Message + TEXT("。请重试，如需帮助可加群求助,5秒后自动重连。"));
                            state = State.错误已经停止; 
                            Thread.Sleep(5000); continue;
                        }

                        while (!isStop)
                        {
                            try
                            {
                                // A restart request closes the socket and breaks to the outer
                                // loop, so the next session repeats both HTTP lookups and the
                                // login.
                                if (restartNow)
                                {
                                    try
                                    {
                                        tc.Close();
                                    }
                                    catch (Exception) { }


                                    report(TEXT("重新连接中..."));
                                    Thread.Sleep(1000);
                                    restartNow = false;
                                    break;
                                }
                                try
                                {
                                    // Each cycle sends a 4-byte heartbeat and then blocks on Read,
                                    // so the loop advances only when the server sends data or the
                                    // socket fails.
                                    byte[] heartBytes = new byte[4];
                                    heartBytes[1] = 6;
                                    stream.Write(heartBytes, 0, heartBytes.Length);


                                    readSize = stream.Read(readBuffer, 0, readBuffer.Length);
                                }
                                catch(Exception ex)
                                {
                                    try
                                    {
                                        tc.Close();
                                    }
                                    catch (Exception) { }
                            
                                    Log(ex.Message);
                                    // A failed write or read closes the socket, waits 5 seconds
                                    // and reconnects through the outer loop.
                                    error(TEXT("连接中断，5秒后将重试"));

                                    Thread.Sleep(5000);
                                    break;
                                }

                                if (readSize > 22)
                                {
                                    dataString = getData(readBuffer, readSize);
                                    analyseDanmu(dataString);
                                }
                                // Sleeps in 50 ms slices so a stop request is noticed within about
                                // 50 ms instead of after the full sleepTime.
                                for (int time = 0; time < sleepTime&&!isStop; time += 50)
                                {
                                    Thread.Sleep(50);
                                }
                              
                                // Other exceptions in a cycle are logged and the session continues
                                // with the next heartbeat.
                                checkit();


                                refreshRoomInfo();
                            }
                            catch (Exception loopEx)
                            {
                                Log(loopEx.Message);
                            }
                        }
                        // Reached when isStop ends the inner loop or a break requests a reconnect;
                        // closing an already closed client is harmless here.
                        tc.Close();
                    }
                    catch (Exception ex1)
                    {
                        report("发生错误,5秒后重连:" + ex1.Message);
                        Thread.Sleep(5000);
                    }

                }

            }
            catch (Exception ex)
            {
                error(TEXT("发生错误:") + ex.Message + TEXT("。请重试，如需帮助可加群求助"));
                state = State.错误已经停止;
            }

            // Only error exits call disconnect; a normal stop skips it. Either way the state ends
            // as 未开始.
            if (state == State.错误已经停止)
            {
                disconnect();
            }

            state = State.未开始;
        }
        /// <summary>
        /// Checks that the browser cookies for url belong to a logged-in user and stores what Send
        /// needs: the host's rid as hostid, plus the user's token, nickname (in SenderName) and rid
        /// (in userid).
        /// </summary>
        public override bool CheckCookie(string url)
        {
            string cookie = Common.GetCookies(url);
            if (string.IsNullOrEmpty(cookie)) return false;

            try
            {
                string infoUrl = string.Format(TEXT(@"http://www.panda.tv/api_room?roomid={0}&pub_key=&_={1}"),
                    room.RoomName, Common.GetTimeStamp2());

                string ret = Common.HttpGetConnectToServer(infoUrl);
                if (string.IsNullOrEmpty(ret)) return false;
                JObject obj = null;
                obj = (JObject)JsonConvert.DeserializeObject(ret);
                // Fetched without cookies; only the host's rid is taken from the room API
                // response.
                hostid = obj[TEXT("data")][TEXT("hostinfo")][TEXT("rid")].ToString();


                infoUrl = string.Format(TEXT(@"http://www.panda.tv/ajax_get_myinfo?option=bamboos%2Cishost%2Cisbanned%2Cexp&roomid={0}&_={1}"),
                    room.RoomName, Common.GetTimeStamp2());

                ret = Common.HttpGetConnectToServer(infoUrl, cookie);
                if (string.IsNullOrEmpty(ret)) return false;
                obj = (JObject)JsonConvert.DeserializeObject(ret);
                // Fields are assigned one by one, so a failure partway leaves earlier fields
                // already updated while the method returns false.
                token = obj[TEXT("data")][TEXT("token")].ToString();
                SenderName = obj[TEXT("data")][TEXT("nickName")].ToString();
                userid = obj[TEXT("data")][TEXT("rid")].ToString();
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Posts one chat message to the room using the cookies for url and the credentials stored
        /// by CheckCookie. It returns true only when the response text contains "errno":0.
        /// </summary>
        public override bool Send(string url, string message)
        {
  
            try
            {
                // Removes every lowercase "plu" before the length check, so the limit applies to
                // the cleaned text.
                message = message.Replace(TEXT("plu"), "");
                // Truncation counts characters before URL escaping, so the encoded content may be
                // much longer than SendMaxLength.
                if (message.Length > SendMaxLength)
                {
                    message = message.Substring(0, SendMaxLength);
                }
                string cookie = Common.GetCookies(url);

                string roomidSend = room.RoomName;

                // When url is exactly that room page, the room number written in the literal is
                // used instead of room.RoomName.
                if (url == TEXT("http://www.panda.tv/96885")) roomidSend = TEXT("96885");

                string tTime = Common.GetTimeStamp2().ToString();


                // A page-view hit is sent first with the same timestamp and user id. If it fails,
                // an error is reported but the message is still sent.
                string pvUrl = String.Format("http://o.stat.panda.tv/Hit/Proc?prj=pandatv&__plat=pc_web&uri=http://www.panda.tv/{0}/&btime={1}&uid={2}&sec=60&loc=pc_web|www.panda.tv/{0}", roomidSend, tTime, userid);
                string pvRet = Common.HttpGetConnectToServerForPanda(pvUrl, cookie, url);
                if (string.IsNullOrEmpty(pvRet))
                {
                        error("刷新状态时发生错误");                 
                }


                string contentSend = Uri.EscapeDataString(message);

                string sendUrl = string.Format(TEXT(@"http://www.panda.tv/ajax_send_group_msg?token={0}&roomid={1}&type=1&content={2}&hostid={3}&_={4}"),
                    token, roomidSend, contentSend, hostid, tTime);

                string sendRet = Common.HttpGetConnectToServerForPanda(sendUrl, cookie, url);

                // Success is judged by text search rather than JSON parsing. A null response
                // throws here and is caught below, returning false.
                if (sendRet.IndexOf("\"errno\":0") == -1)
                {
                    Log(sendRet);
                    if (sendRet.IndexOf(TEXT("不符合")) >= 0)
                    {
                        error(TEXT("发言文字被平台拒绝，可能是包含违规关键词"));
                        return false;
                    }
                    else if (sendRet.IndexOf(TEXT("user not login")) >= 0)
                    {
                        error(TEXT("发言发送失败，答谢账号已经登出，请打开内置浏览器检查。"));
                        return false;
                    }
                    else if (sendRet.IndexOf(TEXT("token")) >= 0)
                    {
                        error(TEXT("发言发送失败，请手动点击房管发言帐号检查按钮，进行检查和更新"));
                        return false;
                    }
                    else if (sendRet.IndexOf(TEXT("frequently")) >= 0)
                    {
                        error(TEXT("发言发送过快失败..."));
                        return false;
                    }
                    else
                        error(TEXT("发言发送失败。"));
                    // The categories are checked in order and each reports a different error, but
                    // every failed response returns false.
                    return false;
                }
            

                
            }
            catch (Exception ex)
            {
                // Any exception, including failures while reading cookies or building the request,
                // makes the send report false.
                Log(ex.Message);
                return false;
            }
            return true;
        }
    }
}
