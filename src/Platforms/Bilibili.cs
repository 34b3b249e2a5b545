using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Danmu;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platforms
{
    public class Bilibili : Base
    {
        #region 私有变量
        bool isStop = false;
        NetworkStream stream;
        TcpClient client;
        private long sendHeartTime = 0;                                    //上次发送心跳包的时间
        private long infoRefreshTime = 0;                                  //上次刷新房间信息的时间
        byte[] buffer = new byte[4096];
        List<byte> received = new List<byte>();                            //收到但还没有处理的数据
        #endregion

        #region 继承属性
        public Bilibili()
        {
            this.cd = 4;
            this.defaultShowGradeDanmu = 10;
            this.defaultShowGradeGift = 1;
        }

        public Bilibili(string roomName) : this()
        {
            this.room.RoomName = GetRoomID(roomName);
        }

        public override string PlatFormBaseURL
        {
            get
            {
                return "http://live.bilibili.com/";
            }
        }

        protected override string urlCheck
        {
            get
            {
                return "live.bilibili.com/([a-zA-Z0-9]+)?";
            }
        }

        public override string getGiftTotalShort(object obj)
        {
            double num = (double)obj;
            if (num >= 10000)
            {
                return (num / 10000).ToString("0.00") + "万";
            }
            return num.ToString();
        }

        protected override bool initPlatForm()
        {
            base.initPlatForm();
            platform.freeGiftUnit = "银瓜子";
            platform.payGiftUnit = "金瓜子";
            platform.DefaultGiftUnit = "金瓜子";
            return true;
        }

        protected override string GetFace(string msg)
        {
            return msg;
        }

        protected override ClientPlatformType GetPlatform(string clientPlatformType)
        {
            return ClientPlatformType.PCWeb;
        }

        protected override RoleType GetRole(string role)
        {
            return role == "1" ? RoleType.房管 : RoleType.观众;
        }
        #endregion

        #region 父类方法重载
        public override bool start()
        {
            base.start();
            isStop = false;
            Thread thd = new Thread(new ThreadStart(main));
            thd.Start();
            return true;
        }

        public override bool stop()
        {
            base.stop();
            isStop = true;
            return true;
        }

        /// <summary>
        /// 数据包：16字节的包头（大端：包长度、头长度16、版本1、操作码、序号1）和正文
        /// </summary>
        private static byte[] pack(int operation, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            byte[] result = new byte[16 + data.Length];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(result.Length)).CopyTo(result, 0);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)16)).CopyTo(result, 4);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)1)).CopyTo(result, 6);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(operation)).CopyTo(result, 8);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(1)).CopyTo(result, 12);
            data.CopyTo(result, 16);
            return result;
        }

        private static int readInt(byte[] data, int index)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, index));
        }

        void ReciveBack(IAsyncResult ar)
        {
            try
            {
                if (isStop)
                {
                    return;
                }
                int nCount = stream.EndRead(ar);
                if (nCount == 0)
                {
                    restartNow = true;
                    return;
                }
                received.AddRange(buffer.Take(nCount));
                analyseFrames();
                if (stream != null && state != State.未开始 && stream.CanRead)
                {
                    stream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReciveBack), null);
                }
            }
            catch (Exception ex)
            {
                if (!isStop)
                {
                    Log(ex.Message);
                    restartNow = true;
                }
            }
        }

        /// <summary>
        /// 处理收到的全部完整数据包，一次读取可能有多个包，不完整的包留到下次
        /// </summary>
        private void analyseFrames()
        {
            while (received.Count >= 16)
            {
                byte[] header = received.GetRange(0, 16).ToArray();
                int length = readInt(header, 0);
                int headerLength = (header[4] << 8) + header[5];
                if (length < headerLength || headerLength < 16)
                {
                    received.Clear();
                    break;
                }
                if (received.Count < length)
                {
                    break;
                }
                byte[] frame = received.GetRange(0, length).ToArray();
                received.RemoveRange(0, length);
                int operation = readInt(frame, 8);
                if (operation == 3)
                {
                    room.OnlineView = readInt(frame, headerLength);
                    refreshRoom();
                }
                else if (operation == 5)
                {
                    analyseDanmu(Encoding.UTF8.GetString(frame, headerLength, length - headerLength));
                }
            }
            dowork();
        }

        private bool analyseDanmu(string json)
        {
            try
            {
                JObject jo = (JObject)JsonConvert.DeserializeObject(json);
                switch (jo["cmd"].ToString())
                {
                    case "DANMU_MSG":
                        {
                            JToken info = jo["info"];
                            DanmuItem di = new DanmuItem(json, info[2][1].ToString(), info[2][0].ToString(), GetPlatform(""), GetRole(info[2][2].ToString()), GetFace(info[1].ToString()));
                            di.userGrade = info[4][0].ToString();
                            di.userGradeShow = string.Format("[UL{0}]", di.userGrade);
                            lock (danmus)
                            {
                                danmus.Enqueue(di);
                            }
                            break;
                        }
                    case "SEND_GIFT":
                        {
                            JToken data = jo["data"];
                            string giftName = data["giftName"].ToString();
                            if (!platform.isGiftExist(giftName))
                            {
                                platform.gifts.Add(new PlatformGift(data["giftId"].ToString(), giftName, (double)data["price"], data["coin_type"].ToString() == "silver"));
                            }
                            GiftItem gi = new GiftItem(json, data["uname"].ToString(), giftName, (int)data["num"], 0, platform);
                            lock (danmus)
                            {
                                danmus.Enqueue(gi);
                            }
                            break;
                        }
                    case "WELCOME":
                        {
                            JToken data = jo["data"];
                            JoinRoomItem ji = new JoinRoomItem(json, data["uname"].ToString(), "", "", data["uid"].ToString(), -1, "", ClientPlatformType.PCWeb);
                            lock (danmus)
                            {
                                danmus.Enqueue(ji);
                            }
                            break;
                        }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return false;
            }
        }

        private void refreshRoomInfo()
        {
            if (!isNeedRefreshRoominfo)
            {
                return;
            }
            long ts = Common.GetTimeStamp();
            if ((ts - infoRefreshTime) >= refreshTime)
            {
                try
                {
                    string s = Common.HttpGetConnectToServer("http://api.live.bilibili.com/room/v1/Room/get_info?room_id=" + room.RoomID);
                    JObject jo = (JObject)(JsonConvert.DeserializeObject(s));
                    long.TryParse(jo["data"]["online"].ToString(), out room.OnlineView);
                    long.TryParse(jo["data"]["attention"].ToString(), out room.Fans);
                    base.refreshRoom();
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                }
                infoRefreshTime = ts;
            }
        }

        private void SendBeatheart()
        {
            byte[] heart = pack(2, "");
            stream.Write(heart, 0, heart.Length);
        }

        /// <summary>
        /// 程序主体部分
        /// </summary>
        private void main()
        {
            try
            {
                while (!isStop && autoRestart)
                {
                    report("开始连接...");
                    if (string.IsNullOrEmpty(room.RoomName))
                    {
                        error("未输入房间号或出错，如需帮助请加群");
                        state = State.错误已经停止;
                        break;
                    }
                    try
                    {
                        //房间号转为真实的房间id
                        JObject jo = (JObject)JsonConvert.DeserializeObject(Common.HttpGetConnectToServer("http://api.live.bilibili.com/room/v1/Room/room_init?id=" + room.RoomName));
                        room.RoomID = jo["data"]["room_id"].ToString();
                        //弹幕服务器地址
                        jo = (JObject)JsonConvert.DeserializeObject(Common.HttpGetConnectToServer("http://api.live.bilibili.com/room/v1/Danmu/getConf?room_id=" + room.RoomID + "&platform=pc&player=web"));
                        string server = jo["data"]["host"].ToString();
                        int port = int.Parse(jo["data"]["port"].ToString());

                        infoRefreshTime = 0;
                        refreshRoomInfo();
                        client = new TcpClient(server, port);
                        stream = client.GetStream();
                        received.Clear();
                        long uid = (long)(1e14 + 2e14 * new Random().NextDouble());
                        byte[] join = pack(7, string.Format("{{\"roomid\":{0},\"uid\":{1}}}", room.RoomID, uid));
                        stream.Write(join, 0, join.Length);
                        stream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReciveBack), null);
                        report("连接成功");
                    }
                    catch (Exception ex)
                    {
                        if (client != null)
                        {
                            client.Close();
                        }
                        //连接失败休眠5秒后继续连接
                        error("发生连接错误。5秒后重连" + ex.Message);
                        Thread.Sleep(5000);
                        continue;
                    }
                    connectFinish();
                    sendHeartTime = 0;
                    while (!isStop)
                    {
                        try
                        {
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
                            //每30秒发送心跳
                            try
                            {
                                long ts = Common.GetTimeStamp();
                                if (ts - sendHeartTime >= 30)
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
                            for (int i = 0; i < sleepTime && !isStop; i += 50)
                            {
                                Thread.Sleep(50);
                            }
                            checkit();
                            refreshRoomInfo();
                        }
                        catch (Exception ex2)
                        {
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
            if (state == State.错误已经停止)
            {
                disconnect();
            }
            try
            {
                client.Close();
            }
            catch (Exception)
            {
            }
            state = State.未开始;
        }
        #endregion

        #region 发送弹幕
        public override bool CheckCookie(string url)
        {
            string cookie = Common.GetCookies(url);
            if (string.IsNullOrEmpty(cookie))
            {
                return false;
            }
            return false;
        }
        #endregion
    }
}
