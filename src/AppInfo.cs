/*
 * Builds version and diagnostic strings: the assembly version with process bitness, a build date
 * taken from the assembly file on disk, and a multi-line block for feedback that also pulls the
 * server, language and log path from ApiConfig, Cfg and Log.
 */
using System;
using System.IO;
using System.Reflection;

namespace MeldeZa.Wpf
{
    // 版本与诊断信息（关于窗口、设置页、主窗口底部的版本号）
    internal static class AppInfo
    {
        /// <summary>程序版本（项目文件的 Version）。</summary>
        public static string Version
        {
            get { return typeof(AppInfo).Assembly.GetName().Version.ToString(); }
        }

        public static string VersionLine
        {
            get { return Version + (Environment.Is64BitProcess ? " (64 位)" : " (32 位)"); }
        }

        /// <summary>程序文件的生成日期。</summary>
        public static string BuildDate
        {
            get
            {
                // The date is the file's last-write time, not a value stored in the assembly; any
                // failure, such as an empty Location, gives an empty string instead of an
                // exception.
                try { return File.GetLastWriteTime(typeof(AppInfo).Assembly.Location).ToString("yyyy-MM-dd"); }
                catch { return ""; }
            }
        }

        /// <summary>贴到反馈里的诊断文本。</summary>
        public static string Diagnostics()
        {
            return "版本: " + VersionLine + Environment.NewLine
                 + "构建日期: " + BuildDate + Environment.NewLine
                 + "运行环境: .NET " + Environment.Version + " · " + Environment.OSVersion.VersionString + Environment.NewLine
                 + "服务器: " + ApiConfig.Server + Environment.NewLine
                 + "语言: " + Cfg.Language + Environment.NewLine
                 + "日志: " + Log.FilePath + Environment.NewLine;
        }
    }
}
