/*
 * Holds the state of one upload or download and turns it into display values for WPF bindings:
 * size, percent, speed, remaining time, a detail line, status colors and localized status text.
 * Callers write Total, Done, Speed and Status directly, then call Notify; Notify raises
 * PropertyChanged with a null name, so every computed getter is re-read together. Status stays a
 * fixed Chinese string that serves as the logic key, and only StatusDisplay translates it.
 * IsExpanded is the only setter that notifies on its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MeldeZa.Wpf;

namespace MeldeZa.Wpf
{
    /// <summary>一条传输任务（上传或下载）。只实现最小的属性变更通知。</summary>
    public class TransferItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Only the exact value "上传" is tested anywhere. Any other value, including empty, is
        /// treated as a download by DetailPath, DetailInfo, ColorState and KindDisplay.
        /// </summary>
        public string Kind { get; set; }                 // 上传 / 下载
        /// <summary>
        /// Total and Done are fields, not properties, so WPF cannot bind to them. They are shown
        /// through SizeText, ProgressText, ProgressValue and the detail strings.
        /// </summary>
        public long Total;
        public long Done;
        public double Speed { get; set; }
        public string Status { get; set; }
        /// <summary>取消标记。</summary>
        internal volatile bool CancelRequested;
        /// <summary>这个条目排队中和正在跑的次数：暂停后旧的一次退出前不许重试，否则清掉取消标记后两个线程会写同一个文件。</summary>
        internal int Running;

        // —— 下面几个给「失败 / 中断 → 重试」用 ——
        public string FileId { get; set; }               // 下载：要下载的文件 id
        public string FolderId { get; set; }             // 目标目录 id
        public string LocalPath { get; set; }            // 上传：源文件 / 源文件夹 路径
        public string DestPath { get; set; }             // 下载：保存位置（本地绝对路径，如 D:\xxx\a.mp4）
        public bool IsFolderUpload { get; set; }         // 上传：是否为文件夹上传
        public bool ZipUpload { get; set; }              // 上传：是否打包上传
        /// <summary>失败 / 中断时点「重试」的动作。</summary>
        internal System.Action RetryAction;

        // —— 媒体信息 ——
        public int MediaWidth { get; set; }
        public int MediaHeight { get; set; }
        public double MediaDuration { get; set; }
        public string MediaCodec { get; set; }
        public string DoneFileList { get; set; }

        /// <summary>
        /// This is static and shared by every item. DetailInfo prints it as the segment count for
        /// any download whose status starts with "下载中".
        /// </summary>
        public static int Settings_Connections = 4;

        /// <summary>最近一次收到进度事件的时间（UTC）。</summary>
        internal DateTime LastTick = DateTime.UtcNow;
        /// <summary>上一次事件时已下载的字节数（算瞬时吞吐用）</summary>
        internal long LastDone;

        public TransferItem()
        {
            Id = "";
            Name = "";
            Kind = "";
            // Status starts non-null because SpeedText and IsFinished call StartsWith on it
            // without a null guard. "等待中" maps to the Tr.S.Waiting key.
            Status = "等待中";
        }

        public string SizeText { get { return Total > 0 ? Human(Total) : ""; } }

        public string ProgressText
        {
            get
            {
                if (Total <= 0) return "";
                // Integer division truncates, so Done 999 of Total 1000 gives "99%", never a
                // rounded "100%".
                return (Done * 100 / Total) + "%";
            }
        }

        public double ProgressValue
        {
            // Floating division gives a 0–100 value for the progress bar, for example 999/1000 →
            // 99.9.
            get { return Total > 0 ? Done * 100.0 / Total : 0; }
        }

        /// <summary>摘要行：例如「50% · 1.25 MB/s  ·  剩 3 分 0 秒」。</summary>
        public string SummaryText
        {
            get
            {
                // The speed part may already contain the remaining time, giving output such as
                // "50% · 1.25 MB/s  ·  剩 3 分 0 秒".
                var parts = new System.Collections.Generic.List<string>();
                if (Total > 0) parts.Add(ProgressText);
                var sp = SpeedText;
                if (!string.IsNullOrEmpty(sp)) parts.Add(sp);
                if (parts.Count == 0) return "";
                return string.Join(" · ", parts.ToArray());
            }
        }

        public string SpeedText
        {
            get
            {
                if (Speed <= 0) return "";
                string t = Human((long)Speed) + "/s";
                // 进行中且能算出总大小 → 加剩余时间
                if ((Status.StartsWith("下载中") || Status.StartsWith("上传中") || Status.StartsWith("续传中"))
                    && Total > 0 && Done > 0 && Done < Total)
                {
                    // Remaining time is only added while the status is in progress and 0 < Done <
                    // Total. Example: 10485760 bytes left at 1048576 B/s gives eta 10, shown as
                    // "10 秒". Values of zero seconds or a day or more are dropped.
                    long left = Total - Done;
                    long eta = (long)(left / Speed);
                    if (eta > 0 && eta < 86400) t += "  ·  " + string.Format(Lang.T("Tr.LeftFmt", "剩 {0}"), HumanTime(eta));
                }
                return t;
            }
        }

        // ---------------- 详情 ----------------
        private bool _expanded;
        public bool IsExpanded
        {
            get { return _expanded; }
            set { _expanded = value; Notify(); }
        }

        /// <summary>展开后第一行：源（上传）/ 保存位置（下载）。无路径时给「未知」。</summary>
        public string DetailPath
        {
            get
            {
                if (Kind == "上传")
                    return string.IsNullOrEmpty(LocalPath) ? "源文件：未知" : ("源文件：" + LocalPath);
                return string.IsNullOrEmpty(DestPath) ? "保存位置：未知" : ("保存位置：" + DestPath);
            }
        }

        /// <summary>详情信息：进度、并发段数、预计剩余时间、媒体信息等，以「 · 」连接。</summary>
        public string DetailInfo
        {
            get
            {
                var parts = new System.Collections.Generic.List<string>();
                if (Total > 0) parts.Add(string.Format(Lang.T("Tr.Done2", "已完成 {0} / {1}（{2}）"), Human(Done), Human(Total), ProgressText));
                // 分段下载：显示并发段数
                if (Kind != "上传" && Status.StartsWith("下载中") && Settings_Connections > 0)
                    parts.Add(string.Format(Lang.T("Tr.Segments", "{0} 段并发"), Settings_Connections));
                // 进行中能算出总大小 → 加预计剩余时间
                if (Speed > 0 && Total > Done && Done > 0)
                {
                    // Unlike SpeedText, this check ignores Status and uses only Speed, Done and
                    // Total.
                    long eta = (long)((Total - Done) / Speed);
                    if (eta > 0 && eta < 86400) parts.Add(string.Format(Lang.T("Tr.ETAFmt", "预计还需 {0}"), HumanTime(eta)));
                }
                // 媒体信息（分辨率 / 时长 / 编码）
                string media = MediaProbe.Describe(new MediaInfo { Width = MediaWidth, Height = MediaHeight, Duration = MediaDuration, VideoCodec = MediaCodec ?? "" });
                // The media text is added only when it is non-empty.
                if (!string.IsNullOrEmpty(media)) parts.Add(media);
                if (Status.StartsWith("失败")) parts.Add(Status);
                if (parts.Count == 0) parts.Add(Status);
                return string.Join(" · ", parts.ToArray());
            }
        }

        public void ToggleExpanded() { IsExpanded = !IsExpanded; }

        // ---------------- 状态色彩映射（进度条 / 徽章色块用） ----------------
        //
        //   失败             → 红色
        //   已暂停 / 已中断  → 灰色
        //   其它：上传 → 绿色，下载 → 蓝色
        private static SolidColorBrush Frozen(string hex)
        {
            // Freezing makes each brush immutable and shareable across threads. The static
            // instances below are shared by all items.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b;
        }
        private static readonly SolidColorBrush BrushBlue = Frozen("#FF3B82F6");
        private static readonly SolidColorBrush BrushGreen = Frozen("#FF22C55E");
        private static readonly SolidColorBrush BrushRed = Frozen("#FFEF4444");
        private static readonly SolidColorBrush BrushGray = Frozen("#FF9AA4B2");
        /// <summary>
        /// The "Soft" variants use a low alpha (0x33 or 0x22) so they work as translucent badge
        /// backgrounds behind the solid colors.
        /// </summary>
        private static readonly SolidColorBrush BrushBlueSoft = Frozen("#332F6FED");
        private static readonly SolidColorBrush BrushGreenSoft = Frozen("#3322C55E");
        private static readonly SolidColorBrush BrushRedSoft = Frozen("#33EF4444");
        private static readonly SolidColorBrush BrushGraySoft = Frozen("#229AA4B2");
        /// <summary>
        /// Order matters here. Failure is checked before kind, so a failed upload gets 3 (red)
        /// rather than 2 (green). Pause and interrupt must match exactly, while failure matches by
        /// prefix.
        /// </summary>
        private int ColorState
        {
            get
            {
                string s = Status ?? "";
                if (s.StartsWith("失败")) return 3;
                if (s == "已暂停" || s == "已中断") return 4;
                if (Kind == "上传") return 2;
                return 1;
            }
        }
        /// <summary>
        /// ProgressBrush and KindBrush use the same mapping; KindBgBrush swaps in the soft
        /// variants.
        /// </summary>
        public Brush ProgressBrush
        {
            get
            {
                switch (ColorState)
                {
                    case 2: return BrushGreen;
                    case 3: return BrushRed;
                    case 4: return BrushGray;
                    default: return BrushBlue;
                }
            }
        }
        public Brush KindBrush
        {
            get
            {
                switch (ColorState)
                {
                    case 2: return BrushGreen;
                    case 3: return BrushRed;
                    case 4: return BrushGray;
                    default: return BrushBlue;
                }
            }
        }
        public Brush KindBgBrush
        {
            get
            {
                switch (ColorState)
                {
                    case 2: return BrushGreenSoft;
                    case 3: return BrushRedSoft;
                    case 4: return BrushGraySoft;
                    default: return BrushBlueSoft;
                }
            }
        }

        // ---------------- 状态文本本地化 ----------------
        /// <summary>固定中文状态串 → 当前语言。Status 沿用中文作为逻辑键，
        /// 绑定显示走 StatusDisplay。</summary>
        public static string LocalizeStatus(string status)
        {
            // Exact status strings are matched first and the prefix patterns after that. Both
            // scanning texts share one key.
            if (string.IsNullOrEmpty(status)) return "";
            switch (status)
            {
                case "等待中": return Lang.T("Tr.S.Waiting", status);
                case "获取链接...": return Lang.T("Tr.S.GetLink", status);
                case "扫描目录...": return Lang.T("Tr.S.Scanning", status);
                case "扫描文件夹...": return Lang.T("Tr.S.Scanning", status);
                case "下载中": return Lang.T("Tr.S.Downloading", status);
                case "上传中": return Lang.T("Tr.S.Uploading", status);
                case "续传中": return Lang.T("Tr.S.Resuming", status);
                case "完成": return Lang.T("Tr.S.Done", status);
                case "完成（已打包）": return Lang.T("Tr.S.DoneZipped", status);
                case "正在打包…": return Lang.T("Tr.S.Packing", status);
                case "完成（已解压）": return Lang.T("Tr.S.DoneExtracted", status);
                case "已取消": return Lang.T("Tr.S.Cancelled", status);
                case "已暂停": return Lang.T("Tr.S.Paused", status);
                case "已中断": return Lang.T("Tr.S.Interrupted", status);
                case "续传失败，重新上传": return Lang.T("Tr.S.ResumeFailed", status);
                default: break;
            }
            if (status.StartsWith("完成（解压失败："))
            {
                // Example: "完成（解压失败：CRC）" yields detail "CRC" after the prefix is cut and the
                // trailing full-width parenthesis is trimmed. The parenthesis is then added back
                // around it.
                string detail = status.Substring("完成（解压失败：".Length).TrimEnd('）');
                return Lang.T("Tr.S.DoneExtractFailed", "完成（解压失败：") + detail + "）";
            }
            // Substring(3) skips the three-character verb and keeps the suffix from "（". For
            // example, "下载中（3 段并发）" passes "（3 段并发）" to LocalizeSuffix.
            if (status.StartsWith("下载中（")) return Lang.T("Tr.S.DownloadingN", "下载中") + LocalizeSuffix(status.Substring(3));
            if (status.StartsWith("上传中（")) return Lang.T("Tr.S.UploadingN", "上传中") + LocalizeSuffix(status.Substring(3));
            if (status.StartsWith("续传中（")) return Lang.T("Tr.S.ResumingN", "续传中") + LocalizeSuffix(status.Substring(3));
            // Both the full-width and ASCII colon are accepted. Substring(3) removes "失败" plus the
            // colon, and the output always uses the full-width colon.
            if (status.StartsWith("失败：") || status.StartsWith("失败:")) return Lang.T("Tr.S.Failed", "失败") + "：" + status.Substring(3);
            return status;
        }

        /// <summary>把括号后缀里的中文翻成当前语言（如「（3 段并发）」/「（从 45%）」）。</summary>
        private static string LocalizeSuffix(string inner)
        {
            if (string.IsNullOrEmpty(inner)) return inner;
            // The leading space separates the suffix from the verb. Example: "（3 段并发）" becomes "
            // (3 段并发)", and the space before "段" is what lets the next replacement find the unit.
            string s = " " + inner.Replace("（", "(").Replace("）", ")");   // 全角 → 半角便捷替换
            s = s.Replace(" 段", " " + Lang.T("Tr.SegUnit", "段"));
            // This handles the resume suffix: "（从 45%）" becomes " (从 45%)", and then "从 " is
            // swapped for the translated word followed by a space.
            s = s.Replace("从 ", Lang.T("Tr.From", "从 ") + " ");
            return s;
        }

        public string StatusDisplay
        {
            get { return LocalizeStatus(Status); }
        }

        public string KindDisplay
        {
            get { return Kind == "上传" ? Lang.T("Tr.TabUp", "上传") : Lang.T("Tr.TabDown", "下载"); }
        }

        private static string HumanTime(long sec)
        {
            // Example: 3725 s gives m = 62 and h = 1, which formats as "1 时 2 分" (seconds are
            // dropped once hours appear). 185 s gives "3 分 5 秒".
            if (sec < 60) return string.Format(Lang.T("Tr.TimeSec", "{0} 秒"), sec);
            long m = sec / 60;
            long h = m / 60;
            if (h > 0) return string.Format(Lang.T("Tr.TimeHour", "{0} 时 {1} 分"), h, m % 60);
            return string.Format(Lang.T("Tr.TimeMin", "{0} 分 {1} 秒"), m, sec % 60);
        }

        /// <summary>
        /// The "完成" prefix covers every completion variant, including the extract-failed one.
        /// IsFinished builds on it and adds the cancelled, interrupted, paused and failed states.
        /// </summary>
        public bool IsDone { get { return (Status ?? "").StartsWith("完成"); } }
        /// <summary>是否已结束（完成 / 取消 / 中断 / 暂停 / 失败）</summary>
        internal bool IsFinished { get { return IsDone || Status == "已取消" || Status == "已中断" || Status == "已暂停" || Status.StartsWith("失败"); } }

        /// <summary>
        /// The handler is copied to a local so it cannot become null between the check and the
        /// call. A null property name tells WPF that all properties changed.
        /// </summary>
        internal void Notify() { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(null)); }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or reaches TB, then prints up to two
        /// decimals. Example: 1310720 → 1.25 → "1.25 MB". A negative input gives "?".
        /// </summary>
        private static string Human(long bytes)
        {
            if (bytes < 0) return "?";
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return string.Format("{0:0.##} {1}", v, u[i]);
        }
    }
}
