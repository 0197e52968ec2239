/*
 * Wraps external archive tools. FindTool looks for an executable in the tools folder and then on
 * PATH, and Run starts it hidden, captures its output and returns the exit code. Extract prefers
 * 7-Zip and falls back to UnRAR only for .rar names. IsArchive, IsLaterVolume and FirstVolumeOf
 * share the Volume pattern for split archives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace MeldeZa.Wpf
{
    /// <summary>
    /// 压缩包解压 / 文件夹打包：交给 7-Zip（7z / 7za），rar 在没有 7-Zip 时可用 UnRAR。
    /// 这些程序放在程序目录的 tools 文件夹里或 PATH 上；找不到时 Find* 返回 null，解压返回错误文字。
    /// </summary>
    internal static class Extractor
    {
        // x.part2.rar / x.7z.002 / x.zip.002 / x.r00 这类分卷
        private static readonly Regex Volume = new Regex(@"\.(part(\d+)\.rar|(7z|zip)\.(\d{3})|r\d{2})$", RegexOptions.IgnoreCase);

        public static string ToolsDir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools"); } }

        /// <summary>建好 tools 文件夹，方便把 7z / ffmpeg 放进去。</summary>
        public static void EnsureToolsDir()
        {
            try { Directory.CreateDirectory(ToolsDir); }
            catch (Exception ex) { Log.Write("create tools dir failed: " + ex.Message); }
        }

        public static string FindSevenZip() { return FindTool("7z", "7za"); }
        public static string FindUnRar() { return FindTool("UnRAR", "unrar"); }

        /// <summary>解压工具："7z @ 路径" 或 "UnRAR @ 路径"，都没有时为 null。</summary>
        public static string ToolInfo()
        {
            string p = FindSevenZip();
            if (p != null) return "7z @ " + p;
            p = FindUnRar();
            return p == null ? null : "UnRAR @ " + p;
        }

        /// <summary>先找 tools 文件夹，再找 PATH。</summary>
        internal static string FindTool(params string[] names)
        {
            // The tools folder is searched before the PATH entries, which keep their order. Within
            // each folder the names are tried in the order given, each first with ".exe" and then
            // bare, so tools\7z.exe wins over a 7za.exe in the same folder.
            var dirs = new List<string> { ToolsDir };
            dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (string d in dirs)
            {
                if (string.IsNullOrWhiteSpace(d)) continue;
                foreach (string n in names)
                    foreach (string ext in new[] { ".exe", "" })
                    {
                        // Quotes around a PATH entry are trimmed, and an entry that makes
                        // Path.Combine throw is skipped instead of ending the search.
                        try { string f = Path.Combine(d.Trim('"'), n + ext); if (File.Exists(f)) return f; }
                        catch { }
                    }
            }
            return null;
        }

        public static bool IsArchive(string path)
        {
            string p = (path ?? "").ToLowerInvariant();
            // Only the name is checked (.zip, .rar, .7z or a volume name such as "x.7z.002"); the
            // file contents are never inspected.
            return p.EndsWith(".zip") || p.EndsWith(".rar") || p.EndsWith(".7z") || Volume.IsMatch(p);
        }

        /// <summary>分卷压缩包里第一卷之后的那些卷。</summary>
        public static bool IsLaterVolume(string path)
        {
            // Group 2 holds the .partN.rar number and group 4 the .7z or .zip number.
            // "a.part3.rar" gives 3 and is a later volume, "a.7z.001" gives 1 and is not, and any
            // .rNN match counts as later.
            var m = Volume.Match(path ?? "");
            if (!m.Success) return false;
            if (m.Groups[2].Success) return int.Parse(m.Groups[2].Value) > 1;
            if (m.Groups[4].Success) return int.Parse(m.Groups[4].Value) > 1;
            return true;   // x.r00 之前还有 x.rar
        }

        /// <summary>分卷的第一卷路径；不是分卷时为 null。</summary>
        public static string FirstVolumeOf(string path)
        {
            var m = Volume.Match(path ?? "");
            if (!m.Success) return null;
            // The stem is the name before the matched suffix, and the part number is zero-padded
            // to its original width: "x.part03.rar" maps to "x.part01.rar" and "x.7z.005" to
            // "x.7z.001".
            string stem = path.Substring(0, m.Index);
            if (m.Groups[2].Success) return stem + ".part" + "1".PadLeft(m.Groups[2].Length, '0') + ".rar";
            if (m.Groups[4].Success) return stem + "." + m.Groups[3].Value + ".001";
            return stem + ".rar";
        }

        /// <summary>
        /// 解压到压缩包旁边的同名文件夹。成功返回 null，否则返回错误文字；
        /// 缺密码或密码不对时 needPassword = true。
        /// </summary>
        public static string Extract(string archive, string password, out bool needPassword)
        {
            needPassword = false;
            string name = Path.GetFileName(archive);
            // For a volume, the target folder is named after the text before the volume suffix, so
            // every part of "movie.partN.rar" goes to "movie"; "pics.zip" goes to "pics".
            var m = Volume.Match(name);
            string dir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(archive)),
                m.Success ? name.Substring(0, m.Index) : Path.GetFileNameWithoutExtension(name));
            // 没给密码时用占位密码：加密包会直接报密码错误，而不是停下来等输入
            string pwd = string.IsNullOrEmpty(password) ? "-" : password;
            string exe = FindSevenZip(), output;
            int code;
            if (exe != null)
                code = Run(exe, "x -y -p\"" + pwd + "\" -o\"" + dir + "\" \"" + archive + "\"", -1, null, out output);
            else if ((exe = FindUnRar()) != null && name.ToLowerInvariant().EndsWith(".rar"))
            {
                // UnRAR extracts into its working directory, so the folder must exist before the
                // call; 7-Zip is given the target through -o instead.
                Directory.CreateDirectory(dir);
                code = Run(exe, "x -y -p\"" + pwd + "\" \"" + Path.GetFullPath(archive) + "\"", -1, dir, out output);
            }
            else return "未找到解压工具（7z / UnRAR）";
            if (code == 0) return null;
            // A failure is treated as a password problem when the tool output contains "password"
            // in any letter case; otherwise the exit code and trimmed output are returned.
            needPassword = output.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0;
            return needPassword ? "需要密码或密码错误" : "解压失败（" + code + "）：" + output.Trim();
        }

        /// <summary>用 7z 把文件夹打包成 .zip（压缩包第一层就是这个文件夹）。</summary>
        public static bool CreateZip(string srcDir, string zipPath, Action<string> log)
        {
            string exe = FindSevenZip();
            if (exe == null) { if (log != null) log("zip: 7z not found"); return false; }
            string output;
            int code = Run(exe, "a -tzip -y \"" + zipPath + "\" \"" + srcDir.TrimEnd('\\', '/') + "\"", -1, null, out output);
            if (log != null) log("zip: 7z exit " + code + (code == 0 ? "" : " " + output.Trim()));
            return code == 0;
        }

        /// <summary>运行外部程序，返回退出码，output 为 stdout + stderr；超时会结束进程并返回 -1。</summary>
        internal static int Run(string exe, string args, int timeoutMs, string workDir, out string output)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            if (workDir != null) psi.WorkingDirectory = workDir;
            using (var p = Process.Start(psi))
            {
                // Standard input is closed at once, so a tool that prompts for input reads
                // end-of-input instead of waiting.
                p.StandardInput.Close();
                // Both pipes are read asynchronously before the wait, so a child that fills one
                // pipe buffer cannot stall while the parent waits for it to exit.
                var so = p.StandardOutput.ReadToEndAsync();
                var se = p.StandardError.ReadToEndAsync();
                // A timeout of -1 waits indefinitely. On timeout the process is killed, with any
                // error ignored, and a timeout message replaces the output.
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    output = "超时：" + Path.GetFileName(exe);
                    return -1;
                }
                output = so.Result + se.Result;
                return p.ExitCode;
            }
        }
    }
}
