/*
 * Provides HTTP GET helpers that return text or bytes, a background fetch of two values into
 * static fields with an optional WPF element update, and a way to open a URL in the browser. Each
 * GET helper sets a 15-second timeout, turns off Expect: 100-continue and wraps gzip responses in
 * a GZipStream. On any exception it closes the response and returns an empty string or null
 * instead of throwing. Error reads qqNumber to build its messages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Security.Principal;

namespace GalriVia
{
    public class Contact
    {
        /// <summary>
        /// Stays empty until UpdateQQNumber completes, and is written from a worker thread.
        /// </summary>
        public static string qqNumber = "";
        public static string qqLink = "";

        public static void UpdateQQNumber(UIElement element = null, string prefix = "")
        {
            // 创建一个后台操作对象
            BackgroundWorker bw = new BackgroundWorker();

            //定义后台操作
            bw.DoWork += new DoWorkEventHandler(
              (object o, DoWorkEventArgs e) =>
              {
                  // The two requests run one after the other on the worker thread, and each leaves
                  // an empty string on failure.
                  qqNumber = HttpGetConnectToServerForQQ("http://pluginhost.example/qq.php?key=1");
                  qqLink = HttpGetConnectToServerForQQ("http://pluginhost.example/qq.php?key=2");
              });

            // RunWorkerCompleted is raised on the calling thread when that thread has a
            // synchronization context, such as the WPF dispatcher, so the element can be updated
            // here.
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
           (object o, RunWorkerCompletedEventArgs e) =>
           {
               if (element != null)
               {
                   // Only TextBlock and Button are updated. Any other element is left unchanged.
                   if (element is System.Windows.Controls.TextBlock)
                   {
                       ((System.Windows.Controls.TextBlock)element).Text = prefix + qqNumber;
                   }
                   else if (element is System.Windows.Controls.Button)
                   {
                       ((System.Windows.Controls.Button)element).Content = prefix + qqNumber;
                   }
               }
           });
            // 开始执行后台操作
            bw.RunWorkerAsync();
        }

        public static string HttpGetConnectToServer(string serverUrl, Encoding encoding)
        {
            HttpWebResponse WebResponseObject = null;
            try
            {
                HttpWebRequest WebRequestObject = (HttpWebRequest)HttpWebRequest.Create(serverUrl);
                WebRequestObject.ContentType = "application/json";
                WebRequestObject.Method = "GET";
                WebRequestObject.Timeout = 15000;
                WebRequestObject.ServicePoint.Expect100Continue = false;

                WebResponseObject = (HttpWebResponse)WebRequestObject.GetResponse();
                Stream ResponseStream = WebResponseObject.GetResponseStream();

                // Automatic decompression is not enabled, so gzip is detected from the header,
                // ignoring case, and unwrapped by hand.
                if (WebResponseObject.ContentEncoding.ToLower().Contains("gzip"))
                {
                    ResponseStream = new System.IO.Compression.GZipStream(ResponseStream, System.IO.Compression.CompressionMode.Decompress);
                }
                // The caller's encoding decodes the body, and any charset sent by the server is
                // ignored.
                StreamReader StreamReaderObject = new StreamReader(ResponseStream, encoding);
                string ResponseContent = StreamReaderObject.ReadToEnd();

                WebResponseObject.Close();
                StreamReaderObject.Close();

                return ResponseContent;
            }
            catch
            {
                if (WebResponseObject != null)
                {
                    WebResponseObject.Close();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// 从远程读入
        /// </summary>
        /// <param name="serverUrl"></param>
        /// <returns></returns>
        public static byte[] HttpGetConnectToServerByByte(string serverUrl)
        {
            HttpWebResponse WebResponseObject = null;
            try
            {
                HttpWebRequest WebRequestObject = (HttpWebRequest)HttpWebRequest.Create(serverUrl);
                WebRequestObject.Method = "GET";
                WebRequestObject.Timeout = 15000;
                // NoCacheNoStore forces a fresh download and stores nothing in the cache.
                WebRequestObject.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                WebRequestObject.ServicePoint.Expect100Continue = false;

                WebResponseObject = (HttpWebResponse)WebRequestObject.GetResponse();
                Stream ResponseStream = WebResponseObject.GetResponseStream();
                if (WebResponseObject.ContentEncoding.ToLower().Contains("gzip"))
                {
                    ResponseStream = new System.IO.Compression.GZipStream(ResponseStream, System.IO.Compression.CompressionMode.Decompress);
                }
                StreamReader StreamReaderObject = new StreamReader(ResponseStream);
                byte[] data = null;
                using (MemoryStream _stream = new MemoryStream())
                {
                    byte[] tempData = new byte[1024];
                    int size = 0;
                    // Reads the raw BaseStream, not decoded text, in 1024-byte chunks until Read
                    // returns 0, so the bytes are kept unchanged.
                    while ((size = StreamReaderObject.BaseStream.Read(tempData, 0, tempData.Length)) > 0)
                    {
                        _stream.Write(tempData, 0, size);
                    }
                    data = _stream.ToArray();
                    _stream.Close();
                }
                WebResponseObject.Close();
                StreamReaderObject.Close();
                return data;
            }
            catch
            {
                if (WebResponseObject != null)
                {
                    WebResponseObject.Close();
                }
                // Failure returns null, while a successful empty body returns an empty array.
                return null;
            }
        }

        /// <summary>
        /// 获取QQ的数据
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string HttpGetConnectToServerForQQ(string url)
        {
            HttpWebResponse response = null;
            try
            {
                //创建Httphttpwebrequest对象
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Method = "GET";  //get/post
                request.Timeout = 15000;
                // A fixed Referer header is sent, and the body is always decoded as UTF-8.
                request.Referer = "http://y.qq.com/index.html";
                request.ServicePoint.Expect100Continue = false;

                //得到响应HttpWebResponse
                response = (HttpWebResponse)request.GetResponse();
                Stream ResponseStream = response.GetResponseStream();

                if (response.ContentEncoding.ToLower().Contains("gzip"))
                {
                    ResponseStream = new System.IO.Compression.GZipStream(ResponseStream, System.IO.Compression.CompressionMode.Decompress);
                }
                StreamReader StreamReaderObject = new StreamReader(ResponseStream, Encoding.UTF8);
                string ResponseContent = StreamReaderObject.ReadToEnd();

                response.Close();
                StreamReaderObject.Close();

                return ResponseContent;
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

        //弹出默认浏览器。                
        public static void OpenSiteByDefaultBrowser(string url)
        {
            // Reads the shell command for the http scheme. A missing key or value throws, since
            // this method catches nothing.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("http\\shell\\open\\command\\");
            string pp = key.GetValue("").ToString();
            // For the command "C:\b\x.exe" "%1" (with its quotes), IndexOf finds .exe at 7, so the
            // cut is 11 characters. Because that starts with a quote, it is redone as 12 to
            // include the closing quote. If .exe is absent, −1 + 4 keeps 3 characters, File.Exists
            // fails, and the error path runs.
            string browser = pp.Substring(0, pp.ToLower().IndexOf(".exe") + 4);
            if (browser.StartsWith("\""))
            {
                browser = pp.Substring(0, pp.ToLower().IndexOf(".exe") + 5);
            }
            // The browser path is only checked for existence. Process.Start(url) lets the shell
            // choose the program.
            if (System.IO.File.Exists(browser.Trim('"')))
            {
                System.Diagnostics.Process.Start(url);
            }
            else
            {
                Error.showError("打开默认浏览器失败, 请手动打开链接" + url);
            }
        }
    }
}
