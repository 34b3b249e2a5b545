/*
 * Bridges a host program, which is identified by window handles, to one settings dialog per
 * handle. The host drives it through text commands passed to Command: setPlatform picks the
 * version strings, init registers a handle, Set loads saved settings into that handle's dialog and
 * into shared static fields, ShowForm opens the dialog, and start and stop control it. confirm
 * sends the dialog's values back to the host window as WM_COPYDATA messages built by SetInt,
 * SetString and SetColor, then saves the answer list as JSON. Because initHwnd records the
 * platform that is current when it runs, setPlatform must come before init, and init must come
 * before any command that names the handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.IO.Compression;
using System.IO;
using Danmu;
using Newtonsoft.Json;

namespace ThanksBLL
{
    public class ThanksBLL
    {
        /// <summary>
        /// Win32 message for passing a block of data to another window; SendMess always uses it.
        /// WM_MYMESSAGE is the start of the application-defined message range, and the custom ids
        /// are offsets from it.
        /// </summary>
        private const int WM_COPYDATA = 0x004A;
        private const int WM_MYMESSAGE = 0x0400;
        /// <summary>
        /// confirm sends one of these two custom ids before any setting, telling the receiving
        /// window whether the strings that follow are ANSI or UTF-16.
        /// </summary>
        public const int WM_OPENASCII = WM_MYMESSAGE + 5;
        public const int WM_CLOSEASCII =WM_MYMESSAGE + 6;

        /// <summary>
        /// Defaults that stay in place until a setPlatform command makes initVersion replace them;
        /// ShowForm puts VERSION_NAME in the dialog title and about label.
        /// </summary>
        public static string VERSION_CODE = Common.TEXT("1");
        public static string VERSION_NAME = Common.TEXT("1.0");

        /// <summary>
        /// Folder ThanksAnswer under the user's Personal folder, ending in a backslash. Set: reads
        /// answer.calabash from here when it exists, and confirm creates the folder and writes the
        /// file.
        /// </summary>
        public static string defaultAnswerSavePath =
             Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Common.TEXT("\\") +
                Common.TEXT("ThanksAnswer") + Common.TEXT("\\");


        public static string defaultAnswerSaveFileName = "answer.calabash";

        /// <summary>
        /// Sequential mirror of the Win32 COPYDATASTRUCT (dwData, cbData, lpData) that is passed by
        /// ref as lParam. lpData is marshalled as a pointer to a UTF-16 string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpData;
        }

        /// <summary>
        /// Same layout with lpData marshalled as an ANSI string in the system code page; SendMess
        /// uses it when isASCII is set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct COPYDATASTRUCT2
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        };

        /// <summary>
        /// Two aliases of the same SendMessage entry point that differ only in lParam's struct
        /// type, so the marshaller chooses UTF-16 or ANSI for the string.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage2(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT2 lParam);


        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        private static extern int FindWindow(string lpClassName, string lpWindowName);


        /// <summary>
        /// Maps a platform code to a version code and name. Any code without a case recurses with
        /// "5", which always ends because "5" has its own case; for example "2" yields code 19 and
        /// name 2.3.5.
        /// </summary>
        private static void initVersion(string platform)
        {
            switch (platform)
            {
                case "1":
                    VERSION_CODE = Common.TEXT("12");
                    VERSION_NAME = Common.TEXT("1.3.2");
                    break;
                case "3":
                    VERSION_CODE = Common.TEXT("15");
                    VERSION_NAME = Common.TEXT("2.1.2");
                    break;
                case "4":
                    VERSION_CODE = Common.TEXT("9");
                    VERSION_NAME = Common.TEXT("1.3.4");
                    break;
                case "5":
                    VERSION_CODE = Common.TEXT("19");
                    VERSION_NAME = Common.TEXT("2.3.5");
                    break;
                case "51":
                    VERSION_CODE = Common.TEXT("15");
                    VERSION_NAME = Common.TEXT("1.1.3");
                    break;
                case "6":
                    VERSION_CODE = Common.TEXT("18");
                    VERSION_NAME = Common.TEXT("2.3.3");
                    break;
                case "7":
                    VERSION_CODE = Common.TEXT("20");
                    VERSION_NAME = Common.TEXT("2.3.3");
                    break;
                case "8":
                    VERSION_CODE = Common.TEXT("7");
                    VERSION_NAME = Common.TEXT("1.1.4");
                    break;
                default:
                    initVersion("5");
                    break;
            }
        }

        /// <summary>
        /// Set only by the ASCII command. It switches SendMess to the ANSI struct and is copied
        /// into each dialog's checkbox on init and ShowForm.
        /// </summary>
        public static bool isASCII = false;

        /// <summary>
        /// One entry per registered host handle. Every lookup in the file is a linear search by
        /// hwnd that stops at the first match. form holds the most recently registered entry, and
        /// SetCurrentStr reads its settings.
        /// </summary>
        public static List<BLLForm> blls = new List<BLLForm>();
        public static BLLForm form = new BLLForm();
        public static ToolboxForm toolBoxForm = new ToolboxForm();

        /// <summary>
        /// Pairs a host window handle with its own settings dialog and the platform code that was
        /// current when the handle was registered.
        /// </summary>
        public class BLLForm
        {
            public int hwnd;
            public SetForm form = new SetForm();
            public string platform = "5";
        }

        public static bool hasNew = false;

        /// <summary>
        /// Adds an entry only for a handle not seen before. A repeated init with a known handle
        /// changes nothing, not even form or SetForm.hwnd. A new entry becomes the current form and
        /// takes the current platform, so setPlatform has to run first.
        /// </summary>
        public static void initHwnd(int value, string platform)
        {
            bool found = false;
            foreach (BLLForm f in blls)
            {
                if (f.hwnd == value)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                form = new BLLForm();
                // SetForm.hwnd is static, so it holds the last registered handle for every dialog.
                SetForm.hwnd = value;
                form.hwnd = value;
                form.platform = platform;
                form.form.isASCIICheckBox.Checked = isASCII;
                blls.Add(form);
            }
        }

        /// <summary>
        /// Sends a caller-chosen message id; the wParam argument travels in dwData, and the
        /// message's own wParam is always 0. cbData is the UTF-16 byte count plus one; for example
        /// "ab" is 4 bytes, giving 5, and confirm's empty string gives 1. A handle of zero or less
        /// sends nothing.
        /// </summary>
        public static void SendMyMess(int Handle,int message, int wParam, string lParam)
        {
              byte[] sarr = System.Text.Encoding.Unicode.GetBytes(lParam);
             int len = sarr.Length;

             COPYDATASTRUCT cds;
             cds.dwData =(IntPtr) wParam;
             cds.cbData = len + 1;
             cds.lpData = lParam;
             if (Handle > 0)
             {
                 SendMessage(Handle, message, 0, ref cds);
             }
        }


        /// <summary>
        /// Always sends WM_COPYDATA, with the command code in dwData: 1 for display text, 101 int,
        /// 102 string, 103 color, 200 log, 203 random color. isASCII chooses between the UTF-16
        /// struct and the ANSI struct. In both branches cbData is the byte count in that encoding
        /// plus one, so "感谢" in UTF-16 is 4 bytes and gives 5.
        /// </summary>
        public static void SendMess(int Handle,  int wParam, string lParam)
        {
            if (!isASCII)
            {
                byte[] sarr = System.Text.Encoding.Unicode.GetBytes(lParam);
                int len = sarr.Length;

                COPYDATASTRUCT cds;
                cds.dwData = (IntPtr)wParam;
                cds.cbData = len + 1;
                cds.lpData = lParam;
                if (Handle > 0)
                {
                    SendMessage(Handle, WM_COPYDATA, 0, ref cds);
                }
            }
            else
            {
                byte[] sarr = System.Text.Encoding.Default.GetBytes(lParam);
                int len = sarr.Length;

                COPYDATASTRUCT2 cds;
                cds.dwData = (IntPtr)wParam;
                cds.cbData = len + 1;
                cds.lpData = lParam;
                if (Handle > 0)
                {
                    SendMessage2(Handle, WM_COPYDATA, 0, ref cds);
                }
            }
        }

        public static int hwnd = 0;

        public static string RoomName = "";
        /// <summary>
        /// Reply template containing the $sender$, $num$ and $gift$ placeholders. This value and
        /// the fields after it are defaults that a Set: command overwrites from payload fields 16
        /// to 30. They are static, so the last Set: applies to every handle.
        /// </summary>
        public static string ThanksString = Common.TEXT("感谢$sender$赠送的$num$个$gift$ $combo");
        public static string NoThanksString = Common.TEXT("o(∩_∩)o 送礼物上电视啦 o(∩_∩)o");
        public static int ShowSecond = 10;
        public static int ShowSize = 10;
        public static bool isNoThanks = false;
        public static bool isUseToolBox = false;
        public static bool isSaveRecord= false;
        public static string saveFolderDir = "";
        public static bool isThankFreeGift = true;

        /// <summary>
        /// Filled from Set: field 26 by way of the delay text box.
        /// </summary>
        public static int delayFeeGiftSecond = 5;

        public static int position = 0;

        public static bool isUseThanks = false;
        public static bool isUseAnswer = false;
        public static int answerLines = 3;
        public static int answerSecond = 5;

        /// <summary>
        /// Replaced by Set: when the answer file exists and parses. confirm serialises it back to
        /// the same file.
        /// </summary>
        public static AnswerListModel answerListModel = new AnswerListModel();

        /// <summary>
        /// Stays "0" until setPlatform runs. ShowForm builds its title from this global value, not
        /// from the entry's own platform.
        /// </summary>
        public static string platform = "0";

        /// <summary>
        /// Skips handles of zero or less before calling SendMess, which checks again.
        /// </summary>
        public static void Send(int hwnd,int value1, string value2)
        {
            if (hwnd > 0)
            {
                SendMess(hwnd,value1, value2);
            }
        }

        public static bool isStop = false;


        /// <summary>
        /// Shared random source for the random color mode. lastColorTime throttles how often color
        /// messages go out.
        /// </summary>
        private static Random random = new Random();
        private static long lastColorTime = 0;
        /// <summary>
        /// Reads the current form, meaning the last registered entry, not the entry for the hwnd
        /// passed in. Type index 0 takes any random color. Index 1 samples up to 100 times for a
        /// bright color, and any other index samples for a dark one; after 100 misses the last
        /// sample is kept. Text is sent with code 1 even when the color is throttled, and a null
        /// str sends only the color.
        /// </summary>
        public static void SetCurrentStr(int hwnd,string str)
        {
              if(form.form.randomColorCheckBox.Checked)
                { 
                    Color col = Color.FromArgb(random.Next(255), random.Next(255), random.Next(255));
                    if (form.form.randomColorType.SelectedIndex == 0)
                        col = Color.FromArgb(random.Next(255), random.Next(255), random.Next(255));
                    else
                    {
                        for (int i = 0; i < 100; i++)
                        {
                            col = Color.FromArgb(random.Next(255), random.Next(255), random.Next(255));
                            if (form.form.randomColorType.SelectedIndex == 1)
                            {
                                // GetBrightness is HSL lightness from 0 to 1, scaled here to
                                // 0–240. For example (200,200,200) gives 200/255 ≈ 0.784, which is
                                // about 188 and passes the bright test.
                                if (col.GetBrightness() * 240 > 140)
                                {
                                    break;
                                }
                            }
                            else if (col.GetBrightness() * 240 <= 70)
                            {
                                break;
                            }
                        }
                    }
                    long currentTime = Common.GetTimeStamp2();
                    // Sends a color only when more than 500 units of Common.GetTimeStamp2 have
                    // passed since the last one, so text lines that arrive close together share a
                    // color.
                    if (currentTime - lastColorTime > 500)
                    {
                        SetForeRandomColor(hwnd, col);
                        lastColorTime = currentTime;
                    }
                }
                if (str != null)
                {
                    SendMess(hwnd, 1, str);
                }
        }

        public static void Log(int hwnd,string str)
        {
            SendMess(hwnd, 200, str);
        }
        /// <summary>
        /// Value messages use the form name|value; for example SetInt(h, "fontSize", 24) sends
        /// "fontSize|24" with code 101.
        /// </summary>
        public static void SetInt(int hwnd,string name, int value)
        {
            SendMess(hwnd, 101, name + Common.TEXT("|") + value.ToString());
        }
        public static void SetString(int hwnd,string name, string value)
        {
            SendMess(hwnd, 102, name + Common.TEXT("|") + value);
        }
        /// <summary>
        /// ToArgb gives a signed int, so opaque red (0xFFFF0000) is sent as -65536. Set: rebuilds
        /// the color from the same number.
        /// </summary>
        public static void SetColor(int hwnd,string name, Color value)
        {
            SendMess(hwnd , 103, name + Common.TEXT("|") + value.ToArgb().ToString());
        }
        public static void SetForeRandomColor(int hwnd, Color value)
        {
            SendMess(hwnd, 203,  value.ToArgb().ToString());
        }
        /// <summary>
        /// Trims the command and checks its prefixes in order. It returns 10 when ShowForm or Set
        /// names an unregistered handle, 1 when the dialog is not closed with OK, and 0 otherwise.
        /// setPlatform, init and ASCII do not return early; they fall through the remaining checks
        /// to the final return 0. Any exception, such as a bad int.Parse, shows a message box and
        /// returns 0.
        /// </summary>
        public static int Command(string command)
        {
            command = command.Trim();
            try
            {
                if (command == Common.TEXT("debuginit"))
                {
                    return 0;
                }
                // Closes every registered dialog but leaves the entries in blls.
                if (command == Common.TEXT("quit"))
                {
                    foreach (BLLForm f in blls)
                    {
                        f.form.Close();
                    }
                    return 0;
                }
                // Stores the trimmed platform code and updates the version strings. It affects
                // only handles registered after this point.
                if (command.StartsWith(Common.TEXT("setPlatform:")))
                {
                    string param = command.Substring(Common.TEXT("setPlatform:").Length);
                    platform = param.Trim();
                    initVersion(platform);
                }
                if (command.StartsWith(Common.TEXT("init:")))
                {
                    string param = command.Substring(Common.TEXT("init:").Length);
                    initHwnd(int.Parse(param), platform);
                }
                if (command == Common.TEXT("ASCII"))
                {
                    isASCII = true;
                }
                // Restarts the first matching dialog by calling Stop before Start, then shows the
                // toolbox if it is enabled. An unknown handle is ignored and 0 is returned.
                if (command.StartsWith(Common.TEXT("start:")))
                {
                    string param = command.Substring(Common.TEXT("start:").Length);
                    int handle = int.Parse(param);
                    foreach (BLLForm f in blls)
                    {
                        if (f.hwnd == handle)
                        {
                            f.form.Stop();
                            f.form.Start();
                            startToolBox();
                            break;
                        }
                    }
                    return 0;
                }
                // Stops the matching dialog and closes the single toolbox window that all handles
                // share.
                if (command.StartsWith(Common.TEXT("stop:")))
                {
                    string param = command.Substring(Common.TEXT("stop:").Length);
                    int handle = int.Parse(param);
                    foreach (BLLForm f in blls)
                    {
                        if (f.hwnd == handle)
                        {
                            f.form.Stop();
                            if (toolBoxForm != null)
                            {
                                toolBoxForm.Close();
                            }
                            break;
                        }
                    }
                    return 0;
                }
                // Opens the handle's dialog modally and blocks until it closes. Platform "1" gets
                // a hint text that lists only $sender$, $gift$ and $combo$.
                if (command.StartsWith(Common.TEXT("ShowForm:")))
                {
                    string param = command.Substring(Common.TEXT("ShowForm:").Length);
                    int handle = int.Parse(param);
                    bool found = false;
                    BLLForm f = new BLLForm();
                    foreach (BLLForm fo in blls)
                    {
                        if (fo.hwnd == handle)
                        {
                            found = true;
                            f = fo;
                            break;
                        }
                    }
                    if (!found)
                        return 10;
                    f.form.ShowIcon = false;
                    f.form.isASCIICheckBox.Checked = isASCII;
                    f.form.refreshOutLineState();
                    if (f.platform == "1")
                    {
                        f.form.thankStringHintLabel.Text = "收到礼物时的回复\r\n$sender$代表用户名\r\n$gift$代表礼物名称\r\n$combo$代表连击数量";
                    }
                    f.form.Text = Common.TEXT("设置 - 云帆") + Common.GetPlatformChineseName(platform) + Common.TEXT("直播答谢水友") + VERSION_NAME;
                    f.form.aboutLabel.Text = Common.TEXT("云帆工作室 技术支持 版本号: ") + VERSION_NAME;
                    if (f.form.ShowDialog() != DialogResult.OK)
                        return 1;
                    return 0;
                }
                // The payload is split on "{|}" into at least 31 fields. Field 0 is the handle;
                // 1–15 are font, colors (signed ARGB), alphas, size, random mode and
                // B/I/U/outline; 16–20 are room, templates, seconds and size; 21–28 are flags;
                // 29–30 are answer lines and seconds. If there are too few fields, the exception
                // is raised after the earlier fields have already been applied.
                if (command.StartsWith(Common.TEXT("Set:")))
                {
                    string param = command.Substring(Common.TEXT("Set:").Length);
                    string[] data = param.Split(new string[] { Common.TEXT("{|}")  }, StringSplitOptions.None);
                    int handle = int.Parse(data[0]);
                    bool found = false;
                    BLLForm f = new BLLForm();
                    foreach (BLLForm fo in blls)
                    {
                        if (fo.hwnd == handle)
                        {
                            found = true;
                            f = fo;
                            break;
                        }
                    }
                    if (!found)
                        return 10;
                    f.form.fontButton.Text = data[1];
                    f.form.foreColorPanel.BackColor = Color.FromArgb(int.Parse(data[2]));
                    f.form.foreColorDialog.Color = f.form.foreColorPanel.BackColor;
                    // NumericUpDown.Value and SelectedIndex throw for values outside the control's
                    // range, which ends the command through the outer catch.
                    f.form.sizeNumericUpDown.Value = int.Parse(data[3]);
                    f.form.foreColorAplha.Text = data[4];
                    f.form.backgroundPanel.BackColor = Color.FromArgb(int.Parse(data[5]));
                    f.form.backgroundColorDialog.Color = f.form.backgroundPanel.BackColor;
                    f.form.backGroundAlpha.Text = data[6];
                    // Flags 7 and 9–12 are true only for the exact string "1"; flags 21–28 further
                    // down are parsed as integers and count as true when greater than zero.
                    f.form.randomColorCheckBox.Checked = data[7] == Common.TEXT("1");
                    f.form.randomColorType.Enabled =f.form.randomColorCheckBox.Checked;
                    int selected = int.Parse(data[8]);
                    f.form.randomColorType.SelectedIndex = selected;
                    f.form.isB.Checked = data[9] == Common.TEXT("1");
                    f.form.isI.Checked = data[10] == Common.TEXT("1");
                    f.form.isU.Checked = data[11] == Common.TEXT("1");
                    f.form.useOutLineCheckBox.Checked = data[12] == Common.TEXT("1");
                    f.form.outLineAlpha.Text = data[13];
                    f.form.outlineColorPanel.BackColor = Color.FromArgb(int.Parse(data[14]));
                    f.form.outLineColorDialog.Color = f.form.outlineColorPanel.BackColor;
                    f.form.outlineSizeValue.Value = int.Parse(data[15]);
                    f.form.roomNameTextBox.Text = data[16].Trim();
                    f.form.thanksStringTextBox.Text = data[17].Trim();
                    f.form.noThanksStringTextBox.Text = data[18].Trim();
                    f.form.showSecondTextBox.Text = data[19].Trim();
                    f.form.showSizeTextBox.Text = data[20].Trim();
                    f.form.noThanksStringCheckBox.Checked = int.Parse(data[21].Trim()) > 0;
                    f.form.useToolBoxCheckBox.Checked = int.Parse(data[22].Trim()) > 0;
                    f.form.toolboxSaveRecordCheckBox.Checked = int.Parse(data[23].Trim()) > 0;
                    f.form.toolboxFolderLabel.Text = data[24].Trim();
                    if (string.IsNullOrEmpty(f.form.toolboxFolderLabel.Text))
                    {
                        f.form.toolboxFolderLabel.Text = "";
                    }
                    // The same fields are copied into the shared static settings, so the last Set:
                    // applies to every handle.
                    RoomName = data[16].Trim();
                    ThanksString = data[17].Trim();
                    NoThanksString = data[18].Trim();
                    ShowSecond = int.Parse(data[19].Trim());
                    ShowSize = int.Parse(data[20].Trim());
                    isNoThanks = int.Parse(data[21].Trim()) > 0;
                    isUseToolBox = f.form.useToolBoxCheckBox.Checked;
                    isSaveRecord = f.form.toolboxSaveRecordCheckBox.Checked;
                    saveFolderDir = data[24].Trim();
                    isThankFreeGift = int.Parse(data[25].Trim()) > 0;
                    // Field 25 equal to 0 checks the "don't thank free gifts" radio button.
                    // confirm maps that button back to gift_limit_mode 0, so the value
                    // round-trips.
                    if (!isThankFreeGift)
                    {
                        f.form.giftLimitNotThankFreeGift.Checked = true;
                    }
                    else
                    {
                        f.form.giftLimitNoneRadioButton.Checked = true;
                    }
                    f.form.delayShowSecondTextBox.Text = data[26].Trim();
                    ThanksBLL.delayFeeGiftSecond = int.Parse(f.form.delayShowSecondTextBox.Text);

                    isUseThanks = int.Parse(data[27].Trim()) > 0;
                    isUseAnswer = int.Parse(data[28].Trim()) > 0;
                    answerLines = int.Parse(data[29].Trim());
                    answerSecond = int.Parse(data[30].Trim());
                    f.form.isUseThanksCheckBox.Checked = isUseThanks;
                    f.form.isUseAnswerCheckBox.Checked = isUseAnswer;

                    f.form.answerSecondTextBox.Text = answerSecond.ToString();
                    f.form.answerLinesTextBox.Text = answerLines.ToString();

                    // A missing folder or file keeps the current answer list. Read or parse errors
                    // are swallowed here so that they do not abort a Set: whose other fields have
                    // already been applied.
                    try
                    {
                        if (Directory.Exists(defaultAnswerSavePath))
                        {
                            if (File.Exists(Path.Combine(defaultAnswerSavePath,
                               defaultAnswerSaveFileName)))
                            {
                                string json = Common.readFromFile(Path.Combine(defaultAnswerSavePath,
                               defaultAnswerSaveFileName), false);

                                answerListModel = AnswerListModel.Generate(json);
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }
                    return 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Common.TEXT("发生错误:") + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Blocks the calling thread for 10 seconds.
        /// </summary>
        public static void sleep()
        {
            System.Threading.Thread.Sleep(10000);
        }

        /// <summary>
        /// Acts only when the toolbox flag from Set: field 22 is on. It creates a new toolbox when
        /// the field is null and otherwise reuses the existing one.
        /// </summary>
        public static void startToolBox()
        {
            if (isUseToolBox)
            {
                if (toolBoxForm == null)
                {
                    toolBoxForm = new ToolboxForm();
                }
                 toolBoxForm.Show();

            }
        }

        /// <summary>
        /// Sends every setting of the handle's dialog to that window; an unregistered handle
        /// returns without sending anything. The ASCII or UTF-16 mode message goes first. A
        /// non-numeric text box makes int.Parse throw out of this method after the earlier settings
        /// have already been sent.
        /// </summary>
        public static void confirm(int hwnd)
        {
            BLLForm form = null;
            bool found = false;
            foreach (BLLForm f in blls)
            {
                if (f.hwnd == hwnd)
                {
                    found = true;
                    form = f;
                    break;
                }
            }
            if (!found)
                return;

            if (isASCII)
            {
                SendMyMess(hwnd, WM_OPENASCII,  0, "");
            }
            else
            {
                SendMyMess(hwnd, WM_CLOSEASCII, 0, "");
            }
            SetString(hwnd, Common.TEXT("font"), form.form.fontButton.Text);
            SetInt(hwnd, Common.TEXT("fontSize"), (int)form.form.sizeNumericUpDown.Value);
            SetInt(hwnd, Common.TEXT("textOpacity"), int.Parse(form.form.foreColorAplha.Text));
            SetColor(hwnd, Common.TEXT("color"), form.form.foreColorPanel.BackColor);
            SetColor(hwnd, Common.TEXT("backgroundColor"), form.form.backgroundPanel.BackColor);
            SetInt(hwnd, Common.TEXT("backgroundOpacity"), int.Parse(form.form.backGroundAlpha.Text));
            SetInt(hwnd, Common.TEXT("bold"), form.form.isB.Checked ? 1 : 0);
            SetInt(hwnd, Common.TEXT("italic"), form.form.isI.Checked ? 1 : 0);
            SetInt(hwnd, Common.TEXT("underline"), form.form.isU.Checked ? 1 : 0);
            SetInt(hwnd, Common.TEXT("outline"), form.form.useOutLineCheckBox.Checked ? 1 : 0);
            SetInt(hwnd, Common.TEXT("outlineOpacity"), int.Parse(form.form.outLineAlpha.Text));
            SetColor(hwnd, Common.TEXT("outlineColor"), form.form.outlineColorPanel.BackColor);
            SetInt(hwnd, Common.TEXT("outlineSize"), (int)form.form.outlineSizeValue.Value);
            SetInt(hwnd, Common.TEXT("RandomModeType"), form.form.randomColorType.SelectedIndex);
            SetInt(hwnd, Common.TEXT("RandomColor"), form.form.randomColorCheckBox.Checked ? 1 : 0);
            SetString(hwnd, Common.TEXT("room_name"), form.form.roomNameTextBox.Text);
            SetString(hwnd, Common.TEXT("thanks_string"), form.form.thanksStringTextBox.Text);
            SetString(hwnd, Common.TEXT("no_thanks_string"), form.form.noThanksStringTextBox.Text);
            SetInt(hwnd, Common.TEXT("show_second"), int.Parse(form.form.showSecondTextBox.Text));
            SetInt(hwnd, Common.TEXT("show_size"), int.Parse(form.form.showSizeTextBox.Text));
            SetInt(hwnd, Common.TEXT("is_no_thanks"), form.form.noThanksStringCheckBox.Checked ? 1 : 0);
            SetInt(hwnd, Common.TEXT("is_use_toolbox"), form.form.useToolBoxCheckBox.Checked ? 1 : 0);
            SetInt(hwnd, Common.TEXT("is_save_record"), form.form.toolboxSaveRecordCheckBox.Checked ? 1 : 0);
            // When the folder label still contains the 未选择 marker, an empty folder is sent instead
            // of the label text.
            SetString(hwnd, Common.TEXT("save_folder"), 
                form.form.toolboxFolderLabel.Text.Contains(Common.TEXT("未选择"))?"":form.form.toolboxFolderLabel.Text);
            // Inverse of Set: field 25: sends 0 when free gifts are not thanked and 1 otherwise.
            SetInt(hwnd, Common.TEXT("gift_limit_mode"), form.form.giftLimitNotThankFreeGift.Checked? 0 : 1);
            SetInt(hwnd, Common.TEXT("delay_show_second"), int.Parse(form.form.delayShowSecondTextBox.Text));

            SetInt(hwnd, Common.TEXT("answer_second"), int.Parse(form.form.answerSecondTextBox.Text));
            SetInt(hwnd, Common.TEXT("answer_lines"), int.Parse(form.form.answerLinesTextBox.Text));
            SetInt(hwnd, Common.TEXT("is_use_answer"), form.form.isUseAnswerCheckBox.Checked ? 1 : 0);
            SetInt(hwnd, Common.TEXT("is_use_thanks"), form.form.isUseThanksCheckBox.Checked ? 1 : 0);

            // Creates the answer folder if needed, then overwrites answer.calabash with the
            // current answer list, which Set: reads back.
            if (!Directory.Exists(defaultAnswerSavePath))
            {
                Directory.CreateDirectory(defaultAnswerSavePath);
            }
            Common.write2File(Path.Combine(defaultAnswerSavePath,
                          defaultAnswerSaveFileName), answerListModel.ToJson(), false);
        }

        /// <summary>
        /// Sends a GET with a 15-second timeout, reads the body as UTF-8 and unwraps gzip when the
        /// Content-Encoding header says so. Any exception closes the response and returns an empty
        /// string, so callers cannot tell a failure from an empty body.
        /// </summary>
        public static string HttpGetConnectToServerFor(string serverUrl)
        {
            HttpWebResponse response = null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(serverUrl);
                request.ContentType = Common.TEXT("application/json");
                request.Method = Common.TEXT("GET");
                request.Timeout = 15000;
                request.ServicePoint.Expect100Continue = false;

                response = (HttpWebResponse)request.GetResponse();
                var dataStream = response.GetResponseStream();
                if (response.ContentEncoding.ToLower().Contains(Common.TEXT("gzip")))
                {
                    dataStream = new GZipStream(dataStream, CompressionMode.Decompress);
                }
                var reader = new StreamReader(dataStream, Encoding.UTF8);
                var result = reader.ReadToEnd();
                response.Close();
                reader.Close();
                return result;
            }
            catch
            {
                if (response != null)
                {
                    response.Close();
                }
                return string.Empty;
            }
        }
    }

}
