using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GalriVia;
using Platforms;
using Xunit;

/// <summary>Chat sent as the account signed in through the host's built-in browser, and the use report.</summary>
[Collection("LiveServer")]
public class AccountTests
{
    [Theory]
    [InlineData("Panda", "10301", "panda.tv")]
    [InlineData("Longzhu", "lzsend", "plu.cn")]
    [InlineData("Quanming", "qmsend", "quanmin.tv")]
    public void OnlyASignedInAccountSendsAndItsLineComesBackAsItsChat(string name, string room, string address)
    {
        string site = name.ToLower();
        string cookies = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("HOSTSTUB_COOKIES", cookies);
        Base platform = (Base)Activator.CreateInstance(typeof(Base).Assembly.GetType("Platforms." + name), room);
        string url = platform.PlatFormBaseURL + room;
        Live.Run(platform, site, room, got => got.OfType<DanmuItem>().Any(d => d.userName == "答谢姬" && d.content == "谢谢大家"), () =>
        {
            Assert.False(platform.CheckCookie(url));
            File.WriteAllText(cookies, address + " " + Live.Control(site, null, "login", "user=答谢姬") + "\n");
            Assert.True(platform.CheckCookie(url));
            Assert.Equal("答谢姬", platform.SenderName);
            Assert.True(platform.Send(url, "谢谢大家"));
            return "";
        });
        Environment.SetEnvironmentVariable("HOSTSTUB_COOKIES", null);
        File.Delete(cookies);
    }

    [Fact]
    public void CheckReportsUseWithAGuidThatStaysAcrossStarts()
    {
        string room = "check" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Func<string[]> reports = () => Live.Control("check", null, "").Split('\n').Where(r => r.Contains("," + room + ",")).ToArray();
        string ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalriVia", "pluginsinfo.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini));
        File.WriteAllText(ini, "[ Base ]\nother=1\n");   // the section in another case and spacing than [base]
        Check first = new Check(), second = new Check();
        first.start(1, Check.Type.thanks, 12, room, "a", "b", "c");
        Live.Until(() => reports().Length == 1, "the first report");
        second.start(1, Check.Type.thanks, 12, room, "a", "b", "c");
        Live.Until(() => reports().Length == 2, "the second report");
        first.stop();
        second.stop();

        string[] fields = reports()[0].Split(',');
        Assert.Equal(new[] { "1", "2", "12", room }, fields.Take(4));
        Assert.True(Guid.TryParse(fields[4], out _));
        Assert.Equal(new[] { "a", "b", "c" }, fields.Skip(5));
        Assert.Equal(reports()[0], reports()[1]);
        Assert.Single(File.ReadAllLines(ini), l => l.Contains("["));
    }

    [Fact]
    public void AReplyThatFailsToReadDoesNotHoldItsConnectionFromLaterCalls()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Answer(client));
                }
            }
            catch (Exception)
            {
                // the listener stopped
            }
        }) { IsBackground = true }.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal("", Contact.HttpGetConnectToServer(url + "gzip", Encoding.UTF8));
        }
        Assert.Equal("ok", Contact.HttpGetConnectToServer(url + "plain", Encoding.UTF8));
        listener.Stop();
    }

    /// <summary>Answers each request on the connection with "ok", said to be gzip where the path asks.</summary>
    private static void Answer(TcpClient client)
    {
        try
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream);
            string request;
            while ((request = reader.ReadLine()) != null)
            {
                for (string header = request; !string.IsNullOrEmpty(header); header = reader.ReadLine())
                {
                }
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n" + (request.Contains("/gzip") ? "Content-Encoding: gzip\r\n" : "") + "Content-Length: 2\r\n\r\nok");
                stream.Write(reply, 0, reply.Length);
            }
        }
        catch (IOException)
        {
        }
        client.Close();
    }
}
