/*
 * Base is the abstract core of a live-room message (Danmu) platform client: it holds the
 * connection State, the callbacks set by init, a shared Danmu queue, and platform and room info,
 * while subclasses supply URL parsing, roles, client platforms, faces and cookies. init must run
 * before report, error or dowork, because those invoke their delegates without a null check. Log,
 * checkit, connectFinish and refreshRoom do check first. start and restart move state to 连接中,
 * connectFinish moves it to 运行中, and stop returns it to 未开始.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Text.RegularExpressions;

namespace Platforms
{
    public abstract class Base
    {

        public enum State
        {
            /// <summary>
            /// FinishLoop shares the value 0 with 未开始, so the two compare equal; 运行中并且无法发送 is fixed
            /// at 4, which makes 错误已经停止 5.
            /// </summary>
            未开始,连接中,运行中,停止中,运行中并且无法发送=4,错误已经停止,FinishLoop=未开始
        }
        public enum RoleType
        {
            主播, 观众, 房管, 超管, 特殊,其他,小葫芦
        }
        public enum ClientPlatformType
        {
            /// <summary>
            /// The gaps group values: 没有=0, PCWeb=1, PC客户端=2, then 安卓=11, IOS=12, 手机=13, and 其他=21.
            /// </summary>
            没有,PCWeb,PC客户端,安卓=11,IOS,手机=13,其他=21
        }
        public delegate void reportDelegate(string message);
        public delegate void errorDelegate(string message);
        public delegate void doWorkDelegate(Queue<Danmu> danmus);
        public delegate void logDelegate(string message);
        public delegate void checkThanksDelegate();
        public delegate void refreshinfoDelegate();
        public delegate void enableConnectState();
        public bool isDebug;
        public bool isNeedRefreshRoominfo =true;
        public State state;
        protected bool isNeedSend;
        protected bool restartNow;
        private reportDelegate reportMessage;
        private errorDelegate errorMessage;
        private doWorkDelegate danmuDowork;
        private logDelegate log;
        public checkThanksDelegate check;
        public refreshinfoDelegate refreshinfo;
        public enableConnectState enableConnect;
        
        /// <summary>
        /// The same queue instance is passed to the dowork callback, so whatever the callback
        /// dequeues is gone from this queue too.
        /// </summary>
        public Queue<Danmu> danmus =new Queue<Danmu>();
        public PlatformInfo platform =new PlatformInfo();
        public RoomInfo room =new RoomInfo();
        protected bool  canShowGrade=true;
        public int defaultShowGradeDanmu = 10;
        public int defaultShowGradeGift = 10;
        protected bool autoRestart = true;
        private int sleepTimeValue = 100;
        /// <summary>
        /// initPlatForm is virtual, so a subclass override runs here before the subclass's own
        /// constructor body and field setup have finished.
        /// </summary>
        public Base()
        {
            initPlatForm();
        }
        /// <summary>
        /// Stores the callbacks that report, error, dowork and Log use later; the base version
        /// always returns true.
        /// </summary>
        public virtual bool init(reportDelegate report,errorDelegate error,doWorkDelegate dowork,bool isNeedSend ,logDelegate log)
        {
            reportMessage = report;
            errorMessage = error;
            danmuDowork = dowork;
            this.log = log;
            this.isNeedSend = isNeedSend;
            return true;
        }
        public virtual bool dowork()
        {
            danmuDowork(danmus);
            return true;
        }
        public virtual bool start()
        {
            state = State.连接中;
            return true;
        }
        public virtual void disconnect()
        {
            connectFinish();
        }
        public virtual bool stop()
        {
            state = State.未开始;
            return true;
        }
        /// <summary>
        /// Only sets restartNow and the new RoomName; subclasses must check restartNow to actually
        /// reconnect.
        /// </summary>
        public virtual bool restart(string newRoomName)
        {
            state = State.连接中;
            room.RoomName = newRoomName;
            restartNow = true;
            return true;
        }
        protected virtual void connectFinish() 
        {
            state = State.运行中;
            if (enableConnect != null) 
            {
                enableConnect();
            }
        }
        protected virtual bool initPlatForm()
        {
            platform.gifts.Clear();
            return true;
        }
        public virtual void report(string message)
        {
            reportMessage(message);
        }
        public virtual void error(string message)
        {
            errorMessage(message);
        }
        public virtual bool initGift()
        {
            return true;
        }
        private string SenderNameVale = "";
        /// <summary>
        /// The setter URL-decodes its input, so "a%20b" and "a+b" are both stored as "a b".
        /// </summary>
        public string SenderName { get {
            return SenderNameVale;
        } set {
            SenderNameVale=HttpUtility.UrlDecode(value);
        } }
        public virtual void Log(string message)
        {
            if (log != null)
            {
                log(message);
            } 
        }
        protected virtual void checkit()
        {
            if (check != null)
            {
                check();
            }
        }
        public int sleepTime
        {
            get { return this.sleepTimeValue; }
            set { this.sleepTimeValue = value; }
        }
        /// <summary>
        /// The base version returns grade unchanged and sets the out string to "".
        /// </summary>
        protected virtual string GetGradeString(string grade,out string GetGradeString)
        {
            GetGradeString = "";
            return grade;
        }
        public virtual bool Send(string url, string message)
        {
            return true;
        }
        public int cd = 2;
        /// <summary>
        /// Hands back the current cd field, which defaults to 2, through the out parameter.
        /// </summary>
        public virtual bool Send(string url, string message,out int cd)
        {
            cd = this.cd;
            return true;
        }
        protected virtual string GiftNumerToString(long giftnumber)
        {
            return giftnumber.ToString();
        }
        /// <summary>
        /// Returns true only when a refreshinfo callback is attached and has been invoked.
        /// </summary>
        public virtual bool refreshRoom()
        {
            if (refreshinfo != null) 
            {
                refreshinfo();
                return true;
            }
            return false;
        }
        protected abstract ClientPlatformType GetPlatform(string platform);
        protected abstract String GetFace(string msg);
        protected abstract RoleType GetRole(string role);
        public abstract string getGiftTotalShort(object total);
        public abstract string PlatFormBaseURL { get; }
        public abstract bool CheckCookie(string url);
        protected abstract string urlCheck { get; }
        /// <summary>
        /// Returns capture group 1 of the subclass's urlCheck pattern, so with a pattern like
        /// room/(\d+) the input "x/room/123" yields "123". Input that does not match is returned
        /// unchanged, which lets a bare ID pass straight through.
        /// </summary>
        public virtual string GetRoomID(string url)
        {
            Regex regex=new Regex(this.urlCheck);
            if (regex.IsMatch(url))
            {
                return regex.Match(url).Groups[1].Value;
            }
            return url;
        }

        public int refreshTime = 20;
    }
}
