using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PelnoMex.TrayIcon
{
    /// <summary>
    /// Hands a second start's argument to the running program: each UTF-8 byte as the LParam of
    /// WM_SHOWPELNOMEX, then one with LParam 0 (see MainForm.WndProc).
    /// </summary>
    public static class SingleInstance
    {
        private static readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;
        public static readonly int WM_SHOWPELNOMEX = RegisterWindowMessage("WM_SHOWPELNOMEX");

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        public static void HandOver(string argument)
        {
            foreach (byte b in Encoding.UTF8.GetBytes(argument))
            {
                PostMessage(HWND_BROADCAST, WM_SHOWPELNOMEX, IntPtr.Zero, (IntPtr)b);
            }
            PostMessage(HWND_BROADCAST, WM_SHOWPELNOMEX, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
