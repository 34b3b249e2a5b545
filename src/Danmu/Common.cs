using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GalriVia;

namespace Danmu
{
    /// <summary>
    /// 各平台共用的方法
    /// </summary>
    public class Common
    {
        public static Random ran = new Random();

        public static string qqNumber
        {
            get { return Contact.qqNumber; }
        }

        public static string TEXT(string s)
        {
            return Encrypt.TEXT(s);
        }

        public static void Log(Exception ex)
        {
            GalriVia.Log.Write(ex);
        }

        public static void showError(string s)
        {
            Error.showError(s);
        }

        public static void showError(Exception ex)
        {
            Error.ShowError(ex);
        }

        /// <summary>
        /// 当前时间戳（秒）
        /// </summary>
        public static long GetTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// 当前时间戳（毫秒）
        /// </summary>
        public static long GetTimeStamp2()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public static long DateTimeToUnixTimestamp(DateTime time)
        {
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }

        /// <summary>
        /// md5，小写十六进制
        /// </summary>
        public static string md5(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(s));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// 取字符串里的第一个整数，没有返回0
        /// </summary>
        public static int getIntFromString(string s)
        {
            int value = 0;
            Match m = Regex.Match(s ?? "", "[0-9]+");
            if (m.Success)
            {
                int.TryParse(m.Value, out value);
            }
            return value;
        }

        /// <summary>
        /// 数字转中文，如 12 转为 十二
        /// </summary>
        public static string NumberToChinese(int number)
        {
            if (number == 0)
            {
                return TEXT("零");
            }
            if (number < 0)
            {
                return TEXT("负") + NumberToChinese(-number);
            }
            string[] sectionUnits = { TEXT("亿"), TEXT("万"), "" };
            int[] sections = { number / 100000000, number / 10000 % 10000, number % 10000 };
            string result = "";
            bool needZero = false;
            for (int i = 0; i < sections.Length; i++)
            {
                if (sections[i] == 0)
                {
                    needZero = result.Length > 0;
                    continue;
                }
                if (result.Length > 0 && (needZero || sections[i] < 1000))
                {
                    result += TEXT("零");
                }
                result += sectionToChinese(sections[i]) + sectionUnits[i];
                needZero = false;
            }
            if (result.StartsWith(TEXT("一十")))
            {
                result = result.Substring(1);
            }
            return result;
        }

        private static string sectionToChinese(int section)
        {
            string digits = TEXT("零一二三四五六七八九");
            string[] units = { TEXT("千"), TEXT("百"), TEXT("十"), "" };
            string result = "";
            bool needZero = false;
            for (int i = 0, div = 1000; i < 4; i++, div /= 10)
            {
                int d = section / div % 10;
                if (d == 0)
                {
                    needZero = result.Length > 0;
                    continue;
                }
                if (needZero)
                {
                    result += digits[0];
                    needZero = false;
                }
                result += digits[d] + units[i];
            }
            return result;
        }

        public static string GetPlatformChineseName(string platform)
        {
            switch (platform)
            {
                case "1": return TEXT("斗鱼");
                case "3": return TEXT("龙珠");
                case "4": return TEXT("战旗");
                case "6": return TEXT("哔哩哔哩");
                case "7": return TEXT("全民");
                case "8": return TEXT("火猫");
                default: return TEXT("熊猫");
            }
        }

