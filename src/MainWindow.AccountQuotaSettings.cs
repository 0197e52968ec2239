/*
 * Implements the main window's account, quota, settings and transfer chores. These cover clearing,
 * pausing and retrying transfers, applying changed settings, the cached account avatar, update
 * checks, the pre-upload space check and the quota bar, toasts and debounced status text, keyboard
 * shortcuts, token renewal with a login fallback, and offline demo listings. Quota state
 * (_quotaKnown, _quotaUsed, _quotaMax, _quotaAt) is written by ApplyQuota and ReLogin and read by
 * CheckSpace and RefreshQuotaSoon. Background work (avatar download, update check, status from
 * transfers) goes back to the UI thread through Dispatcher before it touches any control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MeldeZa.Wpf
{
    public partial class MainWindow
    {
        #region 传输管理（取消 / 重试 / 清除 / 全部暂停）

        private void ClearDone_Click(object sender, RoutedEventArgs e)
        {
            // MatchTab is passed as the predicate, so only items belonging to the transfer tab now
            // shown are removed; the returned count chooses between the "cleared N" and "nothing
            // to clear" status.
            int n = _transfers.ClearWhere(MatchTab);
            SetStatus(n > 0 ? ("已清除 " + n + " 项") : "没有可清除的任务");
            RefreshTransferTab(true);
        }

        private void PauseAllTransfer_Click(object sender, RoutedEventArgs e)
        {
            // Pausing is limited to the current tab through the same MatchTab predicate; the toast
            // is shown only when at least one task was actually paused.
            int n = _transfers.PauseWhere(MatchTab);
            SetStatus(n > 0 ? (Lang.T("M.PausedN", "已暂停 ") + n + " 个任务") : "没有可暂停的任务");
            if (n > 0) ShowToast(Lang.T("M.PausedN", "已暂停 ") + n + " 个任务");
            RefreshTransferTab(true);
        }

        private void Transfer_RetryItem(object sender, RoutedEventArgs e)
        {
            // Works on the single selected row; with no selection, or a selected object that is
            // not a TransferItem, nothing is retried.
            var it = TransferList.SelectedItem as TransferItem;
            if (it == null) return;
            _transfers.Retry(it);
        }

        #endregion

        #region 设置项生效（自动同步 / 速度限制 / 主题 / 代理）

        private void InitAutoSync()
        {
            // The timer is created once here with the configured period in seconds; ApplySettings
            // later adjusts this same instance, and it only starts when auto sync is enabled.
            _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Cfg.SyncSeconds) };
            _syncTimer.Tick += async (s, e) => await AutoSyncTickAsync();
            if (Cfg.AutoSync) _syncTimer.Start();
        }

        /// <summary>把设置里的“用户可改变的值”重新应用到正在运行的客户端。由设置窗口在 OK 之后调用。</summary>
        private void ApplySettings()
        {
            // 文件列表是图片：只有“风格”改了才无条件重建；尺寸走 ApplyTileSize（自带节流）。
            if (_folderStyleApplied >= 0 && _folderStyleApplied != Cfg.FolderStyle)
            {
                // The new style is recorded before reloading, so a LoadView failure (swallowed
                // here) does not cause a rebuild on every later ApplySettings call; a negative
                // _folderStyleApplied means no style has been applied yet and skips the rebuild.
                _folderStyleApplied = Cfg.FolderStyle;
                try { LoadView(); } catch { }
            }
            // Null until InitAutoSync has run, in which case the sync settings are not applied
            // here.
            if (_syncTimer != null)
            {
                _syncTimer.Interval = TimeSpan.FromSeconds(Cfg.SyncSeconds);
                // Start is only called when the timer is stopped, so an already running timer
                // keeps running with the new interval; turning auto sync off stops it.
                if (Cfg.AutoSync) { if (!_syncTimer.IsEnabled) _syncTimer.Start(); }
                else _syncTimer.Stop();
            }
            // The remaining calls push proxy, tile size, list font, concurrency limits and the
            // upload rate limit into their owners, so every changed value takes effect without a
            // restart.
            Network.ApplyProxy();
            ApplyTileSize();
            ApplyListFontSize();
            if (_transfers != null) _transfers.SetMaxDownloads(Cfg.ConcurrentDownloads);
            if (_transfers != null) _transfers.SetMaxUploads(Cfg.ConcurrentUploads);
            PanApi.UploadLimitKB = Cfg.UploadLimitKB;
            TransferItem.Settings_Connections = Cfg.Connections;  // 要放在下一个已建立的连接之前
        }

        #endregion

        #region 列表签名 / 滚动容器


        /// <summary>
        /// Builds a compact change signature: a 32-bit FNV-1a hash over the UTF-16 chars, written
        /// as 8 hex digits, then ":" and the length, so a 5-char string gives "XXXXXXXX:5"; null or
        /// empty input gives "". The uint multiply wraps around instead of overflowing.
        /// </summary>
        private static string Sig(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            uint h = 2166136261u;
            for (int i = 0; i < raw.Length; i++) { h ^= raw[i]; h *= 16777619u; }
            return h.ToString("X8") + ":" + raw.Length;
        }

        /// <summary>在控件树里找到 ListView 内部那个滚动容器，好在刷新后把它拨回原位。</summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            // Depth-first search in child order; the root itself is returned if it is a
            // ScrollViewer, otherwise the first one found in any subtree, or null when there is
            // none.
            if (root == null) return null;
            var sv = root as ScrollViewer;
            if (sv != null) return sv;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (found != null) return found;
            }
            return null;
        }

        #endregion

        #region 到期时间

        /// <summary>把到期时间写成人话：“剩余 123 天” / “今天到期” / “已过期 7 天”。</summary>
        private static string FormatExpiry(string raw)
        {
            // Empty input, placeholder years, unparsable text and years before 2016 all return "",
            // so the caller shows nothing instead of a wrong date.
            if (string.IsNullOrEmpty(raw)) return "";
            raw = raw.Trim();
            if (raw.StartsWith("0000", StringComparison.Ordinal) || raw.StartsWith("1970", StringComparison.Ordinal)
                || raw.StartsWith("0001", StringComparison.Ordinal)) return "";      // 免费账号给的是 0000-00-00
            DateTime d;
            // TryParse uses the current culture, so the accepted formats follow the machine's
            // locale.
            if (!DateTime.TryParse(raw, out d)) return "";
            if (d.Year < 2016) return "";                                            // 更早的都当作“没有”
            // Only the date parts are compared, so the time of day is ignored: an expiry three
            // calendar days ahead gives days = 3 and "剩余3天"; yesterday gives -1 and the special
            // one-day text; five days ago gives "已过期5天".
            int days = (int)Math.Floor((d.Date - DateTime.Today).TotalDays);
            if (days > 0) return string.Format(Lang.T("User.DaysLeft", "剩余{0}天"), days);
            if (days == 0) return Lang.T("User.ExpireToday", "今天到期");
            if (days == -1) return Lang.T("User.ExpiredYesterday", "已过期1天");
            return string.Format(Lang.T("User.ExpiredDays", "已过期{0}天"), -days);
        }

        #endregion

        #region 头像

        private void RefreshAvatar(string accountId, string username)
        {
            // The first letter of the username (or "P") is set first, so the letter avatar shows
            // while the image loads or if it never does.
            AvatarLetter.Text = string.IsNullOrEmpty(username) ? "P" : username.Substring(0, 1).ToUpperInvariant();
            // In demo mode the image circle is hidden and no file or network access happens.
            if (_demo) { AvatarCircle.Visibility = Visibility.Collapsed; return; }

            // One cache file per account id under the user's roaming AppData folder, so switching
            // accounts never shows another account's picture.
            string cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MeldeZa", "avatar_" + accountId + ".png");
            try
            {
                // If checking the cache throws, the exception is swallowed and control falls
                // through to a fresh download.
                if (File.Exists(cachePath) && (DateTime.Now - File.GetLastWriteTime(cachePath)).TotalDays < 7)
                {
                    ApplyAvatar(cachePath);   // 用缓存（一周内的）
                    return;
                }
            }
            catch { }

            // 后台拉取新头像；成功后更新界面上的头像 + 写缓存，失败就默认字母
            Task.Run(async () =>
            {
                try
                {
                    using (var http = new HttpClient())
                    {
                        http.DefaultRequestHeaders.Add("User-Agent", "pxp-client");
                        string url = ApiConfig.AvatarBase + "?account_id=" + accountId;
                        // 头像地址里可能已经带参数，直接拼会变成两个 “?”
                        if (url.Contains("?")) url += "&w=80"; else url += "?w=80";
                        // The download runs on a thread-pool thread; any failure (network, disk)
                        // is swallowed and the letter avatar stays.
                        var bytes = await http.GetByteArrayAsync(url);
                        Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                        // Overwriting the file also renews its last-write time, which starts a new
                        // seven-day cache window.
                        File.WriteAllBytes(cachePath, bytes);
                        // ApplyAvatar touches WPF controls, so it is marshalled back onto the UI
                        // thread.
                        Dispatcher.Invoke(delegate { ApplyAvatar(cachePath); });
                    }
                }
                catch { /* 拉不到就保留默认字母头像 */ }
            });
        }

        private void ApplyAvatar(string path)
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit and releases it, so the cache file
                // can be overwritten by a later download; IgnoreImageCache makes WPF decode the
                // same path again instead of reusing an earlier bitmap.
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                // Decoding at 64 pixels wide keeps memory small; Freeze makes the bitmap read-only
                // and usable from any thread.
                bmp.DecodePixelWidth = 64;
                bmp.EndInit();
                bmp.Freeze();
                // The image replaces the letter and fallback visuals; on failure the error is only
                // logged and the previous visuals stay.
                AvatarCircle.Fill = new System.Windows.Media.ImageBrush(bmp) { Stretch = System.Windows.Media.Stretch.UniformToFill };
                AvatarCircle.Visibility = Visibility.Visible;
                AvatarFallback.Visibility = Visibility.Collapsed;
                AvatarLetter.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) { Log.Write("apply avatar failed: " + ex.Message); }
        }

        #endregion

        #region 自动更新

        private void CheckUpdateOnStartup()
        {
            // A one-shot timer: the first tick stops it, so the check runs exactly once, about
            // four seconds after startup.
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(4);          // 启动几秒后检查，不堵住启动
            timer.Tick += delegate
            {
                timer.Stop();
                Task.Run(async delegate
                {
                    // The startup check passes false while the manual check in the About dialog
                    // passes true; a null result (no answer) shows nothing.
                    var r = await UpdateService.CheckAsync(false);
                    if (r == null) return;                      // 网不好就安静跳过
                    // The banner is a UI element, so it is shown through Dispatcher.Invoke from
                    // the background task.
                    Dispatcher.Invoke(delegate { UpdateBanner.Show(r, SetStatus); });
                });
            };
            timer.Start();
        }

        /// <summary>点版本号：打开「关于」窗口。</summary>
        private void VersionInfo_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var dlg = new AboutDialog { Owner = this };
                // The check handler is attached after the dialog has loaded; if the dialog exposes
                // no CheckButton, no handler is attached.
                dlg.Loaded += delegate
                {
                    var btn = dlg.CheckButton;
                    if (btn != null) btn.Click += async (s2, e2) =>
                    {
                        // The button is disabled while a check is running, so repeated clicks
                        // cannot start overlapping checks; its label is restored afterwards.
                        btn.IsEnabled = false; btn.Content = "正在检查…";
                        // Task.Run with an async delegate returns the inner task's result, so info
                        // is the update info itself or null.
                        var info = await Task.Run(delegate { return UpdateService.CheckAsync(true); });
                        btn.IsEnabled = true; btn.Content = "检查更新";
                        if (info == null)
                            System.Windows.MessageBox.Show("暂时连不上更新服务，稍后再试", "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                        else
                            UpdateBanner.Show(info, SetStatus);
                    };
                };
                dlg.ShowDialog();
            }
            catch (Exception ex) { Log.Write("about dialog failed: " + ex.Message); }
        }

        private void InitVersionInfo()
        {
            VersionText.Text = string.Format(Lang.T("App.VersionLine", "当前版本 {0}"), AppInfo.VersionLine);
            VersionText.ToolTip = Lang.T("About.ClickToCheck", "点击检查更新");
        }
        #endregion

        #region 账号与套餐

        /// <summary>鼠标移上：卡片和描边微微变色 + 投影加深——整块可点的感觉。</summary>
        private void UserChip_Enter(object sender, MouseEventArgs e)
        {
            // SetResourceReference binds to the named resources rather than copying a brush, so a
            // theme switch while hovering still updates the colours.
            UserChip.SetResourceReference(Border.BackgroundProperty, "HoverBrush");
            UserChip.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            if (UserChipShadow != null) UserChipShadow.Opacity = 0.14;
        }

        private void UserChip_Leave(object sender, MouseEventArgs e)
        {
            // Leaving restores the Card and BorderBrush2 resources and lowers the shadow opacity
            // from 0.14 back to 0.06.
            UserChip.SetResourceReference(Border.BackgroundProperty, "Card");
            UserChip.SetResourceReference(Border.BorderBrushProperty, "BorderBrush2");
            if (UserChipShadow != null) UserChipShadow.Opacity = 0.06;
        }

        /// <summary>点账号卡：打开「我的套餐」。</summary>
        private void UserChip_Click(object sender, MouseButtonEventArgs e)
        {
            // Same dialog as the avatar and quota clicks.
            ShowPackageDialog();
        }

        /// <summary>点头像：打开「我的套餐」。</summary>
        private void Avatar_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;                 // 别冒泡到外层的 UserChip_Click
            ShowPackageDialog();              // 直接弹出套餐窗口
        }

        private void ShowPackageDialog()
        {
            try
            {
                // 演示模式没有 token——传 null 时窗口会弹错误，所以演示模式不走网络
                var dlg = new PackageDialog(_demo ? null : _api) { Owner = this };
                // Modal; any exception from building or showing the dialog is logged and the
                // window stays usable.
                dlg.ShowDialog();
            }
            catch (Exception ex) { Log.Write("package dialog failed: " + ex.Message); }
        }

        /// <summary>把文案里写成字面 “\n” 的换行换成真正的换行。</summary>
        private static string FixNewlines(string text)
        {
            // Null or empty text is returned as is; only the two-character sequence backslash + n
            // is replaced.
            if (string.IsNullOrEmpty(text)) return text;
            return text.Replace("\\n", Environment.NewLine);
        }

        #endregion
        #region 空间不足检测

        /// <summary>上传/离线下载前的空间检查。needBytes&lt;=0 表示只想知道“剩不剩得下”（用作门控）。
        /// 空间未知或未超额时直接放行。返回 false 表示用户取消。</summary>
        private bool CheckSpace(long needBytes, string action)
        {
            try
            {
                // Unknown or zero quota means there is nothing to compare against, so the action
                // is allowed without asking.
                if (!_quotaKnown) return true;
                if (_quotaMax <= 0) return true;
                // Left is clamped at zero when usage exceeds the limit. Example: max 100 GB, used
                // 95 GB, need 10 GB gives left 5 GB; since 10 > 5 the user is asked.
                long left = _quotaMax - _quotaUsed; if (left < 0) left = 0;
                string br = Environment.NewLine;
                string q;
                // With needBytes <= 0 the check only blocks when the drive is completely full; a
                // single free byte passes.
                if (needBytes <= 0)
                {
                    if (left > 0) return true;
                    q = Lang.T("Space.FullTitle", "网盘空间已满") + br + string.Format(Lang.T("Space.UsedLine", "已用：{0} / {1}"), Human(_quotaUsed), Human(_quotaMax)) + br + br + string.Format(Lang.T("Space.ActionMayFail", "{0}可能会失败，仍要继续吗？"), action);
                    // Yes continues and No cancels; any exception during the check also returns
                    // true, so a failing check never blocks the upload.
                    return System.Windows.MessageBox.Show(q, Lang.T("Space.Title", "空间不足"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
                }
                if (needBytes <= left) return true;
                q = Lang.T("Space.NotEnoughTitle", "网盘空间不足") + br + string.Format(Lang.T("Space.RemainLine", "剩余：{0}"), Human(left)) + br + string.Format(Lang.T("Space.NeedLine", "本次需要：{0}"), Human(needBytes)) + br + br + Lang.T("Space.AskContinue", "清理网盘或升级套餐后再试，仍要继续吗？");
                return System.Windows.MessageBox.Show(q, Lang.T("Space.Title", "空间不足"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
            }
            catch { return true; }
        }

        /// <summary>一堆路径（文件和/或目录）的总大小。</summary>
        private static long TotalBytes(string[] paths)
        {
            // Files count their own length and directories count every file beneath them
            // recursively; entries that cannot be read are skipped silently, and a path that is
            // neither a file nor a directory adds nothing.
            long total = 0;
            foreach (var p in paths)
            {
                try
                {
                    if (File.Exists(p)) { total += new FileInfo(p).Length; continue; }
                    if (Directory.Exists(p))
                    {
                        foreach (var f in Directory.GetFiles(p, "*", SearchOption.AllDirectories))
                        { try { total += new FileInfo(f).Length; } catch { } }
                    }
                }
                catch { }
            }
            return total;
        }
        #endregion

        #region 空间占用

        /// <summary>5 秒内查过就不再查。</summary>
        private void RefreshQuotaSoon() { if ((DateTime.Now - _quotaAt).TotalSeconds < 5) return; RefreshQuota(true); }

        /// <summary>
        /// A non-positive max hides the panel and returns before the stored quota fields are
        /// changed, so their earlier values remain.
        /// </summary>
        private void ApplyQuota(long used, long max)
        {
            if (max <= 0) { QuotaPanel.Visibility = Visibility.Collapsed; return; }
            _quotaUsed = used; _quotaMax = max; _quotaKnown = max > 0;
            // Percentage clamped to 0–100: used 3 GB of 4 GB gives 75, shown as "75%", and the
            // fill gets 75% of the track width.
            double pct = Math.Max(0, Math.Min(100, used * 100.0 / max));
            QuotaPanel.Visibility = Visibility.Visible;
            QuotaText.Text = string.Format(Lang.T("User.Quota", "已用 {0} / {1}（{2}%）"), Human(used), Human(max), (int)Math.Round(pct));
            // The panel may have just become visible; forcing layout gives the track a real
            // ActualWidth, which is 0 while collapsed.
            QuotaPanel.UpdateLayout();
            double trackWidth = QuotaFill.Parent is FrameworkElement p ? p.ActualWidth : 0;
            QuotaFill.Width = Math.Max(0, trackWidth * pct / 100.0);
        }

        private void Quota_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // 演示模式没有 token——传 null 时窗口会弹错误，所以演示模式不走网络
                var dlg = new PackageDialog(_demo ? null : _api) { Owner = this };
                dlg.ShowDialog();
            }
            catch (Exception ex) { Log.Write("package dialog failed: " + ex.Message); }
        }
        #endregion


        #region 工具栏操作：设置 / URL 下载 / 退出登录

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The current picture is passed along only when the avatar circle holds an ImageBrush;
            // with the letter avatar it passes null.
            var ib = AvatarCircle.Fill as ImageBrush;
            var dlg = new SettingsDialog(_demo ? null : _api, _accountId, _username,
                ib == null ? null : ib.ImageSource) { Owner = this };
            dlg.ShowDialog();
            // Runs whatever ShowDialog returns; ApplySettings reads the values from Cfg.
            ApplySettings();   // 确定后让设置项真正生效
        }

        private void UrlDownload_Click(object sender, RoutedEventArgs e)
        {
            // 通过 URL 上传（离线下载）
            if (!CheckSpace(0, Lang.T("Space.Offline", "离线下载"))) return;   // 0：连上一个字节都放不下时直接拦住
            // The current folder id is used only while browsing folders; other listings send "0",
            // and an empty path shows "根目录".
            string folderId = _listingType == "folder" ? _currentFolder : "0";
            string folderName = _path.Count > 0 ? _path[_path.Count - 1].Value : "根目录";
            var dlg = new UrlUploadDialog(_api, folderId, folderName) { Owner = this };
            dlg.ShowDialog();
            RefreshQuota(true);   // 离线完成后占用会变
            // The dialog is modal, so the quota and list refresh happen after it closes.
            LoadView();  // 刷新列表，新任务可能出现在这里
        }

        #endregion

        #region Toast + 完成回调


        private void ShowToast(string msg)
        {
            // Each call restarts _toastTimer, so a new toast replaces the text and gets the full
            // display time again.
            ToastText.Text = msg;
            Toast.Visibility = Visibility.Visible;
            // 淡入动画
            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
            Toast.BeginAnimation(Border.OpacityProperty, fadeIn);
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void HideToast()
        {
            _toastTimer.Stop();
            // This overload animates from the current opacity to 0; the toast is collapsed only
            // once the fade finishes, so it no longer takes space or clicks.
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
            fadeOut.Completed += (s, e) => Toast.Visibility = Visibility.Collapsed;
            Toast.BeginAnimation(Border.OpacityProperty, fadeOut);
        }

        /// <summary>把接口/网络报错翻译成人能看懂的话。</summary>
        private static string ErrorText(string msg)
        {
            // Checks run in order and the first match wins, so a message mentioning both
            // access_token and quota gets the login text. Any CJK char in U+4E00–U+9FFF keeps the
            // message unchanged; other unmatched text is prefixed, for example "读取失败：Connection
            // reset".
            if (string.IsNullOrEmpty(msg)) return "读取失败";
            if (msg.IndexOf("access_token", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("reauthenticate", StringComparison.OrdinalIgnoreCase) >= 0)
                return "登录状态已失效，正在重新登录…";
            if (msg.IndexOf("Could not find file", StringComparison.OrdinalIgnoreCase) >= 0) return "文件不存在或已被删除";
            if (msg.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("已取消一个任务", StringComparison.OrdinalIgnoreCase) >= 0) return "连接服务器超时，请检查网络";
            if (msg.IndexOf("No such host", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("无法解析", StringComparison.OrdinalIgnoreCase) >= 0) return "无法连接服务器，请检查网络";
            if (msg.IndexOf("not enough space", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("no space", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("storage", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("quota", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("空间不足", StringComparison.Ordinal) >= 0
                || msg.IndexOf("容量", StringComparison.Ordinal) >= 0) return Lang.T("Err.NoSpace", "网盘空间不足，请清理或升级套餐");
            if (msg.IndexOf("Filesize received was zero", StringComparison.OrdinalIgnoreCase) >= 0) return "上传失败：分片过大，请把「上传分片大小」调小";
            if (msg.IndexOf("must be less than", StringComparison.OrdinalIgnoreCase) >= 0) return "请求参数异常";
            foreach (var c in msg)
                if (c >= '\u4E00' && c <= '\u9FFF') return msg;   // 本来就是中文（来自接口的 Message）
            return "读取失败：" + msg;
        }

        private void AttachTransferHandlers()
        {
            // Without a transfer manager nothing is attached; ReLogin calls this again after it
            // creates one. Each call adds another subscription, so it belongs once per manager.
            if (_transfers == null) return;
            // 上传完成之后刷新一次账户信息，下一次上传才能知道还剩多少
            _transfers.Completed += OnTransferCompleted;
            _transfers.AllCompleted += OnAllCompleted;
        }

        private void OnTransferCompleted(TransferItem it)
        {
            // 先刷一次占用，2 秒后再查一次
            try
            {
                RefreshQuota(true);
                // Each completion gets its own one-shot timer that stops itself on its first tick.
                var again = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                again.Tick += (s2, e2) => { again.Stop(); RefreshQuota(true); };
                again.Start();
            }
            catch { }
            try
            {
                LoadView();
                // Any Kind other than "上传" is labelled as a download.
                ShowToast((it.Kind == "上传" ? "上传完成：" : "下载完成：") + it.Name);
                // The tray balloon appears only when a tray icon exists and the window is hidden
                // or minimized; balloon errors are ignored.
                if (_tray != null && (!IsVisible || WindowState == System.Windows.WindowState.Minimized))
                {
                    try { _tray.ShowBalloonTip(2500, it.Kind == "上传" ? "上传完成" : "下载完成", it.Name, System.Windows.Forms.ToolTipIcon.Info); }
                    catch { }
                }
            }
            catch (Exception ex) { Log.Write("refresh after transfer failed: " + ex); }
        }

        private void OnAllCompleted()
        {
            // “全部任务完成”后要做的事：不做 / 打开下载文件夹 / 提示睡眠或关机
            string act = Cfg.AfterDone;
            // "none" or an empty setting does nothing; "open" opens the download folder; any other
            // value asks first, then runs shutdown for "shutdown" and sleep otherwise.
            if (act == "none" || act.Length == 0) return;
            if (act == "open")
            {
                string dir = Cfg.DownloadDir;
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\""); } catch { } }
                ShowToast(Lang.T("M.AllDone", "全部任务已完成"));
            }
            else
            {
                // 睡眠 / 关机：先弹一个窗等确认（万一点错了）
                string actionName = act == "shutdown" ? "关机" : "睡眠";
                var r = System.Windows.MessageBox.Show(
                    Lang.T("D.AllDoneAsk", "全部任务已完成，是否立即") + actionName + "？\n\n（10 秒内可点「否」取消）",
                    "全部完成", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                // Anything except Yes, including closing the box, cancels the power action.
                if (r != System.Windows.MessageBoxResult.Yes) return;
                try
                {
                    // shutdown /s /t 10 schedules the shutdown ten seconds out with the quoted
                    // comment; the sleep branch calls SetSuspendState in powrprof.dll through
                    // rundll32.
                    if (act == "shutdown")
                        System.Diagnostics.Process.Start("shutdown", "/s /t 10 /c \"云帆网盘客户端：全部任务已完成\"");
                    else
                        System.Diagnostics.Process.Start("rundll32.exe", "powrprof.dll,SetSuspendState 0,1,0");
                }
                catch (Exception ex) { Log.Write("after-done action failed: " + ex.Message); }
            }
        }
        #endregion

        private void SetStatus(string text)
        {
            // Calls from background threads are re-posted to the UI thread, so the method body
            // always runs there.
            if (!Dispatcher.CheckAccess())   // 后台任务（传输/刷盘）会走到这里
            { Dispatcher.BeginInvoke(new Action(() => SetStatus(text))); return; }
            // Only the newest text is kept and the timer restarts on each call, so in a burst of
            // calls only the last text reaches the status bar when FlushStatus runs.
            _pendingStatus = text;                               // 记下“想显示的”
            _statusTimer.Stop();
            _statusTimer.Start();
        }

        private void FlushStatus()
        {
            _statusTimer.Stop();
            // FlushStatus stops the timer and writes the pending text; a null pending text shows
            // an empty status.
            if (StatusText != null) StatusText.Text = _pendingStatus ?? "";
        }
        private void OnListKeyDown(object sender, KeyEventArgs e)
        {
            // 列表上的常用快捷键
            if (e.Key == Key.Delete)
            {
                // Menu handlers are called with null sender and args, so they must not rely on
                // either; Handled stops the key from being processed further.
                MenuDelete_Click(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.F2)
            {
                MenuRename_Click(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                OpenSelected();
                e.Handled = true;
            }
            else if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ActiveList.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.Back)
            {
                Up_Click(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                MenuCopy_Click(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.F5)
            {
                LoadView();
                e.Handled = true;
            }
            else if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                Search.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape only clears the search box; focus stays where it was.
                Search.Text = "";
                e.Handled = true;
            }
        }
        #region 自动续期（token 过期不弹登录窗）

        /// <summary>用本机保存的账号密码悄悄重签一个 token（刷新/切换/恢复网络时用）。</summary>
        private bool TrySilentReauth()
        {
            try
            {
                if (_demo) return false;
                // The timestamp is set before the attempt, so failed attempts are also limited to
                // one per 20 seconds.
                if ((DateTime.Now - _lastSilentReauth).TotalSeconds < 20) return false;   // 节流
                _lastSilentReauth = DateTime.Now;
                var cred = SessionStore.LoadCredentials();
                // Key is used as the username and Value as the password; if either is missing, no
                // request is sent.
                if (string.IsNullOrEmpty(cred.Key) || string.IsNullOrEmpty(cred.Value)) return false;
                // Authorize runs synchronously on the calling thread; success needs both a
                // successful result and a non-empty token.
                var res = _api.Authorize(cred.Key, cred.Value, null, null);
                if (!res.Success || string.IsNullOrEmpty(_api.AccessToken)) { Log.Write("silent reauth failed: " + res.Message); return false; }
                _accountId = _api.AccountId; _username = cred.Key;
                // The new token is saved at once, so the next start uses the renewed session.
                SessionStore.Save(new SessionData { Token = _api.AccessToken, AccountId = _api.AccountId, Username = cred.Key });   // 续新的
                Log.Write("silent reauth ok");
                return true;
            }
            catch (Exception ex) { Log.Write("silent reauth error: " + ex.Message); return false; }
        }

        private void ReLogin()
        {
            // ShowDialog keeps pumping messages, so another failure could call ReLogin again while
            // the login window is open; this flag turns such calls into no-ops, and finally clears
            // it on every path.
            if (_relogging) return; _relogging = true;
            try
            {
                // 先静默续期（用本机保存的账号密码重签 token）；不行再弹登录窗
                try
                {
                    // A successful silent renewal keeps the current PanApi object and just reloads
                    // quota, level and list.
                    if (TrySilentReauth())
                    {
                        ShowToast(Lang.T("M.TokenRenewed", "登录状态已自动续期"));
                        SetStatus(Lang.T("M.TokenRenewed", "登录状态已自动续期"));
                        RefreshQuota(true); RefreshAccountLevel(); LoadView();
                        return;
                    }
                    var win = new LoginWindow();
                    var ok = win.ShowDialog();
                    // A cancelled or failed login leaves all state unchanged.
                    if (ok.GetValueOrDefault() && win.Session != null)
                    {
                        _api = new PanApi(1800) { AccessToken = win.Session.Token, AccountId = win.Session.AccountId };
                        _accountId = win.Session.AccountId; _username = win.Session.Username;
                        // Clearing _quotaAt lets the next RefreshQuotaSoon query immediately, and
                        // the reset signature, page and search text make the next listing start
                        // fresh for the new account.
                        _quotaKnown = false; _quotaAt = DateTime.MinValue; _folderSig = ""; _page = 1; Search.Text = "";
                        // The existing transfer manager is switched to the new API; without one, a
                        // manager is created and its tabs and completion handlers are set up.
                        if (_transfers != null) _transfers.SetApi(_api);
                        else { _transfers = new TransferManager(_api, this.Dispatcher); InitTransferTabs(); AttachTransferHandlers(); }
                        AccountText.Text = win.Session.Username; RefreshAvatar(win.Session.AccountId, win.Session.Username);
                        ShowToast(Lang.T("M.SignedInAgain", "已重新登录") + "：" + win.Session.Username);
                        RefreshAccountLevel(); SetStatus(Lang.T("M.SignedInAgain", "已重新登录"));
                        LoadView(); RefreshQuota(true);
                    }
                }
                catch (Exception ex) { Log.Write("relogin failed: " + ex); }
            }
            finally { _relogging = false; }
        }
        #endregion

        #region 演示数据（开发调试用）


        private static ApiResult Mock(string json)
        {
            // MaxJsonLength is raised to int.MaxValue, so large mock payloads parse; a top-level
            // value that is not an object leaves Json null.
            var jss = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var dict = jss.DeserializeObject(json) as Dictionary<string, object>;
            return new ApiResult { HttpStatus = 200, Json = dict, Raw = json };
        }

        private static string DemoJson(string type, int page, int pageSize)
        {
            // Paging example: total 60, page 2, pageSize 25 gives items 25–49 and total_pages (60
            // + 24) / 25 = 3; a page past the end yields an empty files list.
            int total = type == "folder" ? 6 : 60;
            int start = (page - 1) * pageSize;
            int end = Math.Min(total, start + pageSize);
            var files = new List<object>();
            for (int i = start; i < end; i++)
            {
                files.Add(new Dictionary<string, object>
                {
                    { "id", (1000 + i).ToString() },
                    { "filename", "演示文件_" + (i + 1) + (type == "shared" ? ".zip" : ".mkv") },
                    { "fileSize", (1000000 + i * 137).ToString() },
                    { "extension", type == "shared" ? "zip" : "mkv" },
                    { "status", type == "trash" ? "trash" : "active" },
                    { "downloads", ((i * 37) % 500).ToString() },
                    { "date_added", DateTime.Now.AddDays(-i * 3).ToString("yyyy-MM-dd HH:mm:ss") },
                });
            }
            var folders = new List<object>();
            // Only the folder listing gets three demo folders and no paging block; trash marks
            // every file with "trash" status.
            if (type == "folder")
                for (int i = 0; i < 3; i++)
                    folders.Add(new Dictionary<string, object> { { "id", (200 + i).ToString() }, { "folderName", "演示目录_" + (i + 1) }, { "status", "active" }, { "date_added", "2026-10-30 12:00:00" }, { "total_downloads", ((i + 1) * 123).ToString() } });

            var payload = new Dictionary<string, object>();
            payload["folders"] = folders;
            payload["files"] = files;
            // 我的分享读 shares：每个演示文件一条分享
            if (type == "shared")
            {
                var shares = new List<object>();
                // The shared listing adds one share per demo file, reusing the file id as share id
                // and in its link.
                foreach (Dictionary<string, object> f in files)
                    shares.Add(new Dictionary<string, object> { { "share_id", f["id"] }, { "sharing_url", PanApi.ShareBase + "/s/" + f["id"] }, { "file_ids", new List<object> { f["id"] } }, { "date_created", f["date_added"] } });
                payload["shares"] = shares;
            }
            if (type != "folder")
                payload["paging"] = new Dictionary<string, object> { { "current_page", page }, { "total_pages", (total + pageSize - 1) / pageSize }, { "pages", new List<object> { 1, 2 } } };

            var root = new Dictionary<string, object>();
            root["data"] = payload;
            root["_status"] = "success";
            // The payload is wrapped as data plus _status "success", the same shape that Mock
            // turns back into an ApiResult.
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(root);
        }
        #endregion

        #region 列表选择


        private void HeaderSelectAll_Click(object sender, RoutedEventArgs e)
        {
            bool on = (sender as System.Windows.Controls.CheckBox)?.IsChecked == true;
            // The flag is raised while the selection changes in bulk and cleared in finally even
            // on an exception; the other list and the button are then updated once.
            _syncingSelection = true;
            try
            {
                if (on) ActiveList.SelectAll();
                else ActiveList.SelectedItems.Clear();
            }
            finally { _syncingSelection = false; }
            SyncOtherListFromActive();
            UpdateSelectAllButton();
        }

        // ====== 批量删除 ======
        private async void TransferDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied first, so cancelling and removing items cannot change the
            // collection being iterated.
            var items = new List<TransferItem>();
            foreach (var x in TransferList.SelectedItems)
                if (x is TransferItem t) items.Add(t);
            if (items.Count == 0) return;
            foreach (var it in items) _transfers.Cancel(it);
            if (_transfers != null) await _transfers.RemoveTransfersByItems(items);
            // The count replaces "{0}" in the localized text; the list is then reloaded from page
            // 1.
            SetStatus(Lang.T("M.DeletedNFile", "已删除 {0} 个任务/文件").Replace("{0}", items.Count.ToString()));
            ShowToast(Lang.T("M.DeletedNFile", "已删除 {0} 个任务/文件").Replace("{0}", items.Count.ToString()));
            _page = 1; LoadView();
        }
        #endregion

    }
}
