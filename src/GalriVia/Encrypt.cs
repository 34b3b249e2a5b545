using System;
using System.Text;

namespace GalriVia
{
    /// <summary>
    /// 字符串常量与编码
    /// </summary>
    public class Encrypt
    {
        /// <summary>
        /// 字符串常量的包装，原样返回
        /// </summary>
        public static string TEXT(string s)
        {
            return s;
        }

        /// <summary>
        /// 转为Base64(UTF-8)
        /// </summary>
        public static string ToBase64(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }
    }
}
