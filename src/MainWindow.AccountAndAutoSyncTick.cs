/*
 * Runs the main window's background refreshes and account actions. A periodic auto-sync re-fetches
 * the open listing and re-renders only when its signature differs from `_folderSig`, then restores
 * the selection and scroll position. Account level, storage quota and avatar are fetched on worker
 * threads, and only their results are written to sidebar controls on the UI thread. Logout cancels
 * transfers, clears the stored session and, after a new login, rebuilds `_api` and resets the view
 * state. `_quotaAt` throttles quota requests and is shared by the sync tick and logout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MeldeZa.Wpf
{
    public partial class MainWindow : Window
    {
        // 自动同步（自动刷新）：仅「我的文件」/「最近」且不在回收站时生效。
        // 在后台重拉当前列表并与上次的签名比对，有变化才刷新，并恢复选中项与滚动位置。
        async Task AutoSyncTickAsync()
        {
            if (!Cfg.AutoSync) return;
            if (_listingType != "folder" && _listingType != "recent") return;
            if (_inTrash) return;
            if (Busy.Visibility == Visibility.Visible) return;            // 正在其它操作中
            try { RefreshQuota(false); } catch { }                        // 顺带定时刷新容量（自身 60s 节流）
            // This check sits after the quota call, so capacity keeps refreshing (within its own
            // 60-second throttle) while the window is in the background and the list does not.
            if (!IsActive && !IsMouseOver) return;                        // 窗口不在前台且鼠标不在窗口上时等下一轮
            if (_listingType == "folder" && _path.Count == 0) return;     // 尚未进入我的文件
            try
            {
                ApiResult r;
                // The view may change while the request runs; a result for a view that is gone is
                // dropped.
                string folder = _currentFolder, type = _listingType;
                // For folders, page 1 is requested with a page size of 100000 so the whole folder
                // comes back in one response, and paging is then handled by `UpdateClientPaging`.
                // The recent view asks the server for the current page and page size instead.
                if (_listingType == "folder") { r = await Task.Run(() => _api.Listing("folder", 1, 100000, _currentFolder)); }
                else { r = await Task.Run(() => _api.Listing("recent", _page, _pageSize, null)); }
                // `folder` and `type` were captured before the await. If the user navigated away
                // during the request, the two no longer match and the result is dropped.
                if (!r.Success || folder != _currentFolder || type != _listingType) return;
                // `_folderSig` is only updated after `Render` has succeeded. If rendering throws,
                // the old signature stays and the next tick tries again.
                string sig = Sig(r.Raw);
                if (sig == _folderSig) return;                            // 无变化
                // The selected IDs and the scroll offset are captured before `Render`, because
                // rendering replaces the items in both lists.
                var selIds = new List<string>(); foreach (var x in SelectedItems()) selIds.Add(x.Id);
                var sv = FindScrollViewer(ActiveList); double off = sv != null ? sv.VerticalOffset : 0;
                Render(r);
                if (_listingType == "folder") UpdateClientPaging(); else { SetPagingVisible(_totalPages > 1); PageSizeBox.Visibility = Visibility.Visible; UpdatePaging(r); }
                _folderSig = sig;
                if (selIds.Count > 0)                                      // 恢复原选中项
                {
                    // `_syncingSelection` is raised while code selects the same items in the list
                    // view and the tile view. It is lowered before `SyncToTiles` runs.
                    _syncingSelection = true;
                    FileListView.SelectedItems.Clear(); TileList.SelectedItems.Clear();
                    // Items are matched by ID. Previously selected items that are missing from the
                    // new `_view` are simply not reselected.
                    foreach (var it in _view) if (selIds.Contains(it.Id)) { FileListView.SelectedItems.Add(it); TileList.SelectedItems.Add(it); }
                    // `-1` is a count no real selection can have, so the next comparison against
                    // `_lastSelCount` always sees a change.
                    _syncingSelection = false; SyncToTiles(); _lastSelCount = -1; UpdateSelectAllButton();
                }
                // The `ScrollViewer` is looked up again after rendering. If none is found, the
                // list keeps whatever position `Render` left it at.
                var sv2 = FindScrollViewer(ActiveList); if (sv2 != null) sv2.ScrollToVerticalOffset(off);   // 尝试维持滚动位置
                SetStatus(Lang.T("M.SyncedAt", "已同步更新（") + DateTime.Now.ToString("HH:mm:ss") + "）");
            }
            catch (Exception ex) { Log.Write("autosync failed: " + ex.Message); }
        }

        // 侧栏底部账号区：拉取并显示账户等级 +「仅显示到期时间」格式的剩余时间
        async void RefreshAccountLevel()
        {
            // Demo mode shows fixed values (an upload level of 0, a premium label and 365 days
            // left) without calling the API.
            if (_demo) { PanApi.UploadUrlLevel = 0; AccountLevelText.Text = "高级用户"; LevelBadge.Background = (System.Windows.Media.Brush)FindResource("AccentSoft");
                         AccountLevelText.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
                         DaysLeftText.Text = string.Format(Lang.T("User.DaysLeft", "剩余{0}天"), 365);
                         DaysLeftText.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"); DaysLeftText.Visibility = Visibility.Visible; AccountBadgeRow.Visibility = Visibility.Visible; return; }
            try
            {
                // The two requests run one after the other on worker threads. An exception from
                // either one lands in the catch, which hides the badge row.
                var ui = await Task.Run(() => _api.UserInfo());
                var ov = await Task.Run(() => _api.AccountOverview());
                string label = "", levelType = "";
                if (ui != null && ui.Success && ui.Data != null)
                {
                    label = PanApi.Str(ui.Data, "label");
                    levelType = PanApi.Str(ui.Data, "level_type");
                    // 套餐上传等级（上传 URL 要用）；缺失、为零或不是数字时沿用上次的
                    int lv; if (int.TryParse(PanApi.Str(ui.Data, "file_upload_level"), out lv) && lv > 0) PanApi.UploadUrlLevel = lv;
                }
                string expiry = "";
                if (ov != null && ov.Success && ov.Data != null) expiry = PanApi.Str(ov.Data, "paidExpiryDate");
                // Without a label nothing else is shown: the whole badge row is hidden, including
                // any expiry.
                if (string.IsNullOrEmpty(label)) { AccountBadgeRow.Visibility = Visibility.Collapsed; return; }
                // An account counts as free if `level_type` is `"free"` or the label contains the
                // free-tier word. Free accounts get muted colours and a suffix; all others get the
                // accent colours.
                bool isFree = levelType == "free" || label.IndexOf("免费", StringComparison.Ordinal) >= 0;
                string left = FormatExpiry(expiry);
                AccountLevelText.Text = label + (isFree ? " · " + Lang.T("User.Free", "免费") : "");
                AccountLevelText.Foreground = (System.Windows.Media.Brush)FindResource(isFree ? "MutedBrush" : "AccentBrush");
                LevelBadge.Background = (System.Windows.Media.Brush)FindResource(isFree ? "HoverBrush" : "AccentSoft");
                // `left` comes from `FormatExpiry`. Text that marks the plan as expired or due
                // today turns red; any other text stays muted.
                bool expired = left.StartsWith("已过期") || left == Lang.T("User.ExpireToday", "今天到期");
                DaysLeftText.Text = left;
                DaysLeftText.Foreground = expired ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)) : (System.Windows.Media.Brush)FindResource("MutedBrush");
                // An empty result from `FormatExpiry` hides the days-left text, but the level
                // label stays visible.
                DaysLeftText.Visibility = string.IsNullOrEmpty(left) ? Visibility.Collapsed : Visibility.Visible;
                AccountBadgeRow.Visibility = Visibility.Visible;
                // The expiry part is added only when the overview returned a date. The
                // remaining-time part appears inside it only when `FormatExpiry` produced text.
                string tip = "账号等级：" + label + (string.IsNullOrEmpty(expiry) ? "" : "（到期：" + expiry + (string.IsNullOrEmpty(left) ? "" : "，" + left) + "）");
                AccountBadgeRow.ToolTip = tip; DaysLeftText.ToolTip = tip;
            }
            catch (Exception ex) { Log.Write("refresh account level failed: " + ex.Message); AccountBadgeRow.Visibility = Visibility.Collapsed; }
        }

        // 后台下载头像并写入缓存，完成后在界面线程显示
        Task RefreshAvatarAsync(string accountId, string cachePath) => Task.Run(() =>
        {
            try
            {
                // The avatar is always requested at 110x110 for the given account ID.
                var url = SiteRoot + "/account/avatar/" + accountId + "/110x110.png";
                byte[] bytes = null;
                using (var handler = new HttpClientHandler { AllowAutoRedirect = true })
                using (var http = new HttpClient(handler))
                {
                    http.Timeout = TimeSpan.FromSeconds(15);
                    // Blocking on the result is acceptable here because the whole body runs inside
                    // `Task.Run`, off the UI thread.
                    var resp = http.GetAsync(url).GetAwaiter().GetResult();
                    // `RequestMessage.RequestUri` reflects the URL after any redirects. That is
                    // how a redirect to the default avatar is detected.
                    var fu = resp.RequestMessage?.RequestUri;
                    var finalUrl = fu != null ? fu.ToString() : url;
                    if (finalUrl.IndexOf("avatar_default", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Log.Write("avatar: account " + accountId + " uses default avatar");   // 重定向到默认头像时不缓存
                        return;
                    }
                    if (!resp.IsSuccessStatusCode) { Log.Write("avatar http " + (int)resp.StatusCode + " for " + url); return; }
                    bytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
                // A body under 100 bytes is treated as not being an image, and nothing is cached
                // or shown.
                if (bytes == null || bytes.Length < 100) return;   // 空值/非图片
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllBytes(cachePath, bytes);
                // The file is written before the UI thread is asked to show it, so `ApplyAvatar`
                // reads a complete file from `cachePath`.
                Dispatcher.BeginInvoke(new Action(() => ApplyAvatar(cachePath)));
            }
            catch (Exception ex) { Log.Write("avatar download failed: " + ex.Message); }
        });

        // 启动后延时查询并弹出新版本通知（4 秒后，避免抢登录）
        void StartupUpdateCheck()
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // The timer stops on its first tick, so the check runs once per call.
            t.Tick += (s, a) => { t.Stop(); Task.Run(() => {   // 后台发送请求，不阻塞界面
                UpdateInfo info; try { info = UpdateChecker.Check(); } catch (Exception ex) { Log.Write("startup update check failed: " + ex.Message); return; }
                if (info == null || !info.Ok || !info.HasUpdate) return;
                // Showing the dialog is marshalled to the UI thread, and a failure there is logged
                // rather than thrown.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { try { new UpdatePrompt(info, this).ShowDialog(); } catch (Exception ex) { Log.Write("show update prompt failed: " + ex.Message); } })); }); };
            t.Start();
        }
        void AboutButton_Click(object s, RoutedEventArgs e)
        {
            var d = new AboutDialog { Owner = this };
            // 窗口加载后自动开始检查更新
            d.Loaded += (a, b) => d.StartUpdateCheck();
            d.ShowDialog();
        }

        // 刷新容量：非强制时 60 秒内只请求一次
        async void RefreshQuota(bool force = false)
        {
            // `_quotaAt` is set before the request, so a failed request also counts toward the
            // throttle. For example, a call 30 seconds after the last one returns at once, while
            // one 61 seconds after it goes ahead. `force` skips this check.
            if (!force && (DateTime.Now - _quotaAt).TotalSeconds < 60) return;
            _quotaAt = DateTime.Now;
            // The demo values are 48 GiB used out of 200 GiB.
            if (_demo) { ApplyQuota(51539607552L, 214748364800L); return; }
            try
            {
                var r = await Task.Run(() => _api.UserInfo());
                if (!r.Success || r.Data == null) { QuotaPanel.Visibility = Visibility.Collapsed; return; }
                long used, max;
                // If a field is missing or not a number, `TryParse` leaves 0 in that value.
                long.TryParse(PanApi.Str(r.Data, "storage_used"), out used);
                long.TryParse(PanApi.Str(r.Data, "storage_max"), out max);
                ApplyQuota(used, max);
            }
            catch (Exception ex) { Log.Write("quota failed: " + ex.Message); QuotaPanel.Visibility = Visibility.Collapsed; }
        }

        async void Logout_Click(object sender, RoutedEventArgs e)
        {
            // 如果下面有任务在跑，换一句更明确的确认，点错了可以点“否”
            string ask = _transfers != null && _transfers.HasActiveWork
                ? Lang.T("D.LogoutConfirm", "有上传/下载任务还在进行，退出登录会把它们全部取消，确定退出吗？")
                : Lang.T("D.SignOut", "退出当前账号？");
            // Anything but "Yes", including closing the box, leaves the user signed in and changes
            // nothing.
            if (MessageBox.Show(ask, "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            SetStatus(Lang.T("M.Logouting", "正在退出登录..."));
            // A failed logout request is only logged. The local session and transfers are cleared
            // regardless.
            try { await Task.Run(() => _api.Logout()); } catch (Exception ex) { Log.Write("logout api failed: " + ex.Message); }
            SessionStore.Clear();
            // A copy of `Items` is enumerated so each `Cancel` call does not run against the live
            // collection. `SaveState(true)` then stores the emptied list.
            if (_transfers != null) { foreach (var t in new List<TransferItem>(_transfers.Items)) _transfers.Cancel(t); _transfers.Items.Clear(); _transfers.SaveState(true); }   // 切换账号时取消并清空转存列表
            AvatarCircle.Visibility = Visibility.Collapsed; AvatarFallback.Visibility = Visibility.Visible; AvatarLetter.Visibility = Visibility.Visible;   // 重置左下角头像（等新账号头像加载）


            // The main window is hidden while the login dialog is open and is shown again only
            // after a successful login.
            this.Hide();   // 收起主窗，弹登录窗
            var login = new LoginWindow();
            // If login is cancelled or returns no session, `_exiting` is set and the window
            // closes.
            if (login.ShowDialog() == true && login.Session != null)       // 重新登录
            {
                _api = new PanApi(1800) { AccessToken = login.Session.Token, AccountId = login.Session.AccountId };
                _accountId = login.Session.AccountId; _username = login.Session.Username;
                // Clearing `_folderSig` means the next auto-sync tick sees a different signature
                // and re-renders for the new account.
                _quotaKnown = false; _quotaAt = DateTime.MinValue; _folderSig = "";   // 重置额度/自动同步签名，换帐号后必定拉一次新数据
                _page = 1; Search.Text = "";
                _folderStyleApplied = Cfg.FolderStyle;
                // 转存管理器绑定新的 _api：沿用现有的，免得它的事件处理再挂一遍
                if (_transfers != null) _transfers.SetApi(_api);
                else { _transfers = new TransferManager(_api, Dispatcher); InitTransferTabs(); AttachTransferHandlers(); }
                TransferFloat.Visibility = Visibility.Collapsed; TransferPill.Visibility = Visibility.Collapsed;
                AccountText.Text = login.Session.Username; RefreshAvatar(login.Session.AccountId, login.Session.Username);  // 重新加载头像
                // Navigation resets to the root folder `"0"`. Sorting is cleared, and the
                // folder-only buttons are re-enabled.
                _path.Clear(); _path.Add(new KeyValuePair<string, string>("0", "我的文件")); _currentFolder = "0"; _listingType = "folder"; _sortKey = ""; NavFiles.IsChecked = true; NewFolderButton.IsEnabled = true; UploadButton.IsEnabled = true;
                // These loads start before `Show`, so the window reappears while the new account's
                // data is still arriving.
                LoadView(); RefreshQuota(true); RefreshAccountLevel();
                ShowToast(Lang.T("M.SignedIn", "已登录") + "：" + login.Session.Username);
                this.Show();
            }
            else { _exiting = true; Close(); }  // 取消登录 → 退出
        }

        async void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelectedItems();
            // With nothing selected, no confirmation is shown.
            if (sel.Count == 0) return;
            string summary = sel.Count == 1 ? "确认删除「" + sel[0].Name + "」？（移入回收站）" : ("确认删除选中的 " + sel.Count + " 项？（移入回收站）");
            if (MessageBox.Show(summary, "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            var files = new List<string>(); var folders = new List<string>();
            // Folders and files are sent as separate ID lists in a single `BulkTrash` call.
            foreach (var it in sel) { if (it.IsDir) folders.Add(it.Id); else files.Add(it.Id); }
            SetStatus(Lang.T("M.Deleting", "正在删除 ") + sel.Count + " 项...");
            try {
                var r = await Task.Run(() => _api.BulkTrash(files, folders));
                // The server's message is shown and the view is not reloaded. Any partial result
                // is left unrefreshed until the next load.
                if (!r.Success) { MessageBox.Show(r.Message, "删除失败"); return; }
                SetStatus(Lang.T("M.DeletedN", "已删除 ") + sel.Count + " 项"); ShowToast(Lang.T("M.DeletedN", "已删除 ") + sel.Count + " 项"); LoadView();
            } catch (Exception ex) { SetStatus(Lang.T("E.Delete", "删除失败：") + ex.Message); MessageBox.Show(ex.Message, "删除失败"); }
        }
    }
}
