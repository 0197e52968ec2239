/*
 * Takes links one per line and, for each, tries a server-side fetch into the target folder,
 * falling back to a local download plus normal upload when the server request fails or returns no
 * data. Every link gets a UrlTask holding its state and a TextBlock in the list. Server tasks are
 * polled by a three-second timer on the UI thread, while local tasks report progress from a
 * background task through the dispatcher. The timer stops when a poll finds nothing still
 * downloading, on Close, or when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MeldeZa.Wpf
{
    // 链接上传：云盘服务器直接抓取外链文件存进当前目录，不占用本地流量。
    // 提交后列表里每个任务每 3 秒刷新一次 status，失败的会标出来。
    public partial class UrlUploadDialog : Window
    {
        private readonly PanApi _api;
        private readonly string _folderId;
        /// <summary>
        /// Every submitted link stays here for the window's lifetime; polling and the close result
        /// both scan the whole list.
        /// </summary>
        private readonly List<UrlTask> _tasks = new List<UrlTask>();
        private readonly DispatcherTimer _timer;

        public UrlUploadDialog(PanApi api, string folderId, string folderName)
        {
            InitializeComponent();
            _api = api;
            _folderId = folderId;
            TargetText.Text = "保存到：" + (String.IsNullOrEmpty(folderName) ? "根目录" : folderName);

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _timer.Tick += delegate { PollStatus(); };
            Closed += delegate { _timer.Stop(); };
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            var urls = new List<string>();
            // Blank lines are skipped, but one line without an http or https prefix aborts the
            // whole batch before anything is queued, leaving the text box untouched.
            foreach (string raw in (UrlBox.Text ?? "").Split('\n'))
            {
                string u = raw.Trim();
                if (u.Length == 0) continue;
                if (!u.StartsWith("http://") && !u.StartsWith("https://"))
                {
                    HintText.Text = "链接必须以 http:// 或 https:// 开头：" + u;
                    return;
                }
                urls.Add(u);
            }
            if (urls.Count == 0) { HintText.Text = "请先粘贴下载链接。"; return; }

            UrlBox.Clear();
            EmptyTip.Visibility = Visibility.Collapsed;
            HintText.Text = "正在提交…";
            foreach (string u in urls) QueueOne(u);
            HintText.Text = "已提交 " + urls.Count + " 个任务。";
            // Local-mode tasks report their own progress, so the timer starts only if at least one
            // task went to the server and is still unfinished.
            if (!_timer.IsEnabled && _tasks.Exists(delegate (UrlTask t) { return !t.Finished && !t.LocalMode; })) _timer.Start();
        }

        // 优先让服务器直取（不占本地流量）；接口不可用时自动回退到"客户端下载 + 普通上传"。
        private void QueueOne(string url)
        {
            var t = new UrlTask { Url = url };
            _tasks.Add(t);
            var line = new TextBlock { Text = url + "   ·  " + t.Status, FontSize = 11, Margin = new Thickness(0, 0, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis };
            t.Line = line;
            TaskList.Children.Add(line);

            ApiResult r;
            try
            {
                r = _api.UrlUploadAdd(url, _folderId);
                if (r.Success && r.Data != null)
                {
                    // PollStatus uses this id; a task without it is skipped there and never
                    // polled.
                    t.ScheduleId = PanApi.Str(r.Data, "scheduled_item_id");
                    t.Status = "服务器后台下载中…";
                }
                else StartLocalMode(t, r.Message);
            }
            catch (Exception ex) { StartLocalMode(t, ex.Message); }
            UpdateLine(t);
        }

        private void StartLocalMode(UrlTask task, string reason)
        {
            task.LocalMode = true;
            task.Status = "客户端下载中…";
            Log.Write("url upload fallback (" + reason + "): " + task.Url);
            Task.Run(async delegate
            {
                // The temporary file and its sibling folder share one GUID-based name, so parallel
                // fallback tasks never collide.
                string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pxp-url-" + Guid.NewGuid().ToString("N") + ".tmp");
                string dir = System.IO.Path.ChangeExtension(tmp, null);   // 改名用的本任务独有目录
                try
                {
                    using (var http = new HttpClient())
                    {
                        http.Timeout = TimeSpan.FromMinutes(30);
                        using (var resp = await http.GetAsync(task.Url, HttpCompletionOption.ResponseHeadersRead))
                        {
                            if (!resp.IsSuccessStatusCode) throw new Exception("下载失败：HTTP " + (int)resp.StatusCode);
                            // A missing Content-Length gives total 0, which switches the status
                            // text to a byte count with no percentage.
                            long total = resp.Content.Headers.ContentLength ?? 0;
                            long read = 0;
                            // Starting at MinValue makes the first chunk refresh the status; after
                            // that, updates come at most about every 400 ms.
                            DateTime lastUi = DateTime.MinValue;
                            using (var input = await resp.Content.ReadAsStreamAsync())
                            using (var output = System.IO.File.Create(tmp))
                            {
                                var buffer = new byte[131072];
                                int n;
                                while ((n = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    await output.WriteAsync(buffer, 0, n);
                                    read += n;
                                    if ((DateTime.Now - lastUi).TotalMilliseconds > 400)
                                    {
                                        lastUi = DateTime.Now;
                                        // Example: 5 MB read of 20 MB gives 5242880 * 100 /
                                        // 20971520 = 25 percent.
                                        SetStatus(task, total > 0 ? "客户端下载中 " + (read * 100 / total) + "%  " + Human(read) + " / " + Human(total) : "客户端下载中 " + Human(read));
                                    }
                                }
                            }
                        }
                    }

                    var info = new System.IO.FileInfo(tmp);
                    SetStatus(task, "上传中… " + Human(info.Length));
                    string safe = SafeFileName(task.Url);
                    // Each task renames inside a folder of its own, so two links ending in the
                    // same file name never share a path.
                    System.IO.Directory.CreateDirectory(dir);
                    string named = System.IO.Path.Combine(dir, safe);
                    // File.Move throws when the target exists, so any leftover with that name is
                    // removed first.
                    if (System.IO.File.Exists(named)) System.IO.File.Delete(named);
                    System.IO.File.Move(tmp, named);
                    // From here tmp points at the renamed file, so the finally block deletes the
                    // upload copy rather than a path that no longer exists.
                    tmp = named;
                    long chunk = Cfg.UploadChunkMB * 1024L * 1024L;
                    // Files larger than one chunk are uploaded in parts of that size, and smaller
                    // ones pass 0; if the setting were 8, a 20 MB file would get part 8388608 and
                    // a 5 MB file 0.
                    long part = info.Length > chunk ? chunk : 0;
                    var r = _api.Upload(named, _folderId, part, delegate (long done, long all)
                    {
                        // Integer division truncates, so 3 of 7 bytes shows 42 percent.
                        int p = all > 0 ? (int)(done * 100 / all) : 0;
                        SetStatus(task, "上传中 " + p + "%  " + Human(done) + " / " + Human(all));
                    }, null, null, null);
                    if (r.Success)
                    {
                        SetStatus(task, "已完成：" + safe);
                        task.Finished = true;
                    }
                    else
                    {
                        SetStatus(task, "上传失败：" + r.Message);
                        task.Finished = true;
                    }
                }
                catch (Exception ex)
                {
                    SetStatus(task, "失败：" + ex.Message);
                    task.Finished = true;
                }
                finally
                {
                    // Cleanup errors are swallowed so they cannot change the task's outcome; the
                    // folder is deleted after its file, since Directory.Delete without recursion
                    // needs it empty.
                    try { if (tmp != null && System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir); } catch { }
                }
            });
        }

        private void PollStatus()
        {
            // This becomes true only for a server task still downloading; failed status reads mark
            // the task finished, so they do not keep the timer alive.
            bool anyActive = false;
            foreach (var t in _tasks)
            {
                if (t.Finished || t.LocalMode || String.IsNullOrEmpty(t.ScheduleId)) continue;
                try
                {
                    var r = _api.UrlUploadStatus(t.ScheduleId);
                    if (!r.Success) { t.Status = "状态读取失败：" + r.Message; t.Finished = true; }
                    else if (r.Data != null)
                    {
                        string state = PanApi.Str(r.Data, "status");
                        // downloaded_file 带了文件信息（大小>0）就算这笔任务落盘成功了。
                        Dictionary<string, object> df = PanApi.Dict(r.Data, "downloaded_file");
                        long dfSize = 0;
                        if (df != null) long.TryParse(PanApi.Str(df, "size"), out dfSize);
                        // A task counts as done when status is finished or when downloaded_file
                        // reports a size above zero, whichever the server gives first; a
                        // non-numeric size leaves dfSize at 0.
                        if (state == "finished" || (df != null && dfSize > 0))
                        {
                            string name = df == null ? "" : PanApi.Str(df, "name");
                            t.Status = "已完成" + (String.IsNullOrEmpty(name) ? "" : "：" + name);
                            t.Finished = true;
                        }
                        else if (state == "failed" || state == "error")
                        {
                            t.Status = "下载失败";
                            t.Finished = true;
                        }
                        else
                        {
                            // Any other state, including an unknown one, is treated as still
                            // downloading and keeps the timer running.
                            long total = 0; long.TryParse(PanApi.Str(r.Data, "total_size"), out total);
                            t.Status = total > 0 ? "下载中 " + Human(total) : "下载中…";
                            anyActive = true;
                        }
                    }
                }
                catch (Exception ex) { t.Status = "状态读取失败：" + ex.Message; t.Finished = true; }
                UpdateLine(t);
            }
            if (!anyActive) _timer.Stop();
        }

        private void SetStatus(UrlTask t, string status)
        {
            // Background callers cannot touch the TextBlock directly, so the status write and line
            // refresh are queued onto the window's dispatcher.
            this.Dispatcher.BeginInvoke(new Action(delegate
            {
                t.Status = status;
                UpdateLine(t);
            }));
        }

        private void UpdateLine(UrlTask t)
        {
            if (t.Line == null) return;
            t.Line.Text = t.Url + "   ·  " + t.Status;
            // The colour depends only on the status prefix, so a new success message must keep the
            // same leading text to be highlighted.
            t.Line.Foreground = t.Status.StartsWith("已完成") ? (System.Windows.Media.Brush)FindResource("AccentBrush") : (System.Windows.Media.Brush)FindResource("MutedBrush");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            // The result is true if at least one task's status begins with the completed prefix,
            // whether fetched by the server or uploaded locally; running tasks are not waited for.
            DialogResult = _tasks.Exists(delegate (UrlTask t) { return t.Status.StartsWith("已完成"); });
            Close();
        }

        private static string SafeFileName(string url)
        {
            string name = "";
            try
            {
                var u = new Uri(url);
                // Only the path's last segment is kept, so a query string is dropped: a path
                // /a/b.zip with a query gives b.zip; an unparsable URL leaves the name empty for
                // the timestamp fallback.
                name = System.IO.Path.GetFileName(u.AbsolutePath);
            }
            catch { }
            if (String.IsNullOrEmpty(name)) name = "download-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            // Overlong names keep their last 120 characters, so the extension survives trimming.
            if (name.Length > 120) name = name.Substring(name.Length - 120);
            return name;
        }

        private static string Human(long bytes)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            // Divides by 1024 until below 1024 or at TB: 1536 bytes gives 1.5 KB, while 1023 stays
            // 1023 B with no decimals.
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return (i == 0 ? v.ToString("0") : v.ToString("0.##")) + " " + u[i];
        }

        /// <summary>
        /// State for one link; in local mode, Finished is set on the background download thread,
        /// while Status and the line change only through the dispatcher.
        /// </summary>
        internal class UrlTask
        {
            public string Url;
            public string ScheduleId;
            public string Status = "排队中…";
            public bool Finished;
            public bool LocalMode;
            public TextBlock Line;
        }
    }
}
