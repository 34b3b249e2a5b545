using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ThanksBLL;
using Xunit;

/// <summary>The plug-in as the host uses it: through the example host, and its dialogs through their own handlers.</summary>
public class PluginTests
{
    /// <summary>The 31 fields of Set:, for the window handle and room given.</summary>
    private static string Set(int hwnd, string room, int toolbox = 0)
    {
        return "Set:" + hwnd + "{|}宋体{|}-1{|}20{|}100{|}-16777216{|}0{|}0{|}0{|}0{|}0{|}0{|}0{|}100{|}-16777216{|}1{|}" + room
            + "{|}感谢$sender$赠送的$num$个$gift$ $combo${|}暂无礼物{|}10{|}10{|}0{|}" + toolbox + "{|}0{|}{|}1{|}5{|}1{|}1{|}3{|}5";
    }

    [Fact]
    public void ThroughTheHostAGiftBecomesTheThanksLineAndAKeywordItsAnswer()
    {
        string home = Path.Combine(Path.GetTempPath(), "host" + Guid.NewGuid().ToString("N"));
        string answers = home + "\\ThanksAnswer\\";
        Directory.CreateDirectory(home);
        Directory.CreateDirectory(answers);
        AnswerListModel list = new AnswerListModel();
        list.list.Add(new AnswerModel("Hello,你好", "欢迎来到直播间"));
        File.WriteAllText(Path.Combine(answers, "answer.calabash"), list.ToJson());

        ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/Host/bin/Debug/net48/Host.exe"))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.EnvironmentVariables["HOME"] = home;
        List<string> output = new List<string>();
        using (Process host = Process.Start(start))
        {
            host.OutputDataReceived += (s, e) => { lock (output) { output.Add(e.Data); } };
            host.BeginOutputReadLine();
            StreamWriter input = new StreamWriter(host.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            input.WriteLine("setPlatform:1");
            input.WriteLine("init:77");
            input.WriteLine(Set(77, "hosttest"));
            input.WriteLine("start:77");
            Func<string, bool> shown = text => { lock (output) { return output.Any(l => l != null && l.StartsWith("77 1: ") && l.Contains(text)); } };
            try
            {
                Live.Until(() => Live.Control("douyu", "hosttest", "say", "user=小明", "text=HELLO 主播") != "0", "the chat connection");
                Live.Until(() => shown("欢迎来到直播间"), "the answer");
                Live.Control("douyu", "hosttest", "gift", "user=小红", "gift=火箭", "count=1", "combo=1");
                Live.Until(() => shown("感谢小红赠送的1个火箭"), "the thanks line");
            }
            finally
            {
                input.WriteLine("stop:77");
                input.Close();
                if (!host.WaitForExit(20000))
                {
                    host.Kill();
                }
                Directory.Delete(answers, true);
                Directory.Delete(home, true);
            }
        }
    }

    private static T Field<T>(object form, string name)
    {
        return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static void Click(object form, string handler)
    {
        form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
    }

    /// <summary>Runs the action while closing any message box that it opens.</summary>
    private static void Dismissing(Action action)
    {
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
            {
                open.Close();
            }
        };
        timer.Start();
        action();
        timer.Stop();
    }

    [Fact]
    public void AnswerFormAddsEditsAndDeletesAnswers()
    {
        global::ThanksBLL.ThanksBLL.answerListModel = new AnswerListModel();
        AnswerForm form = new AnswerForm();
        form.Show();
        Field<TextBox>(form, "keysTextBox").Text = "早上好,Morning";
        Field<TextBox>(form, "answerTextBox").Text = "早";
        Click(form, "addButton_Click");
        AnswerModel answer = global::ThanksBLL.ThanksBLL.answerListModel.list.Single();
        Assert.Equal(new[] { "早上好", "Morning" }, answer.keys);
        Assert.Equal("早", answer.answer);

        ListView list = Field<ListView>(form, "mainListView");
        list.Items[0].Selected = true;
        Click(form, "editButton_Click");
        Field<TextBox>(form, "keysTextBox").Text = "晚上好";
        Field<TextBox>(form, "answerTextBox").Text = "晚安";
        Dismissing(() => Click(form, "submitEditButton_Click"));
        Assert.Equal(new[] { "晚上好" }, answer.keys);
        Assert.Equal("晚安", answer.answer);

        list.Items[0].Selected = true;
        Click(form, "deleteButton_Click");
        Assert.Empty(global::ThanksBLL.ThanksBLL.answerListModel.list);
        Assert.Empty(list.Items);
        form.Close();
    }

    [Fact]
    public void SetFormOkGivesTheSettingsToThePlugInAndTheHost()
    {
        string log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("HOSTSTUB_LOG", log);
        global::ThanksBLL.ThanksBLL.Command("init:55");
        global::ThanksBLL.ThanksBLL.Command(Set(55, "606"));
        SetForm form = global::ThanksBLL.ThanksBLL.form.form;
        form.roomNameTextBox.Text = "新房间";
        form.showSecondTextBox.Text = "15";
        form.giftLimitNotThankFreeGift.Checked = true;
        Dismissing(() => Click(form, "okButton_Click"));
        Environment.SetEnvironmentVariable("HOSTSTUB_LOG", null);

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal("新房间", global::ThanksBLL.ThanksBLL.RoomName);
        Assert.Equal(15, global::ThanksBLL.ThanksBLL.ShowSecond);
        Assert.False(global::ThanksBLL.ThanksBLL.isThankFreeGift);
        string[] host = File.ReadAllLines(log);
        Assert.Contains("55 102: room_name|新房间", host);
        Assert.Contains("55 101: show_second|15", host);
        Assert.Contains("55 101: gift_limit_mode|0", host);
        File.Delete(log);
    }

    [Fact]
    public void EachWindowKeepsItsOwnEntryAndTheToolboxShowsAgainAfterAStop()
    {
        global::ThanksBLL.ThanksBLL.Command("init:61");
        global::ThanksBLL.ThanksBLL.Command("init:62");
        Assert.Equal(0, global::ThanksBLL.ThanksBLL.Command(Set(61, "toolboxtest", 1)));
        Assert.Equal(0, global::ThanksBLL.ThanksBLL.Command(Set(62, "toolboxtest", 1)));
        Assert.Equal(new[] { 61, 62 }, global::ThanksBLL.ThanksBLL.blls.Select(f => f.hwnd).Where(h => h == 61 || h == 62));

        Dismissing(() =>
        {
            global::ThanksBLL.ThanksBLL.Command("start:61");
            global::ThanksBLL.ThanksBLL.Command("stop:61");
            global::ThanksBLL.ThanksBLL.Command("start:61");
        });
        ToolboxForm toolbox = global::ThanksBLL.ThanksBLL.toolBoxForm;
        Assert.False(toolbox.IsDisposed);
        Assert.True(toolbox.Visible);
        global::ThanksBLL.ThanksBLL.Command("stop:61");
    }
}
