/*
 * Switches launch at logon by writing or deleting a fixed value under the current user's Run key,
 * holding the entry assembly's path. Registry errors are swallowed: the check reports false and a
 * failed write is only logged.
 */
using System;
using Microsoft.Win32;

namespace MeldeZa.Wpf
{
    // 开机自启：HKCU\Software\Microsoft\Windows\CurrentVersion\Run 下的 LanvaRa 值
    internal static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "LanvaRa";

        public static bool IsEnabled
        {
            get
            {
                try
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                        return k != null && k.GetValue(ValueName) != null;
                }
                catch { return false; }
            }
        }

        public static void Set(bool enabled)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is quoted so that a path containing spaces is read as a single
                    // command.
                    if (enabled) k.SetValue(ValueName, "\"" + System.Reflection.Assembly.GetEntryAssembly().Location + "\"");
                    else k.DeleteValue(ValueName, false);
                }
            }
            catch (Exception ex) { Log.Write("autostart failed: " + ex.Message); }
        }
    }
}
