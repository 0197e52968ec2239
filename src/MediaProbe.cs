/*
 * Reads video properties and grabs cover frames by running ffprobe and ffmpeg through
 * Extractor.FindTool and Extractor.Run, each call with a timeout. Probe parses key=value lines
 * into a MediaInfo, MakeCoverFromUrl writes a frame to a temporary file and returns its bytes, and
 * Describe formats the result. A missing tool, a non-zero exit or unusable output gives null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MeldeZa.Wpf
{
    /// <summary>视频信息：宽高、时长（秒）、视频编码。</summary>
    internal class MediaInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public double Duration { get; set; }
        public string VideoCodec { get; set; }
    }

    /// <summary>
    /// 视频探测与封面：调用 ffprobe / ffmpeg（程序目录的 tools 文件夹或 PATH 里）；
    /// 找不到程序或读不出来时返回 null。
    /// </summary>
    internal static class MediaProbe
    {
        private static readonly string[] VideoExts = { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".ts" };

        /// <summary>按扩展名判断。</summary>
        public static bool IsVideo(string pathOrName)
        {
            string s = pathOrName ?? "";
            int dot = s.LastIndexOf('.');
            // The part from the last dot is compared without regard to case, so "Clip.MKV" matches
            // but "clip.mp4.part" does not.
            return dot >= 0 && Array.IndexOf(VideoExts, s.Substring(dot).ToLowerInvariant()) >= 0;
        }

        public static string FindFfmpeg() { return Extractor.FindTool("ffmpeg"); }
        public static string FindFfprobe() { return Extractor.FindTool("ffprobe"); }

        /// <summary>用 ffprobe 读第一条视频流的宽高、编码和时长。</summary>
        public static MediaInfo Probe(string file)
        {
            string exe = FindFfprobe(), output;
            if (exe == null) return null;
            // With -v error and noprint_wrappers, output is bare lines such as "width=1920"; a
            // non-zero exit or the 30-second timeout gives null.
            if (Extractor.Run(exe, "-v error -select_streams v:0 -show_entries stream=width,height,codec_name:format=duration -of default=noprint_wrappers=1 \"" + file + "\"",
                30000, null, out output) != 0) return null;
            var info = new MediaInfo { VideoCodec = "" };
            foreach (string line in output.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                // Trimming removes the carriage return on each line. Values that fail to parse,
                // such as "N/A", leave the field at 0, and a repeated key overwrites the earlier
                // value.
                string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                int n; double d;
                if (k == "width" && int.TryParse(v, out n)) info.Width = n;
                else if (k == "height" && int.TryParse(v, out n)) info.Height = n;
                else if (k == "codec_name") info.VideoCodec = v;
                else if (k == "duration" && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) info.Duration = d;
            }
            return info.Width > 0 || info.Duration > 0 ? info : null;
        }

        /// <summary>
        /// 用 ffmpeg 从视频地址的第 seconds 秒截一帧缩成 320 宽的 jpg（只读需要的那一段），
        /// 返回图片字节；临时文件 outPath 用完即删。失败返回 null。
        /// </summary>
        public static byte[] MakeCoverFromUrl(string url, string outPath, int seconds)
        {
            string exe = FindFfmpeg(), output;
            if (exe == null) return null;
            try
            {
                // Putting -ss before -i seeks in the input, so only the needed part of the stream
                // is read; scale=320:-2 keeps the aspect ratio with an even height.
                int code = Extractor.Run(exe, "-y -v error -ss " + seconds + " -i \"" + url + "\" -frames:v 1 -vf scale=320:-2 \"" + outPath + "\"",
                    60000, null, out output);
                if (code != 0 || !File.Exists(outPath)) { Log.Write("ffmpeg cover failed (" + code + "): " + output.Trim()); return null; }
                return File.ReadAllBytes(outPath);
            }
            catch (Exception ex) { Log.Write("ffmpeg cover error: " + ex.Message); return null; }
            finally { try { File.Delete(outPath); } catch { } }
        }

        /// <summary>“1920×1080 · 01:23:45 · h264”；什么都没有时为 ""。</summary>
        public static string Describe(MediaInfo m)
        {
            var parts = new List<string>();
            if (m == null) return "";
            if (m.Width > 0 && m.Height > 0) parts.Add(m.Width + "×" + m.Height);
            // Duration is rounded to whole seconds: 5025.6 becomes 5026, shown as 01:23:46. The
            // day part is not shown, so the hours wrap after 24.
            if (m.Duration > 0) parts.Add(TimeSpan.FromSeconds(Math.Round(m.Duration)).ToString(@"hh\:mm\:ss"));
            if (!string.IsNullOrEmpty(m.VideoCodec)) parts.Add(m.VideoCodec);
            return string.Join(" · ", parts.ToArray());
        }
    }
}
