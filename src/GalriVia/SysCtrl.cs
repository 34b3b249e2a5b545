using System.Diagnostics;
using System.Windows;

namespace GalriVia
{
    /// <summary>
    /// 系统方法
    /// </summary>
    public class SysCtrl
    {
        public static string RunCmd(string command)
        {
            Process process = new Process();
            process.StartInfo.FileName = Encrypt.TEXT("cmd.exe");
            process.StartInfo.Arguments = Encrypt.TEXT("/c ") + command;
            process.StartInfo.UseShellExecute = false; //关闭Shell的使用     
            process.StartInfo.RedirectStandardInput = true; //重定向标准输入  
            process.StartInfo.RedirectStandardOutput = true; //重定向标准输出      
            process.StartInfo.RedirectStandardError = true; //重定向错误输出     
            process.StartInfo.CreateNoWindow = true; //隐藏窗口  
            process.Start();
            process.BeginErrorReadLine();
            string output = process.StandardOutput.ReadToEnd();
            process.Close();
            return output;
        }

        /// <summary>
        /// 关闭应用
        /// </summary>
        public static void Taskkill()
        {
            string path = Process.GetCurrentProcess().MainModule.FileName;
            string[] pathItem = path.Split('\\');
            RunCmd(Encrypt.TEXT("taskkill /im ") + pathItem[pathItem.Length - 1] + Encrypt.TEXT(" /f "));
        }

        /// <summary>
        /// 重启应用
        /// </summary>
        public static void AppRestart()
        {
            string path = Process.GetCurrentProcess().MainModule.FileName;
            string[] pathItem = path.Split('\\');
            string absoluteLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;//获取应用程序及文件名      
            absoluteLocation.Substring(0, absoluteLocation.LastIndexOf(Encrypt.TEXT("\\")));//获取绝对路径  
            absoluteLocation.Substring(absoluteLocation.LastIndexOf(Encrypt.TEXT("\\"))).Replace(Encrypt.TEXT("\\"), ""); //获取文件名称
            Process.Start(path);
            RunCmd(Encrypt.TEXT("taskkill /pid ") + Process.GetCurrentProcess().Id + Encrypt.TEXT(" /f"));
            //关闭原进程
        }

        /// <summary>
        /// 判断进程是否已经启动
        /// </summary>
        public static bool IsProcessRunning(string s)
        {
            Process[] explores = Process.GetProcessesByName(s);
            return (explores.Length != 0);
        }
    }
}
