using System;
using System.IO;

namespace GalriVia
{
    /// <summary>
    /// 错误日志，写入 AppData\GalriVia\log.txt
    /// </summary>
    public class Log
    {
        public static void Write(Exception ex)
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Encrypt.TEXT("GalriVia"));
                Directory.CreateDirectory(path);
                File.AppendAllText(Path.Combine(path, Encrypt.TEXT("log.txt")), DateTime.Now.ToString() + Encrypt.TEXT(" ") + ex + Encrypt.TEXT("\r\n"));
            }
            catch (Exception)
            {
            }
        }
    }
}
