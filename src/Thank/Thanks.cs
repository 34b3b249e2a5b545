/*
 * Turns gift events from a live-stream platform into thank-you text and hands it to a display
 * callback. dowork merges each incoming gift into a table keyed by sender and gift name, adding up
 * counts and refreshing a timestamp. The platform's check event drives checkit, which reads that
 * table. In once mode it emits one message per entry that has been idle for mergeTime, spaced by
 * the platform's cd. In always mode it shows a sorted block of recent entries, or a rotating
 * filler text when nothing is pending. showThanks fills the $…$ placeholders of a format string
 * from a GiftItem.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Danmu;
using Platforms;

namespace Thank
{
    public class Thanks : IDisposable
    {
        private static string defaultFormatString = Common.TEXT("感谢$sender$赠送的$num$个$gift$ $combo$ $random$");
        private static string defaultNoThanksString = Common.TEXT("o(∩_∩)o 送礼物上电视啦");

        /// <summary>
        /// Accumulated state for one sender-and-gift key: the GiftItem with the largest combo seen,
        /// the summed or combo-derived count, and the time of the last update. Also holds an
        /// optional per-entry format chosen when the entry is created.
        /// </summary>
        private class giftInfo
        {
            public GiftItem gift;
            public int number;
            public int innerCombo;
            public long time;
            public string formatString = "";
        }

        private Base platform;

        public bool isMutiThanks;
        public bool isDelayFeeGiftSecond;

        private string formatString = defaultFormatString;

        public int showSize = 10;
        public bool isShowNoThanksString = true;
        public string noThanksStrings = defaultNoThanksString;
        public static System.Random random = new Random();

        public Thanks.ThankType thankType = Thanks.ThankType.once;
        public Thanks.displayDelegate show;
        public bool notThankFree;
        public int delayFeeGiftSecond = 5;
        public int mergeTime = 0;
        /// <summary>
        /// Maps "userName|giftName" to giftInfo; writers lock on this table while adding or
        /// removing entries.
        /// </summary>
        private Hashtable giftHistory = new Hashtable();



        public void SetFormat(string formatString)
        {
            this.formatString = formatString.Trim();
        }


        public string GetFormat()
        {
            return this.formatString;
        }



        private List<string> words;
        public bool useRandomContent;


        /// <summary>
        /// 读取随机文件的内容。
        /// </summary>
        public bool initRandomContent(string path)
        {
            path = path.Trim();
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                string ext = Path.GetExtension(path.ToLower());
                switch (ext)
                {
                    case ".scel":
                        Common.ReadScel(path, out this.words);
                        break;
                    case ".txt":
                        Encoding encoding = Common.GetFileEncodeType(path);
                        string s;
                        using (FileStream fileStream = new FileStream(path, FileMode.Open))
                        {
                            int length = (int)fileStream.Length;
                            byte[] data = new byte[length];
                            fileStream.Read(data, 0, data.Length);
                            s = encoding.GetString(data);
                        }
                        var ss = Regex.Split(s, Common.TEXT("\r\n"));
                        this.words = new List<string>();
                        this.words.AddRange(ss);
                        break;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }


        public Thanks(Base platform, string formatString, bool notThankFree, Thanks.displayDelegate show)
        {
            this.platform = platform;
            // Subscribing here means the platform's periodic check event is what drives checkit;
            // Dispose removes this handler again.
            this.platform.check += new Base.checkThanksDelegate(checkit);
            this.SetFormat(formatString);
            this.show = show;
            this.notThankFree = notThankFree;
            this.giftHistory.Clear();
        }


        public Thanks(Base platform, bool notThankFree, Thanks.displayDelegate show)
        {
            this.platform = platform;
            this.platform.check += new Base.checkThanksDelegate(checkit);
            this.show = show;
            this.notThankFree = notThankFree;
            this.giftHistory.Clear();
        }


        ~Thanks()
        {
            Dispose();
        }



        private string showThanks(GiftItem gift, int number)
        {
            return showThanks(gift, number, null);
        }


        private string showThanks(GiftItem gift, int number, string format)
        {
            // A null or empty format falls back to the shared formatString, so entries without
            // their own format use the global one.
            string ts = format;

            if (string.IsNullOrEmpty(ts))
            {
                ts = formatString;
            }

            ts = ts.Replace(Common.TEXT("$sender$"), gift.userName);
            ts = ts.Replace(Common.TEXT("$gift$"), gift.gift.nickname);

            // A count of 0 means "use the item's own giftNumber", and anything still non-positive
            // becomes 1. The combo is clamped to at least 1 so $total$ never collapses to zero.
            int combo = gift.combo;
            if (combo <= 0) combo = 1;
            if (number == 0) number = gift.giftNumber;
            if (number <= 0) number = 1;

            // $combo$ is shown only for real streaks. For example, combo 3 gives "×3", while combo
            // 0 or 1 gives an empty string.
            if (gift.combo > 1)
            {
                ts = ts.Replace(Common.TEXT("$combo$"), Common.TEXT("×") + combo.ToString());
            }
            else
            {
                ts = ts.Replace(Common.TEXT("$combo$"), "");
            }

            int iNumber = number;
            if (number == 0)
            {
                iNumber = gift.giftNumber;
            }
            ts = ts.Replace(Common.TEXT("$numC$"), Common.NumberToChinese(iNumber));
            ts = ts.Replace(Common.TEXT("$num$"), iNumber.ToString());
            // $total$ is combo × count. For example, combo 3 with count 10 gives 30.
            ts = ts.Replace(Common.TEXT("$total$"), (combo * number).ToString());


            // $random$ becomes one bracketed entry picked from the loaded word list. It is only
            // filled when useRandomContent is set and a list has been loaded; otherwise the
            // placeholder is removed.
            if (useRandomContent && words != null)
            {
                ts = ts.Replace(Common.TEXT("$random$"), string.Format(Common.TEXT("[{0}]"), words[Common.ran.Next(words.Count)]));
            }
            else
            {
                ts = ts.Replace(Common.TEXT("$random$"), "");
            }
            return ts;
        }


        private void showThanks(GiftItem gift)
        {
            this.showThanks(gift, 0);
        }


        public void addTestDanmu(string name, string giftname, int giftNumber, int combo)
        {
            // Builds a synthetic GiftItem and runs it through the normal merge path, so tests
            // exercise the same accounting as live gifts.
            GiftItem gi = new GiftItem("", name, giftname, giftNumber, combo, this.platform.platform);
            this.dowork(gi);
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public void dowork(Platforms.Danmu item)
        {
            if (item is GiftItem)
            {
                GiftItem gift = (GiftItem)item;

                if (notThankFree && gift.gift.isFree)
                {
                    return;
                }

                if (gift.giftNumber <= 0) gift.giftNumber = 1;

                giftInfo gi = null;
                string key = gift.userName + Common.TEXT("|") + gift.giftName;
                if (this.giftHistory.Contains(key))
                {
                    gi = (giftInfo)this.giftHistory[key];

                    // When the platform reports a combo, how it counts depends on the platform.
                    // Huomao free gifts and all Longzhu gifts add up giftNumber. Other platforms
                    // take the combo value itself as the total, so a combo of 5 sets number to 5
                    // rather than adding to it.
                    if (gift.combo > 0)
                    {
                        if ((this.platform is Huomao) && gift.gift.isFree)
                        {
                            gi.number = gi.number + gift.giftNumber;
                            gi.innerCombo++;
                        }
                        else
                        {
                            if (platform is Longzhu)
                            {
                                gi.number = gi.number + gift.giftNumber;
                                gi.innerCombo = gift.combo;
                            }
                            else
                            {
                                gi.number = gift.combo;
                                gi.innerCombo = gift.combo;
                            }
                        }
                    }
                    else
                    {
                        // Without a combo, each repeat adds its giftNumber and counts as one more
                        // inner combo.
                        gi.number = gi.number + gift.giftNumber;                        
                        gi.innerCombo += 1;
                    }

                    //假如 userid + giftid 相等，保存 combo更大的
                    if (gi.gift.combo < gift.combo)
                    {
                        gi.gift = gift;
                    }

                    // Refreshing the timestamp pushes the entry's mergeTime window forward, so a
                    // steady stream of the same gift delays its thanks until the stream pauses.
                    gi.time = Common.GetTimeStamp();
                }
                else
                {
                    gi = new giftInfo();
                    gi.time = Common.GetTimeStamp();
                    gi.number = gift.giftNumber;
                    gi.gift = gift;
                    gi.innerCombo = 1;
                    gi.formatString = "";
                    // With isMutiThanks, each new entry gets one randomly chosen line from the
                    // multi-line format, fixed for that entry's lifetime.
                    if (isMutiThanks)
                    {
                        gi.formatString = getRandomThanksString(formatString, defaultFormatString);
                    }
                    lock (giftHistory)
                    {
                        this.giftHistory.Add(key, gi);
                    }
                }
            }
        }


        public void resetNoThanksPara() { noThanksPara = 0; }
        private string noThanksLastString = "";
        /// <summary>
        /// Set back to 0 whenever real thanks or a blank are shown, and by resetNoThanksPara.
        /// </summary>
        private long noThanksPara = 0;


        private long lastTimeForColor = 0;
        private long lastTimeForString = 0;

        private long lastThankTime = 0;

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void checkit()
        {
            if (this.thankType == Thanks.ThankType.once)
            {
                // An entry is due once its last update is at least mergeTime old.
                long nowstamp = Common.GetTimeStamp() - mergeTime;

                //只是输出对应礼物!
                ArrayList keys = new ArrayList(this.giftHistory.Keys);
                for (int i = keys.Count - 1; i > -1; i--)
                {
                    giftInfo gi = (giftInfo)this.giftHistory[keys[i]];

                    long temp = Common.GetTimeStamp();
                    //检查时间
                    if (temp - lastThankTime > platform.cd)
                    {
                        if (gi.time <= nowstamp)
                        {
                            lock (giftHistory) { this.giftHistory.Remove(keys[i]); }
                            // Updating lastThankTime right after a show makes the remaining
                            // entries of this pass wait for the cd again. In once mode the shared
                            // format is used and the per-entry format is ignored.
                            lastThankTime = temp;                                
                            this.show.Invoke(showThanks(gi.gift, gi.number));
                        }
                    }
                }
            }
            if (this.thankType == Thanks.ThankType.always)
            {                
                long nowstamp = Common.GetTimeStamp() - mergeTime;
                // When the backlog reaches twice showSize, nowstamp becomes Int64.MaxValue, so
                // this pass removes every entry, paid or free, and the table starts over.
                if (giftHistory.Keys.Count >= showSize * 2)
                {
                    nowstamp = Int64.MaxValue;
                }
                string temp = "";

                //总数据
                List<giftInfo> waitingGifts = new List<giftInfo>();


                ArrayList keys = new ArrayList(this.giftHistory.Keys);
                for (int i = keys.Count - 1; i > -1; i--)
                {
                    giftInfo gi = (giftInfo)this.giftHistory[keys[i]];

                    long tempstamp = Common.GetTimeStamp();
                    //检查时间
                    if (tempstamp - lastThankTime > platform.cd )
                    {
                        // An entry that has aged out is removed and no longer shown; younger
                        // entries stay and are displayed. Paid gifts get delayFeeGiftSecond of
                        // extra time before they age out.
                        if (!gi.gift.gift.isFree)//假如是付费礼物！就要留到比较，不一样的跳过。
                        {
                            if (gi.time <= nowstamp - delayFeeGiftSecond)
                            {
                                lock (giftHistory) { this.giftHistory.Remove(keys[i]); }
                            }
                            else
                            {
                                waitingGifts.Add(gi);
                            }                            
                        }
                        else
                        {                            
                            if (gi.time <= nowstamp)
                            {
                                lock (giftHistory){ this.giftHistory.Remove(keys[i]);}
                            }
                            else
                            {
                                waitingGifts.Add(gi);
                            }
                        }
                    }
                }
                giftInfo swap;
                //non - optim ised bubble - sort
                for (int i = waitingGifts.Count; i > 0; i--)
                {
                    for (int j = 0; j < i - 1; j++)
                    {
                        if (waitingGifts[j].time > waitingGifts[j + 1].time)
                        {
                            swap = waitingGifts[j];
                            waitingGifts[j] = waitingGifts[j + 1];
                            waitingGifts[j + 1] = swap;
                        }
                    }
                }

                if (waitingGifts.Count > 0)
                {
                    int i = 0;
                    // Only the newest showSize entries are shown. For example, 13 pending with
                    // showSize 10 starts at index 3.
                    if (waitingGifts.Count <= showSize)
                    {
                        i = 0;
                    }
                    else
                    {
                        i = waitingGifts.Count - showSize;
                    }
                    for (; i < waitingGifts.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(temp)) temp += "\r\n";
                        // Each entry uses its own format if one was chosen in dowork, otherwise
                        // the shared formatString.
                        temp += showThanks(waitingGifts[i].gift, waitingGifts[i].number, waitingGifts[i].formatString);
                    }
                }

                // How often the current filler text is re-sent, measured in GetTimeStamp2 units:
                // 500 normally, and 5000 on Douyu.
                int COLORCHANGETIME = 500;
                if (platform is Douyu) COLORCHANGETIME = 5000;


                if (temp.Length == 0)
                {
                    temp = noThanksStrings;  //default                    

                    if (isShowNoThanksString)
                    {
                        // A new random filler line is picked only after 5500 GetTimeStamp2 units,
                        // and also on the very first pass.
                        if (lastTimeForString == 0 || Common.GetTimeStamp2() - lastTimeForString >= 2500 + 3000)
                        {
                            temp = getRandomThanksString(noThanksStrings, defaultNoThanksString); //random                            
                            show.Invoke(temp);
                            this.noThanksLastString = temp;
                            lastTimeForString = Common.GetTimeStamp2();
                        }
                        // Between picks, the last filler string is re-sent every COLORCHANGETIME.
                        if (lastTimeForColor == 0 || Common.GetTimeStamp2() - lastTimeForColor >= COLORCHANGETIME)
                        {
                            show.Invoke(this.noThanksLastString);
                            lastTimeForColor = Common.GetTimeStamp2();
                        }
                        
                    }
                    else
                    {
                        noThanksPara = 0;
                        // With the filler disabled, a single space is sent so the display is
                        // overwritten with blank text.
                        show.Invoke(" ");
                    }
                }
                else
                {
                    noThanksPara = 0;
                    show.Invoke(temp);
                }
            }
        }

        public static string getRandomThanksString(string s, string defaultS)
        {
            // Splits the text on '\n', skips blank lines and returns one remaining line at random,
            // with each "{换行}" turned into CRLF. If no line has content, defaultS is returned.
            string[] lines = s.Trim().Split('\n');
            ArrayList array = new ArrayList();
            string r = "";

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i] != null && lines[i].Trim().Length > 0)
                {
                    array.Add(lines[i]);
                }
            }
            if (array.Count >= 1)
            {
                int j = random.Next(0, array.Count);
                r = (string)array[j];
                r = r.Replace("{换行}", "\r\n");
            }
            else
            {
                r = defaultS;
            }
            return r;
        }


        public void Dispose()
        {
            // Removing a new delegate instance for the same method and target detaches the handler
            // added in the constructor. Any exception during removal is swallowed, so Dispose can
            // run again from the finalizer.
            this.giftHistory.Clear();
            try
            {
                platform.check -= new Base.checkThanksDelegate(checkit);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Mutiple has the same value as always, so both select the block display in checkit.
        /// </summary>
        public enum ThankType
        {
            once = 1,
            always = 2,
            Mutiple = always,
        }

        public delegate void displayDelegate(string message);
    }
}