        /// <summary>
        /// 按BOM判断文件编码，没有BOM用系统默认编码
        /// </summary>
        public static Encoding GetFileEncodeType(string path)
        {
            byte[] bom = new byte[3];
            int length;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                length = fs.Read(bom, 0, 3);
            }
            if (length >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
            {
                return Encoding.UTF8;
            }
            if (length >= 2 && bom[0] == 0xFF && bom[1] == 0xFE)
            {
                return Encoding.Unicode;
            }
            if (length >= 2 && bom[0] == 0xFE && bom[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode;
            }
            return Encoding.Default;
        }

        public static string readFromFile(string path, bool isDefaultEncoding)
        {
            return File.ReadAllText(path, isDefaultEncoding ? Encoding.Default : Encoding.UTF8);
        }

        public static void write2File(string path, string content, bool isDefaultEncoding)
        {
            File.WriteAllText(path, content, isDefaultEncoding ? Encoding.Default : Encoding.UTF8);
        }

        /// <summary>
        /// 读取搜狗细胞词库(.scel)的词
        /// </summary>
        public static void ReadScel(string path, out List<string> words)
        {
            words = new List<string>();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                Stream stream = reader.BaseStream;
                stream.Position = 0x2628;
                while (stream.Position + 4 <= stream.Length)
                {
                    int sameCount = reader.ReadUInt16();
                    int pinyinLength = reader.ReadUInt16();
                    stream.Position += pinyinLength;
                    for (int i = 0; i < sameCount; i++)
                    {
                        int wordLength = reader.ReadUInt16();
                        words.Add(Encoding.Unicode.GetString(reader.ReadBytes(wordLength)));
                        int extLength = reader.ReadUInt16();
                        stream.Position += extLength;
                    }
                }
            }
        }

        /// <summary>
        /// 转为 \uXXXX 形式
        /// </summary>
        public static string GetUnicode(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                sb.Append(TEXT("\\u")).Append(((int)c).ToString("x4"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 去掉龙珠不能发送的字符（控制字符、表情等四字节字符）
        /// </summary>
        public static string FilterUncommonForLongzhu(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (!char.IsSurrogate(c) && !char.IsControl(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static bool IsOnline(TcpClient client)
        {
            try
            {
                return client != null && client.Connected && !(client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, int flags, IntPtr reserved);

        private const int INTERNET_COOKIE_HTTPONLY = 0x00002000;

        /// <summary>
        /// 内置浏览器中该网址的cookie
        /// </summary>
        public static string GetCookies(string url)
        {
            try
            {
                int size = 0;
                if (!InternetGetCookieEx(url, null, null, ref size, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero) || size <= 0)
                {
                    return "";
                }
                StringBuilder cookie = new StringBuilder(size);
                if (!InternetGetCookieEx(url, null, cookie, ref size, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
                {
                    return "";
                }
                return cookie.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static string HttpGetConnectToServer(string url)
        {
            return Contact.HttpGetConnectToServer(url, Encoding.UTF8);
        }

        public static string HttpGetConnectToServer(string url, string cookie)
        {
            return request(url, null, cookie, null);
        }

        public static byte[] HttpGetConnectToServerByByte(string url)
        {
            return Contact.HttpGetConnectToServerByByte(url);
        }

        public static string HttpGetConnectToServerForDouyu(string url)
        {
            return HttpGetConnectToServer(url);
        }

        public static string HttpGetConnectToServerForPanda(string url)
        {
            return HttpGetConnectToServer(url);
        }

        public static string HttpGetConnectToServerForPanda(string url, string cookie, string referer)
        {
            return request(url, null, cookie, TEXT("Referer: ") + referer);
        }

        public static string HttpGetConnectToServerForLongzhu(string url, string cookie, string header)
        {
            return request(url, null, cookie, header);
        }

        public static string HttpPost(string url, string data)
        {
            return request(url, data, null, null);
        }

        public static string HttpPostForQuanming(string url, string data, string cookies)
        {
            return request(url, data, cookies, null);
        }

        /// <summary>
        /// GET，或有data时POST，带cookie和一行请求头，返回UTF-8文本，失败返回空串
        /// </summary>
        private static string request(string url, string data, string cookie, string header)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = data == null ? "GET" : "POST";
                request.Timeout = 15000;
                request.ServicePoint.Expect100Continue = false;
                if (!string.IsNullOrEmpty(cookie))
                {
                    request.Headers[HttpRequestHeader.Cookie] = cookie;
                }
                if (!string.IsNullOrEmpty(header) && header.IndexOf(':') > 0)
                {
                    string name = header.Substring(0, header.IndexOf(':')).Trim();
                    string value = header.Substring(header.IndexOf(':') + 1).Trim();
                    if (name.Equals("Referer", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Referer = value;
                    }
                    else
                    {
                        request.Headers[name] = value;
                    }
                }
                if (data != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(data);
                    request.ContentType = "application/json";
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
