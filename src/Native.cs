using System;
using System.Runtime.InteropServices;

namespace MeldeZa.Wpf
{
    internal static class Native
    {
        /// <summary>shell32 ShellExecuteW：返回值大于 32 表示成功。</summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int ShellExecuteW(IntPtr hwnd, string operation, string file, string parameters, string directory, int showCmd);
    }
}
