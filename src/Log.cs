/*
 * Appends timestamped lines to a log file in the roaming application data folder and creates the
 * folder on each write. A static lock serialises writers across threads, and any I/O error is
 * swallowed, so Write never throws.
 */
using System;
using System.IO;

namespace MeldeZa.Wpf
{
    // 统一日志：任意线程都可写，追加到 %APPDATA%\MeldeZa\lanvara.log
    internal static class Log
    {
        private static readonly object _gate = new object();

        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MeldeZa", "lanvara.log");
            }
        }

        public static void Write(string msg)
        {
            try
            {
                lock (_gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
