// An example host: the host display program's part in short. It loads the plug-in (ThanksBLL.dll beside it, or the
// path given) as the host does, runs a WinForms message loop, passes each line of its standard input to
// ThanksBLL.Command on that UI thread, prints what Command returns, and ends when its input ends. What the plug-in
// sends to the host window is printed by the stand-in in stubs/winapi.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThanksBLL.dll");
        MethodInfo command = Assembly.LoadFrom(path).GetType("ThanksBLL.ThanksBLL").GetMethod("Command");
        Control ui = new Control();
        ui.CreateControl();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine(ui.Invoke(new Func<object>(() => command.Invoke(null, new object[] { line }))));
            }
            ui.Invoke(new Action(Application.ExitThread));
        }) { IsBackground = true }.Start();
        Application.Run();
        Environment.Exit(0);
    }
}
