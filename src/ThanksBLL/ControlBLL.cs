/*
 * Connects to a live-stream chat source picked by a platform code, sends gift items to a shared
 * thanks component and chat items to a keyword auto-reply component, and writes the combined text
 * to a display window. start calls startDanmu, which builds or restarts the platform source,
 * rebuilds the thanks object from ThanksBLL settings, and finally calls updateReplay to reload the
 * keyword answers. Queued items from the source arrive in dowork, and text from the thanks object
 * and the source comes back through SetText, which appends the current auto-replies. A separate
 * showCore loop renders the shared static list of Data entries, ageing and removing them. stop
 * clears the run flags and tears down the source and the thanks object; thanks, replay, list and
 * random are static and shared by every instance.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using Danmu;

namespace ThanksBLL
{
    public class ControlBLL
    {
        #region 每日感谢组合
        private delegate void SetTextCallback(String text);
        /// <summary>
        /// Active platform source. It is null before the first start and after stop; startDanmu
        /// builds a new one when it is null or has reached FinishLoop, and otherwise restarts it.
        /// </summary>
        private Platforms.Base testDanmu;
        bool isStart = false;
        /// <summary>
        /// 是否线程运行
        /// </summary>
        private bool isRunning = false;
        /// <summary>
        /// 用来展示的后台线程
        /// </summary>
        private Thread showThread = null;
        #endregion
        /// <summary>
        /// 开始抓取礼物
        /// </summary>
        public void start()
        {
            try
            {
                // If startDanmu throws, SetForm.updateNew(false) is skipped and the catch below
                // runs instead.
                startDanmu();
                SetForm.updateNew(false);
            }
            catch (Exception ex)
            {
                // The exception message goes to the display through SetText instead of
                // propagating; SetText blanks it when isUseThanks is false.
                SetText("发生错误，如需帮助请加群" + ex.Message);
            }
        }

        /// <summary>
        /// 停止抓取礼物
        /// </summary>
        public void stop()
        {
            try
            {
                isStart = false;
                // Clearing isRunning only cuts short the current wait inside showCore; that loop
                // itself does not exit.
                isRunning = false;

                if( null != thanks )
                {
                    thanks.Dispose();
                }

                if (null != testDanmu)
                {
                    // The source is stopped and then nulled, so the next startDanmu takes the
                    // fresh-build path instead of calling restart.
                    testDanmu.stop();
                    testDanmu = null;
                }
            }
            catch (Exception ex)
            {
                SetText("发生错误，如需帮助请加群" + ex.Message);

            }
        }

        /// <summary>
        /// 随机发生器
        /// </summary>
        public static Random random = new Random();

        /// <summary>
        ///感谢组件
        /// </summary>
        public static Thank.Thanks thanks = null;

        /// <summary>
        /// 实例化答谈
        /// </summary>
        public static ReplayBLL replay = new ReplayBLL();

        public void startDanmu()
        {
            // Fresh-build path. The else branch keeps the existing connection, rebuilds only the
            // thanks object and calls restart with the current RoomName.
            if (null == testDanmu || testDanmu.state == Platforms.Base.State.FinishLoop)
            {
                // Platform codes are strings. "5" and "51" both select Panda, and so does any code
                // not listed.
                switch (ThanksBLL.platform)
                {
                    case "1":
                        testDanmu = new Platforms.Douyu(ThanksBLL.RoomName);
                        break;
                    case "3":
                        testDanmu = new Platforms.Longzhu(ThanksBLL.RoomName);
                        break;
                    case "4":
                        testDanmu = new Platforms.Zhanqi(ThanksBLL.RoomName);
                        break;
                    case "51":
                    case "5":
                        testDanmu = new Platforms.Panda(ThanksBLL.RoomName);
                        break;
                    case "6":
                        testDanmu = new Platforms.Bilibili(ThanksBLL.RoomName);
                        break;
                    case "7":
                        testDanmu = new Platforms.Quanming(ThanksBLL.RoomName);
                        break;
                    case "8":
                        testDanmu = new Platforms.Huomao(ThanksBLL.RoomName);
                        break;
                    default:
                        testDanmu = new Platforms.Panda(ThanksBLL.RoomName);
                        break;
                }

                // thanks is static and shared, so the previous instance is disposed before it is
                // replaced.
                if (null != thanks)
                {
                    thanks.Dispose();
                }
                // The second argument is the inverse of isThankFreeGift. SetText is passed as the
                // output callback for thank messages.
                thanks = new Thank.Thanks(testDanmu, !ThanksBLL.isThankFreeGift, SetText);

                thanks.SetFormat(ThanksBLL.ThanksString);
                thanks.thankType = Thank.Thanks.ThankType.Mutiple;
                // These settings are copied from ThanksBLL when the object is built, so later
                // changes to those fields take effect only after startDanmu runs again.
                thanks.mergeTime = ThanksBLL.ShowSecond;
                thanks.useRandomContent = false;
                thanks.isMutiThanks = true;
                thanks.isShowNoThanksString = ThanksBLL.isNoThanks;

                thanks.noThanksStrings = ThanksBLL.NoThanksString;
                thanks.showSize = ThanksBLL.ShowSize;
                thanks.delayFeeGiftSecond = ThanksBLL.delayFeeGiftSecond;

                testDanmu.sleepTime = 50;
                // report and error both forward to SetText, and dowork receives the queue of
                // incoming items.
                testDanmu.init(report, error, dowork, false, null);
                //添加答谈
                if (null == replay)
                {
                    replay = new ReplayBLL();
                }
                // clear empties only the keyword map, not the pending replies; updateReplay at the
                // end of this method refills the map.
                replay.clear();
                testDanmu.start();
                isStart = true;
            }
            else
            {
                // Restart path. It repeats the thanks setup of the fresh path field for field, so
                // any change to one block has to be made in the other as well.
                thanks.Dispose();
                thanks = new Thank.Thanks(testDanmu, !ThanksBLL.isThankFreeGift, SetText);

                thanks.SetFormat(ThanksBLL.ThanksString);
                thanks.thankType = Thank.Thanks.ThankType.Mutiple;
                thanks.mergeTime = ThanksBLL.ShowSecond;
                thanks.useRandomContent = false;
                thanks.isMutiThanks = true;
                thanks.isShowNoThanksString = ThanksBLL.isNoThanks;

                thanks.noThanksStrings = ThanksBLL.NoThanksString;
                thanks.showSize = ThanksBLL.ShowSize;
                thanks.delayFeeGiftSecond = ThanksBLL.delayFeeGiftSecond;

                testDanmu.sleepTime = 50;
                testDanmu.restart(ThanksBLL.RoomName);
                replay.clear();
            }
            // Both paths end here, so the keyword map cleared above is always reloaded before the
            // method returns.
            updateReplay();
        }

        /// <summary>
        /// 更新回答参数
        /// </summary>
        public static void updateReplay()
        {
            try
            {
                replay.isReplay = ThanksBLL.isUseAnswer;
                replay.timeLength = ThanksBLL.answerSecond;
                replay.max = ThanksBLL.answerLines;
                replay.replays.Clear();

                // Keys are stored lowercased, and checkNewDanmu lowercases the chat text, so
                // matching ignores case. If two models share a key, the later model's answer
                // overwrites the earlier one.
                for (int i = 0; i < ThanksBLL.answerListModel.list.Count; i++)
                {
                    AnswerModel model = ThanksBLL.answerListModel.list[i];
                    foreach (string key in model.keys)
                        replay.replays[key.ToLower()] = model.answer;
                }
            }
            catch (Exception ex)
            {
                // On an exception the error is shown and the map may be left partly filled.
                Common.showError(ex);
            }
        }

        /// <summary>
        /// 返回信息
        /// </summary>
        public static void addInfo2List(string s)
        {
            // The Data constructor stamps sendTime with the current time and leaves isShowed
            // false, so showCore treats the entry as new.
            Data data = new Data();
            data.thankString = s;
            list.Add(data);
        }
        /// <summary>
        /// Builds the text sent to the display window: the thank text, or an empty string when
        /// thanks are off, followed by the live auto-replies when answers are on.
        /// </summary>
        private void SetText(String text)
        {
            if (!ThanksBLL.isUseThanks)
            {
                text = "";
            }

            // Replies are appended even when the thank text was blanked above. If both options are
            // off, an empty string is still sent.
            if (ThanksBLL.isUseAnswer)
            {
                // A separator is added only for real text; a single space counts as empty.
                // Example: "Thanks Bob" with replies "hi\r\nyo\r\n" gives "Thanks
                // Bob\r\nhi\r\nyo\r\n", because Trim drops the last newline and one is then added
                // back.
                if (!String.IsNullOrEmpty(text) && text != " ")
                {
                    text = text + "\r\n";
                }
                text = text + replay.GetShowMessage().Trim();
                text = text + "\r\n";
            }

            ThanksBLL.SetCurrentStr(ThanksBLL.form.hwnd, text);
        }

        private void SetText2(String text)
        {
            SetText(text);
        }
        /// <summary>
        /// report and error both send their message through SetText, so status and error text
        /// replace the current display content.
        /// </summary>
        private void report(string message)
        {
            SetText(message);
        }
        private void error(string message)
        {
            SetText(message);
        }
        private void writeLog(string str)
        {
            if (!Directory.Exists(Common.TEXT("log")))
            {
                Directory.CreateDirectory(Common.TEXT("log"));
            }
            // Encoding.Default writes in the system's default code page, and the log folder is
            // created first so the append cannot fail on a missing directory.
            System.IO.File.AppendAllText(Common.TEXT("log\\data.txt"), str + Common.TEXT("\r\n"), System.Text.Encoding.Default);
        }
        /// <summary>
        /// 按得到弹幕的顺序处理弹幕，弹幕存于一个队列里
        /// </summary>
        /// <param name="danmus">弹幕信息</param>
        private void dowork(Queue<Platforms.Danmu> danmus)
        {
            Platforms.Danmu tdanmu = null;
            // Drains the queue until it is empty. Each dequeue locks on the queue instance that
            // the source passes in.
            while (danmus.Count > 0)
            {
                lock (danmus)
                {
                    tdanmu = danmus.Dequeue();
                }

                if (tdanmu is Platforms.GiftItem)
                {
                    Platforms.GiftItem gift = (Platforms.GiftItem)tdanmu;
                    string str = Common.TEXT("礼物:") + gift.gift.nickname + Common.TEXT(":") + gift.giftNumber + Common.TEXT(" by ") + gift.userName;

                    if (gift.combo > 0)
                    {
                        str += Common.TEXT(" X ") + gift.combo;
                    }
                    if (gift.gift.nickname == Common.TEXT("未识别"))
                    {
                        str += Common.TEXT("\r\n") + gift.ori + Common.TEXT("\r\n***********************\r\n");
                    }
                    // The gift is handed to the static thanks object that startDanmu set up before
                    // init.
                    thanks.dowork(gift);
                }
                //增加弹幕弹谈判断
                if (tdanmu is Platforms.DanmuItem)
                {
                    Platforms.DanmuItem danmu = (Platforms.DanmuItem)tdanmu;
                    // Only chat items go to keyword matching; at most one reply is queued per
                    // message.
                    replay.checkNewDanmu(danmu);
                }
            }
        }

        /// <summary>
        /// Creates and starts the showCore thread on the first call only; later calls just set
        /// isRunning again.
        /// </summary>
        private void startShow()
        {
            if (null == showThread)
            {
                showThread = new Thread(showCore);
                showThread.Start();
                isRunning = true;
            }
            else
            {
                isRunning = true;
            }
        }

        /// <summary>
        /// 用来展示
        /// </summary>
        private void showCore()
        {
            // Each pass selects up to ShowSize entries, removes expired ones, pushes the text,
            // then waits about 1.5 seconds.
            while (true)
            {
                ArrayList showList = new ArrayList();
                ArrayList uselessList = new ArrayList();
                int nodanmuCn = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    Data tmp = (Data)list[i];
                    long time = Common.GetTimeStamp();
                    // An entry that has been displayed expires once more than ShowSecond has
                    // passed since it was first shown, measured in Common.GetTimeStamp units.
                    if (tmp.isShowed && (time - tmp.sendTime) > ThanksBLL.ShowSecond)
                    {
                        uselessList.Add(tmp);
                        continue;
                    }

                    // Entries beyond ShowSize stay in the list without being shown and may be
                    // picked up on a later pass.
                    if (showList.Count >= ThanksBLL.ShowSize)
                    {
                        continue;
                    }

                    tmp.sendTime = optimizShowTime(showList.Count, ThanksBLL.ShowSize, ThanksBLL.ShowSecond, tmp.sendTime);

                    showList.Add(tmp);

                    // The first time an entry is displayed, sendTime is reset to now, so the
                    // expiry counts from its first display, not from when it was added.
                    if (!tmp.isShowed)
                    {
                        tmp.isShowed = true;
                        tmp.sendTime = time;
                    }
                }

                // Removal waits until after the scan so that removing entries does not shift the
                // indexes being iterated.
                for (int i = uselessList.Count - 1; i >= 0; i--)
                {
                    list.Remove(uselessList[i]);
                }

                string showString = getShowString(showList);
                if (showString.Length == 0)
                {
                    // With nothing to show, a random idle string is displayed when isNoThanks is
                    // set; otherwise a single space blanks the window.
                    if (ThanksBLL.isNoThanks)
                    {
                        if (nodanmuCn == 0 || nodanmuCn > 6)
                        {
                            showString = getRandomThanksString(ThanksBLL.NoThanksString, Common.TEXT("o(∩_∩)o 哈哈欢迎送礼物o(∩_∩)o "));
                            ThanksBLL.SetCurrentStr(ThanksBLL.form.hwnd, showString);
                            nodanmuCn = 0;
                        }
                        nodanmuCn++;
                    }
                    else
                    {
                        nodanmuCn = 0;
                        ThanksBLL.SetCurrentStr(ThanksBLL.form.hwnd, " ");
                    }
                }
                else
                {
                    nodanmuCn = 0;
                    ThanksBLL.SetCurrentStr(ThanksBLL.form.hwnd, showString);
                }

                // 30 steps of 50 ms give about 1.5 seconds, and the wait ends early once isRunning
                // is false.
                for (int ij = 0; ij < 30; ij++)
                {
                    if (!isRunning)
                    {
                        break;
                    }
                    Thread.Sleep(50);
                }

            }
        }
        /// <summary>
        /// Moves sendTime earlier as listCount grows relative to showSize, which makes crowded
        /// entries expire sooner. The ratio thresholds are above 3, 2, 1.8, 1.6, 1.4 and 1.2. With
        /// showSize 5 and listCount 11 (110 &gt; 100), showSecond 40 is cut by 40/20*10 = 20;
        /// integer division makes showSecond 10 cut by 0.
        /// </summary>
        public static long optimizShowTime(int listCount, int showSize, int showSecond, long sendTime)
        {
            if ((listCount * 10) > (showSize * 30))
            {
                sendTime -= showSecond;
            }
            else
                if ((listCount * 10) > (showSize * 20))
                {
                    sendTime -= (showSecond / 20 * 10);
                }
                else
                    if ((listCount * 10) > (showSize * 18))
                    {
                        sendTime -= (showSecond / 18 * 10);
                    }
                    else
                        if ((listCount * 10) > (showSize * 16))
                        {
                            sendTime -= (showSecond / 16 * 10);
                        }
                        else
                            if ((listCount * 10) > (showSize * 14))
                            {
                                sendTime -= (showSecond / 14 * 10);
                            }
                            else
                                if ((listCount * 10) > (showSize * 12))
                                {
                                    sendTime -= (showSecond / 12 * 10);
                                }

            return sendTime;
        }
        /// <summary>
        /// Joins the entries in reverse order with CRLF and no trailing newline, so [a, b, c] gives
        /// "c\r\nb\r\na" and an empty list gives "".
        /// </summary>
        public static string getShowString(ArrayList showList)
        {
            string str = "";
            for (int i = showList.Count - 1; i >= 0; i--)
            {
                Data tmp = (Data)showList[i];
                if (i != showList.Count - 1)
                {
                    str += Common.TEXT("\r\n");
                }
                str += tmp.thankString;
            }
            return str;
        }
        /// <summary>
        /// 得到随机字符串
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string getRandomThanksString(string s,string defaultS)
        {
            // Splitting on '\n' leaves a trailing '\r' on lines that came from CRLF text. Blank
            // and whitespace-only lines are dropped, and defaultS is returned when no line is
            // left. In the chosen line, {换行} becomes CRLF.
            string[] stmp = s.Trim().Split('\n');
            ArrayList list = new ArrayList();
            string r = "";
            for (int i = 0; i < stmp.Length; i++)
            {
                if (stmp[i] != null && stmp[i].Trim().Length > 0)
                {
                    list.Add(stmp[i]);
                }
            }
            if (list.Count >= 1 )
            {
                int index = random.Next(0, list.Count);
                r = (string)list[index];
                r = r.Replace(Common.TEXT("{换行}"), Common.TEXT("\r\n"));
            }
            else
            {
                r = defaultS;
            }
            return r;
        }


        //显示数据的列表，由于winform与后台线程的跨线程访问规则，所以要加一个中间类
        public static ArrayList list = new ArrayList();
        /// <summary>
        /// One display entry. sendTime starts at creation and is reset when the entry is first
        /// displayed.
        /// </summary>
        public class Data
        {
            public string thankString;
            public long sendTime;
            public bool isShowed;

            public Data()
            {
                thankString = "";
                sendTime = Common.GetTimeStamp();
            }
        }
    }

    /// <summary>
    /// Matches chat text against keywords and keeps a time-limited list of replies to display.
    /// </summary>
    public class ReplayBLL
    {
        /// <summary>
        /// Empties only the keyword map; replies already in shows stay until they expire.
        /// </summary>
        public void clear() 
        {
            replays.Clear();
        }

        /// <summary>
        /// Substring match in dictionary enumeration order: the first key found stops the search,
        /// and its answer is added only if the same text is not already in shows. An empty key
        /// would match every message, because IndexOf("") returns 0.
        /// </summary>
        public void checkNewDanmu(Platforms.DanmuItem danmu)
        {
            string content = danmu.content.ToLower();
            try
            {
                foreach (string key in replays.Keys)
                {

                    if (content.IndexOf(key) >= 0)
                    {
                        replay re = new replay();
                        re.mesage = replays[key];
                        re.time = Common.GetTimeStamp();
                    
                        bool same = false;
                        foreach(replay en in shows )
                        {
                            if(en.mesage.Equals(re.mesage))
                            {
                                same =true;
                            }
                        }
                        if(same)
                        {
                            break;
                        }

                        shows.Add(re);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors, such as a null content, are logged and the message is ignored.
                Common.Log(ex);
            }
        }


        /// <summary>
        /// Returns an empty string at once when isReplay is false, without pruning anything.
        /// Otherwise it walks from newest to oldest, drops replies aged timeLength or more, and
        /// joins at most max of the newest live ones, each ending in CRLF. With max 3 and five live
        /// replies, only the three most recent are returned, and expired ones are removed even
        /// after that limit is reached.
        /// </summary>
        public string GetShowMessage()
        {
            string result = string.Empty;

            if (!isReplay)
            {
                return result;
            }

            long timeNow = Common.GetTimeStamp();
            int counter = 0;
            
            try
            {
                for (int i = shows.Count - 1; i >= 0; i--)
                {
                    replay re = shows[i];
                    long sendTime = re.time;

                    if ((timeNow - sendTime) >= timeLength)
                    {
                        shows.RemoveAt(i);
                    }
                    else
                    {
                        counter ++;
                        if( counter <= max)
                        {
                            result += re.mesage + "\r\n";
                        }
                    }
                     
                }
            }
            catch (Exception ex)
            {
                Common.Log(ex);
            }
            return result;
        }

        //是否开启答谈
        public bool isReplay = true;
        //最大热词数
        public int max = 3;
        //显示多久消失
        public int timeLength = 10;
        //弹出热词
        public Dictionary<string, string> replays = new Dictionary<string, string>();
        //当前显示列表;
        public List<replay> shows = new List<replay>();


        /// <summary>
        /// A queued reply. time is stamped when the keyword matched and is used for expiry in
        /// GetShowMessage.
        /// </summary>
        public class replay
        {
            public long time;
            public string mesage = "";
        }
    }

}
