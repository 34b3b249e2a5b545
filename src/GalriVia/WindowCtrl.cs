using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace GalriVia
{
    public class WindowCtrl
    {
        // winform 禁用close按钮
        public const int MF_BYPOSITION = 0x400;
        public const int MF_DISABLED = 0x2;
        [DllImport("user32.dll", EntryPoint = "GetSystemMenu")]
        public static extern IntPtr GetSystemMenu(IntPtr hwnd, int revert);
        [DllImport("user32.dll", EntryPoint = "RemoveMenu")]
        public static extern int RemoveMenu(IntPtr hmenu, int npos, int wflags);
        [DllImport("user32.dll", EntryPoint = "GetMenuItemCount")]
        public static extern int GetMenuItemCount(IntPtr hmenu);
    }
}
