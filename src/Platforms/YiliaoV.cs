/*
 * Connects to a room's danmaku WebSocket and turns its text messages into queued DanmuItem entries
 * and online counts. start launches main on a new thread. main opens a socket for the room's
 * channel, then loops running dowork and checkit, sends a heart message on a timer, and treats a
 * missing status reply as a lost link that leads to a reconnect. ws_OnMessage is attached to each
 * new socket and splits every message at its first colon into an action and a payload. The isStop
 * flag, set by start and stop, ends main's loops.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Collections;
using System.Web.Script.Serialization;
using WebSocketSharp;

namespace Platforms {
    public class YiliaoV : Base
    {
        private bool isConnecting;
        private bool isJoinedRoom;

      

        public event DanmuHandler OnReceiveDanmu;

       
        public event OnlineHandler OnReceiveOnline;

      

        /// <summary>
        /// Pairs a flag with the timestamp taken when the instance is created.
        /// </summary>
        class Data
        {
            public long timestamp;
            public string flag = "";
            public Data(string flag)
            {
                this.flag = flag;
                this.timestamp = global::Danmu.Common.GetTimeStamp();
            }
        }

     

        HashSet<string> hashSet = new HashSet<string>();
        Queue<Data> queue = new Queue<Data>();

       
        public delegate void DanmuHandler(YiliaoV.DanMuData data);
        public delegate void OnlineHandler(int number);

        public class DanMuData
        {
            public long createTime { get; set; }
            public string text { get; set; }
            public string userName { get; set; }
            public string headPhoto { get; set; }
            public string userId { get; set; }
        }
        /// <summary>
        /// Heartbeat timing in seconds: a heart is sent every heartSecond, and a reply must arrive
        /// within heartOverSecond after a send.
        /// </summary>
        int heartSecond = 40;
        int heartOverSecond = 20;
        string token = string.Empty;
        string hostid = string.Empty;
        string sendBaseURL = TEXT("http://mb.tga.plu.cn");
        /// <summary>
        /// Set to the length of the digit literal; Send cuts longer messages down to this many
        /// characters.
        /// </summary>
        int SendMaxLength = TEXT("1234567890123456789012345678901234567890123456789012345678901234567890123456789012345678901234567890").Length;
        public YiliaoV(string roomName)
        {
            // The value returned by GetRoomID becomes the channel in the socket URL that main
            // builds.
            room.RoomName = GetRoomID(roomName);

            this.defaultShowGradeDanmu = 20;
            this.defaultShowGradeGift = 1;         
            loginToken = this.token;
        }
        public override string PlatFormBaseURL { get { return TEXT("http://www.yxvzb.com/"); } }
        /// <summary>
        /// The optional group captures the id value that follows detail?id= in a course detail
        /// link.
        /// </summary>
        protected override string urlCheck { get { return TEXT(@"yxvzb.com/course/detail\?id=([a-zA-Z0-9\-]+)?"); } }
        
        public override string getGiftTotalShort(object obj)
        {
            string str = "";
            // Unboxing throws unless obj holds a double; the int cast drops the fraction toward
            // zero, so 12.9 gives "12" and -1.5 gives "-1".
            double total = (double)obj;
            str = string.Format(TEXT("{0:d}"), (int)total);//去掉所有小数
            return str;
        }

        protected override bool initPlatForm()
        {
            base.initPlatForm();
            platform.DefaultGiftUnit = TEXT("");
            platform.freeGiftUnit = TEXT("");
            platform.payGiftUnit = TEXT("");
            return true;
        }


        protected override ClientPlatformType GetPlatform(string clientPlatformType)
        {
            clientPlatformType = clientPlatformType.ToLower();
           
            // Every client is reported as PCWeb, whatever string is passed in.
            return ClientPlatformType.PCWeb;
        }

        protected RoleType GetRoleIsAdmin(string role)
        {
            return RoleType.观众;
        }
        protected override RoleType GetRole(string role)
        {
            // Every sender is given RoleType.观众.
            return RoleType.观众;
        }
        protected override string GetFace(string msg)
        {
            return msg;
        }
        public override bool start()
        {
           
            base.start();
            isStop = false;
            // main runs on its own thread so start returns at once; isStop is cleared beforehand
            // so main's loops can run.
            Thread th = new Thread(main);
            th.Start();
            return true;
        }

        public override bool stop()
        {
            // Closing the socket and setting isStop make main leave its loops, after which main
            // sets state to 未开始.
            disconnectSocket();
            base.stop();
            isStop = true;
            return true;
        }
        WebSocket ws = null;
        private string loginToken;
        bool isStop = false;
        private void ws_OnMessage(object sender, WebSocketSharp.MessageEventArgs e)
        {
            // Messages have the form action:payload; the action is lowercased and the payload is
            // everything after the first colon, so online:35 gives action online and payload 35.
            int indexOf = e.Data.IndexOf(':');
            string action = e.Data.Substring(0, indexOf).ToLower();
          
            if (action == "danmaku") 
            {
                try
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // The payload is parsed as JSON into DanMuData, and a null result drops the
                    // message.
                    YiliaoV.DanMuData jo= serializer.Deserialize<YiliaoV.DanMuData>(e.Data.Substring(indexOf + 1));
                    if (jo == null)
                    {
                        return;
                    }
                    // If text, userName or userId is missing, Trim throws, and control falls
                    // through to the catch below.
                    string content = jo.text.Trim();
                    string nickName = jo.userName.Trim();
                    string userId = jo.userId.Trim();
                    
                    DanmuItem danmuinfo = new DanmuItem(e.Data, nickName, userId, GetPlatform(""), GetRole(""), content);
                    // Each enqueue is done under a lock on danmus, the queue shared with the rest
                    // of the class.
                    lock (danmus)
                    {
                        danmus.Enqueue(danmuinfo);
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // When JSON parsing fails, the raw payload becomes the text, with a fixed
                        // placeholder nickname and an empty user id.
                        string content = e.Data.Substring(indexOf + 1).Trim();
                        string nickName = "未知";
                        DanmuItem danmuinfo = new DanmuItem(e.Data, nickName, "", GetPlatform(""), GetRole(""), content);
                        lock (danmus)
                        {
                            danmus.Enqueue(danmuinfo);
                        }
                    }
                    catch (Exception ex1)
                    {

                    }
                }
            }
            else if(action=="online")
            {
                try {
                    // A non-numeric payload makes Convert.ToInt32 throw, and the empty catch
                    // ignores the message.
                    int online = Convert.ToInt32(e.Data.Substring(indexOf + 1));

                    room.OnlineView = online;
                    refreshRoom();
                } catch (Exception) { }
            }
            else if (action == "info")
            {
                try {
                    if (e.Data.ToLower() == "info:ok")
                    {
                        // main resets isConnecting before each new socket, so info:ok is reported
                        // and connectFinish called once per connection.
                        if (isConnecting) return;

                        isConnecting = true;
                        report("连接成功");
                        report("已加入房间:" + room.RoomName);
                        connectFinish();
                    }
                } catch (Exception) { }
            }
            else if ( action == "status" && e.Data.ToLower() == "status:success")
            {
                // A newer timestamp makes lastRecvHeart differ from lastSendHeart, which is how
                // main knows a reply arrived.
                lastRecvHeart = global::Danmu.Common.GetTimeStamp2();
            }
        }

        void main()
        {            
            try
            {
                // Reconnecting continues only while isStop is false and autoRestart is true; each
                // pass builds a new socket.
                while (!isStop && autoRestart)
                {
                    report(TEXT("连接中..."));
                    
                    
                    string wsUrl = "ws://danmu.yxvzb.com/ws?channel=" + room.RoomName;
                    // The old socket is closed and the heartbeat state is reset; with
                    // lastSendHeart at 0, the first pass sends a heart at once.
                    disconnectSocket();
                    isConnecting = false;
                    lastSendHeart = 0;
                    ws = new WebSocket(wsUrl);
                    ws.OnMessage += ws_OnMessage;
                    ws.Connect();
                    while (!isStop)
                    {
                        try
                        {
                            dowork();
                            int curSleep = 0;
                            // Sleeps in 50 ms steps up to sleepTime, so a stop request is seen
                            // within about 50 ms.
                            for (; curSleep < sleepTime && !isStop; curSleep += 50)
                            {
                                Thread.Sleep(50);
                            }
                            
                            checkit();
                            long time = global::Danmu.Common.GetTimeStamp2();
                            // Comparing against heartSecond * 1000 treats GetTimeStamp2 values as
                            // milliseconds; lastRecvHeart is set equal to the send time so that a
                            // reply can be detected.
                            if (time - lastSendHeart > heartSecond * 1000)
                            {
                                lastSendHeart = time;
                                lastRecvHeart = lastSendHeart;
                                if (ws != null)
                                    ws.Send(global::Danmu.Common.TEXT("heart"));
                            }
                            // Timeout check: a heart has been sent, no status reply has changed
                            // lastRecvHeart, and more than heartOverSecond * 1000 has passed; for
                            // example, a heart sent at 100000 that is still unanswered at 120001.
                            if (lastSendHeart > 0 && lastRecvHeart == lastSendHeart && time - lastSendHeart > heartOverSecond * 1000)
                            {
                                error(global::Danmu.Common.TEXT("当前主播不在线或连接失败..."));
                                
                                state = State.错误已经停止;
                                report("发生错误,5秒后重连");
                                Thread.Sleep(5000);
                                // After the 5 second wait, break leaves the inner loop, and the
                                // outer loop reconnects if autoRestart still holds.
                                break;
                            }
                        }
                        catch (Exception ex1)
                        {
                            // Errors inside one pass are only logged, so the loop keeps running.
                            Log(ex1.Message);
                        }
                    }
                    if (state == State.错误已经停止)
                        disconnect();
                }
            }
            catch (Exception ex)
            {
                error(TEXT("Error:") + ex.Message + TEXT(". Please try again."));
                state = State.错误已经停止;
            }
            // Once the loops end, an error state leads to one more disconnect before state returns
            // to 未开始.
            if (state == State.错误已经停止)
                disconnect();
            state = State.未开始;
        }
        public void disconnectSocket()
        {
            try
            {
                // Errors on close are swallowed, so stopping and reconnecting carry on.
                if (ws!=null) ws.Close();
               
            }
            catch (Exception ex)
            {

            }
        }

        public static string TEXT(string str)
        {
            return str;
        }
        public override bool CheckCookie(string url)
        {
            try
            {
                // No check is made, so every url is accepted.
                return true;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return false;
            }
        }
        private long lastSendHeart;
        private long lastRecvHeart;
        long infoRefreshTime = 0;
        public override bool Send(string url, string message)
        {
            try
            {
                cd = 3;

                // Messages longer than SendMaxLength are cut down to that length.
                if (message.Length > SendMaxLength)
                {
                    message = message.Substring(0, SendMaxLength);
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return false;
            }
            return true;
        }
    }
}
