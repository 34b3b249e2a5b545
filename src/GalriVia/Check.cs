/*
 * Reports a fixed set of plugin details to a remote endpoint on a schedule. start stores the
 * platform ID, type, version, room name and three free values in a shared CheckItem and loads or
 * creates a persistent GUID. It then sends one report at once and another on every 30-minute timer
 * tick, and ChangeRoom sends an extra report when the platform or room changes. Each report runs
 * on a BackgroundWorker, and an isBusy flag set under a lock on the item stops a second report
 * from starting while one is in flight.
 */
using System;
using System.Text;
using System.Timers;
using System.ComponentModel;
using CalabashIni;
using System.IO;

namespace GalriVia
{
    public class Check
    {
        /// <summary>
        /// Holds the fields of one report. They are sent in field order, with type sent as its
        /// integer value.
        /// </summary>
        public class CheckItem
        {
            public int platformID = 0;
            public Type type = 0;
            public int version = 0;
            public string roomName = "";
            public string guid = "";
            public string val1 = "";
            public string val2 = "";
            public string val3 = "";
        }

        /// <summary>
        /// Only the numbers reach the server, so changing a value changes what is reported. Values
        /// 12 to 50 and 52 to 99 are unassigned.
        /// </summary>
        public enum Type
        {
            none = 0,
            danmu = 1,
            thanks = 2,
            music = 3,
            zimu = 4,
            randomDanmu = 5,
            timertext = 6,
            vote = 7,
            lottery = 8,
            effect = 9,
            effectXiaojie = 10,
            bgm = 11,

            danmuYiliaoV = 51,

            tools = 100
        }
        /// <summary>
        /// When true, each report is also written in plain text to a numbered .txt file in the
        /// current directory.
        /// </summary>
        private bool isDebug = false;
        private Timer timer;
        bool isStarted = false;
        /// <summary>
        /// 30 × 60 × 1000 = 1,800,000 ms.
        /// </summary>
        private int checkTime = 30 * 60 * 1000;//30分钟验证一次
        private static string url = Encrypt.TEXT("http://check.pluginhost.example/check.php");
        private bool isBusy = false;
        private int debugCount = 0;
        private CheckItem item = new CheckItem();
        public void start(int platformId, Type type, int version, string roomName, string val1, string val2, string val3)
        {
            try
            {
                // A second start while running returns without touching the item, so stop must be
                // called before new values can take effect.
                if (isStarted)
                {
                    return;
                }
                else
                {
                    isStarted = true;
                }
                // The old handler is detached before the timer is replaced, so the old timer no
                // longer drives doWork.
                if (timer != null)
                {
                    timer.Enabled = false;
                    timer.Elapsed -= doWork;
                    timer.Stop();
                }
                // The GUID is loaded before the first report so that the report carries it.
                initGuid();
                item.platformID = platformId;
                item.type = type;
                item.version = version;
                item.roomName = roomName;
                item.val1 = val1;
                item.val2 = val2;
                item.val3 = val3;
                timer = new Timer(checkTime);//30分钟

                timer.Enabled = true;
                timer.Elapsed += new ElapsedEventHandler(doWork);
                timer.Start();
                // Sends the first report immediately instead of waiting 30 minutes for the first
                // tick.
                doWork(null, null);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

        }
        public void stop()
        {
            if (timer != null)
            {
                // The handler stays attached. A later start detaches it and replaces the timer.
                timer.Enabled = false;
            }
            isStarted = false;
        }

        public void ChangeRoom(int platformId, string roomname)
        {
            try
            {
                // Only a real change sends a report. Passing the same platform and room again does
                // nothing.
                if (platformId != item.platformID || roomname != item.roomName)
                {
                    item.platformID = platformId;
                    item.roomName = roomname;
                    doWork(null, null);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        private void doWork(object source, ElapsedEventArgs e)
        {
            // The lock makes the check and the set of isBusy a single step between timer callbacks
            // on pool threads and direct calls. A report requested while one is running is
            // dropped, not queued.
            lock (item)
            {
                if (isBusy)
                {
                    return;
                }
                isBusy = true;
            }
            try
            {
                BackgroundWorker bw1 = new BackgroundWorker();
                bw1.DoWork += ((ew, sw) =>
                {
                    try
                    {
                        // Fields are joined with commas as-is, e.g. platform 3, type danmu,
                        // version 12, room abc gives "3,1,12,abc,<guid>,…".
                        string data = string.Format(Encrypt.TEXT("{0},{1},{2},{3},{4},{5},{6},{7}"), item.platformID, (int)item.type, item.version, item.roomName, item.guid, item.val1, item.val2, item.val3);
                        if (isDebug)
                        {
                            debugCount++;
                            File.WriteAllText(debugCount + Encrypt.TEXT(".txt"), DateTime.Now.ToString() + Encrypt.TEXT("\r\n") + data);
                        }
                        data = Encrypt.ToBase64(data);
                        // The response is ignored. HttpGetConnectToServer returns an empty string
                        // on failure rather than throwing.
                        Contact.HttpGetConnectToServer(url + Encrypt.TEXT("?a=") + data, Encoding.UTF8);
                    }
                    catch (Exception exw)
                    {
                        Log.Write(exw);
                    }
                });
                bw1.RunWorkerCompleted += ((ew, sw) =>
                {
                    // Clears the busy flag once the worker finishes, so the next tick or room
                    // change can send again.
                    isBusy = false;
                });
                bw1.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        public void initGuid()
        {
            try
            {
                // The GUID is kept in an ini file under roaming AppData, so it stays the same
                // across runs.
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string path = Path.Combine(appDataPath, Encrypt.TEXT("GalriVia"));
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string filePath = Path.Combine(path, Encrypt.TEXT("pluginsinfo.ini"));
                IniFile wcb_ini = new IniFile(filePath);
                item.guid = wcb_ini.ReadString(Encrypt.TEXT("base"), Encrypt.TEXT("info"), "", "UTF-8");
                // On the first run, or when the value is empty, a new GUID is created and written
                // back.
                if (string.IsNullOrEmpty(item.guid))
                {
                    item.guid = Guid.NewGuid().ToString();
                    wcb_ini.WriteString(Encrypt.TEXT("base"), Encrypt.TEXT("info"), item.guid, "UTF-8");
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
    }
}
