/*
 * Handles the main window's file-menu actions on the remote drive (downloading files and folders,
 * copying a folder tree, copying and cancelling share links, trashing, restoring and purging) and
 * runs the floating transfer panel that lists queued transfers. Most menu handlers read the
 * current selection and ask for confirmation. They then run the remote calls through _api on a
 * worker thread with Task.Run, with SetBusy around the wait, report the result with a toast or
 * message box, and reload the view with LoadView. Downloads go into _transfers and open the panel.
 * UpdateTransferUi, RefreshTransferTab and the tab and chip helpers then rebuild the visible list
 * _transferView from _transfers.Items, using the shared _transferTab and _transferFilter strings.
 * A DispatcherTimer polls the same items every 700 ms to show progress on the taskbar, and a jump
 * list with HandleLaunchArgs lets the shell reopen the panel, the offline-download dialog or the
 * download folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace MeldeZa.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Queues one remote file for download. When a default directory is configured, the target
        /// is the sanitized item name passed through UniquePath inside Cfg.DownloadDir and no
        /// dialog appears. Otherwise a save dialog asks for the path, and cancelling it returns
        /// before anything is queued. The transfer itself is carried out by _transfers; this method
        /// only adds the entry, opens the panel and sets the status text.
        /// </summary>
        private void Download(FileItem item)
        {
            string local;
            if (HasDefaultDir())
            {
                local = UniquePath(Cfg.DownloadDir, SafeName(item.Name));
            }
            else
            {
                var dlg = new SaveFileDialog { FileName = SafeName(item.Name), Filter = "所有文件|*.*" };
                if (dlg.ShowDialog() != true) return;
                // Only the directory part of the chosen path is stored through
                // RememberDownloadDir, not the file name the user typed.
                Cfg.RememberDownloadDir(Path.GetDirectoryName(dlg.FileName));
                local = dlg.FileName;
            }
            _transfers.AddDownload(item.Id, item.Name, local);
            OpenTransferPanel();
            SetStatus(Lang.T("M.QueuedDownload", "已加入下载队列：") + item.Name);
        }

        /// <summary>
        /// Queues a whole remote folder, acting only when the selected item exists and is a
        /// directory. The local root is a folder named after the remote one. It is placed either
        /// under the default download directory (through UniquePath) or under a folder picked in
        /// the browser dialog, and that picked folder is remembered for later.
        /// </summary>
        private async void MenuFolderDownload_Click(object sender, RoutedEventArgs e)
        {
            var item = ActiveList.SelectedItem as FileItem;
            if (item == null || !item.IsDir) return;

            string localRoot;
            if (HasDefaultDir())
            {
                localRoot = UniquePath(Cfg.DownloadDir, SafeName(item.Name));
            }
            else
            {
                var fbd = new Forms.FolderBrowserDialog { Description = Lang.T("M.FolderDlgTitleDl", "选择下载到哪个本地文件夹") };
                if (fbd.ShowDialog() != Forms.DialogResult.OK) return;
                Cfg.RememberDownloadDir(fbd.SelectedPath);
                localRoot = Path.Combine(fbd.SelectedPath, SafeName(item.Name));
            }
            // The local root is created before the job is queued. Directory.CreateDirectory does
            // nothing when the folder already exists, so a picked folder that already holds a
            // same-named subfolder is reused rather than failing.
            Directory.CreateDirectory(localRoot);
            _transfers.AddFolderDownload(item.Id, item.Name, localRoot);
            OpenTransferPanel();
            SetStatus(Lang.T("M.QueuedFolder", "已加入下载队列（文件夹）：") + item.Name);
        }

        /// <summary>移动时目标里已有同名的这批项：弹窗询问跳过或覆盖，再按所选重发一次移动。</summary>
        private async Task<bool> ResolveMoveConflicts(List<FileItem> items, string dest)
        {
            // An empty list counts as resolved, so the caller can go on without any dialog
            // appearing.
            if (items.Count == 0) return true;
            var dlg = new Window
            {
                Title = Lang.T("Dlg.NameConflict", "重名冲突"), Owner = this, Width = 460, Height = 190,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize
            };
            var stack = new StackPanel { Margin = new Thickness(16) };
            var msg = new TextBlock
            {
                Text = Lang.T("Dlg.ConflictPrompt", "你把「") + items[0].Name + Lang.T("Dlg.ConflictSuffix", "」及另外共 ")
                       + items.Count + Lang.T("Unit.ItemPlural", " 个项目移动到「") + dest + Lang.T("Msg.ConflictAskQuestion", "」，目标已有同名。请选择如何解决："),
                TextWrapping = TextWrapping.Wrap
            };
            stack.Children.Add(msg);

            // The answer starts as "cancel", so closing the window from its title bar without
            // pressing any of the three buttons is treated as cancel.
            string answer = "cancel";
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var skipBtn = new Button { Content = Lang.T("Btn.Skip", "跳过"), Width = 72, Margin = new Thickness(0, 0, 8, 0) };
            skipBtn.Click += (s2, r2) => { answer = "skip"; dlg.Close(); };
            var overBtn = new Button { Content = Lang.T("Btn.Overwrite", "覆盖"), Width = 72, Margin = new Thickness(0, 0, 8, 0) };
            overBtn.Click += (s2, r2) => { answer = "overwrite"; dlg.Close(); };
            var cancelBtn = new Button { Content = Lang.T("Btn.Cancel", "取消"), Width = 72 };
            cancelBtn.Click += (s2, r2) => { answer = "cancel"; dlg.Close(); };
            row.Children.Add(skipBtn); row.Children.Add(overBtn); row.Children.Add(cancelBtn);
            stack.Children.Add(row);
            dlg.Content = stack;
            // ShowDialog blocks until one of the button handlers closes the window; the handlers
            // only record the choice, and the remote call happens after the dialog is gone.
            dlg.ShowDialog();
            if (answer == "cancel") return false;
            bool overwrite = (answer == "overwrite");
            // 跳过：冲突的就不动，以 SKIP 重发一次；覆盖：以 COVER 重发一次。
            SetBusy(true);
            // BulkMove takes file ids and folder ids as separate lists, so the items are split by
            // IsDir while keeping their order.
            var files = items.FindAll(f => !f.IsDir).ConvertAll(f => f.Id);
            var folders = items.FindAll(f => f.IsDir).ConvertAll(f => f.Id);
            // The move runs on a worker thread. The await resumes on the UI thread, so
            // SetBusy(false) and the warning box below run there.
            ApiResult r = await Task.Run(() => overwrite
                ? _api.BulkMove(files, folders, dest, "COVER")
                : _api.BulkMove(files, folders, dest, "SKIP"));
            SetBusy(false);
            // A null result and a failed result both end in a warning and false; with null, the
            // message part is empty. True comes back only when the user chose skip or overwrite
            // and the server accepted it.
            if (r == null || !r.Success)
            {
                System.Windows.MessageBox.Show(this, (overwrite ? Lang.T("M.CoverFailed", "覆盖失败：") : Lang.T("M.SkipFailed", "跳过失败：")) + (r == null ? "" : r.Message), Lang.T("Dlg.Conflict", "冲突"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        // 递归复制整个文件夹树到 destParentId 下一个同名文件夹下；返回实际复制的文件数。
        private int CopyFolderTree(string srcFolderId, string destParentId, string name, int depth)
        {
            // Recursion guard: the first call passes depth 0, so the root and up to ten nested
            // levels are copied. A folder reached at depth 11 returns 0 without being created, and
            // its contents are left out of the count.
            if (depth > 10) return 0;
            string dest = "";  // 本层（或同名继承）的目标文件夹 id
            // 先尝试按名创建目标文件夹
            ApiResult cr = _api.CreateFolder(name, destParentId, 0);
            // On success the new folder's id is read from the "id" entry of the returned data; any
            // failure leaves dest empty and falls through to the lookup below.
            if (cr.Success && cr.Data != null) dest = PanApi.Str(cr.Data, "id");
            // The lookup compares folderName for an exact string match and takes the first hit, so
            // the copy merges into that existing folder instead of creating a second one.
            if (string.IsNullOrEmpty(dest))
            {
                // 创建失败（多半同名已存在）：复用目标文件夹里同名的那一个
                ApiResult pr = _api.FolderListing(destParentId);
                var fs = pr.Success && pr.Data != null ? PanApi.List(pr.Data, "folders") : null;
                if (fs != null) foreach (object o in fs)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    if (PanApi.Str(d, "folderName") == name) { dest = PanApi.Str(d, "id"); break; }
                }
            }
            // When neither creation nor lookup produced an id, the whole copy aborts with this
            // exception. Files copied at earlier levels stay where they are, and MenuCopy_Click
            // shows the message.
            if (string.IsNullOrEmpty(dest)) throw new Exception("无法创建目标文件夹：" + name);

            // Only file copies the server reports as successful are counted; a failed CopyFile is
            // skipped without an error, so the total can be lower than the number of source files.
            int copied = 0;
            ApiResult listing = _api.FolderListing(srcFolderId);
            // A failed listing of the source folder also aborts the entire tree copy, not just
            // this level.
            if (!listing.Success) throw new Exception("读取源文件夹失败：" + listing.Message);

            var files = PanApi.List(listing.Data, "files");
            if (files != null) foreach (object o in files)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                ApiResult cp = _api.CopyFile(PanApi.Str(d, "id"), dest);
                if (cp.Success) copied++;
            }

            // Subfolders are handled after all files of this level. Each one recurses with depth +
            // 1 into the dest resolved above, and its count is added: three files here plus a
            // subfolder holding two gives 5.
            var folders = PanApi.List(listing.Data, "folders");
            if (folders != null) foreach (object o in folders)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                copied += CopyFolderTree(PanApi.Str(d, "id"), dest, PanApi.Str(d, "folderName"), depth + 1);
            }
            return copied;
        }

        /// <summary>
        /// Copies exactly one selected folder, including all its contents, into a destination
        /// picked in MoveDialog under a name the user can edit. An empty or multiple selection, or
        /// a selected file, only shows a toast.
        /// </summary>
        private async void MenuCopy_Click(object sender, RoutedEventArgs e)
        {
            var src = SelectedItems();
            if (src.Count != 1) { ShowToast(Lang.T("Copy.SelectOne", "请先选中一个文件夹")); return; }
            if (!src[0].IsDir) { ShowToast(Lang.T("Paste.NotFolder", "只能仿制文件夹（不能仿制文件）")); return; }

            string srcName = src[0].Name;

            // 目标选择器：从根目录起，一层层进文件夹，最后到一个文件夹为止，
            // 再输名称 → 完整仿制 (源名称) 到该文件夹下。
            var picker = new MoveDialog(_api) { Owner = this };
            // An accepted dialog that returns a null TargetId is handled the same way as a cancel.
            var pickedFolder = picker.ShowDialog() == true ? picker.TargetId : null;
            if (pickedFolder == null) return; // 取消

            // 询问目标文件夹名称（默认源名称）
            string dname = InputDialog.Show(this, Lang.T("Dlg.Copy", "仿制文件夹"), Lang.T("Dlg.CopyPrompt", "文件夹名称："), srcName);
            // An empty or cancelled name ends the action before any remote call is made.
            if (string.IsNullOrEmpty(dname)) return;

            // SetBusy(false) sits in finally, so the busy state ends both after success and after
            // an exception thrown from CopyFolderTree.
            SetBusy(true);
            try
            {
                // The whole tree copy runs off the UI thread; the view is reloaded after it
                // finishes.
                int copied = await Task.Run(() => CopyFolderTree(src[0].Id, pickedFolder, dname, 0));
                // The count shown is CopyFolderTree's total of successful file copies across every
                // level.
                ShowToast((Lang.T("Copy.MadePrefix", "已仿制文件夹「") + dname + Lang.T("Copy.MadeMid", "」，复制了 ")) + copied + Lang.T("Copy.MadeSuffix", " 个文件"));
                LoadView();
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message, Lang.T("Dlg.Copy", "仿制文件夹"), MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Puts the selected item's share URL on the clipboard. When the item has no URL, its name
        /// is copied instead.
        /// </summary>
        private void MenuCopyLink_Click(object sender, RoutedEventArgs e)
        {
            var item = ActiveList.SelectedItem as FileItem;
            if (item == null) return;
            string link = string.IsNullOrEmpty(item.ShareUrl) ? item.Name : item.ShareUrl;
            // If SetText throws, the link is shown in a message box instead, and the toast and
            // status update are skipped.
            try { System.Windows.Clipboard.SetText(link); }
            catch { System.Windows.MessageBox.Show(link, "分享链接"); return; }
            ShowToast(Lang.T("Msg.LinkCopied", "链接已复制"));
            SetStatus(Lang.T("M.LinkCopiedColon", "链接已复制：") + link);
        }

        /// <summary>
        /// Cancels sharing for the selected items after confirmation. Folders are cancelled one
        /// call at a time, each counted on its own, with a 300 ms pause after every success. Files
        /// are cancelled together inside a single worker task.
        /// </summary>
        private async void MenuCancelShare_Click(object sender, RoutedEventArgs e)
        {
            var picked = SelectedItems();
            if (picked.Count == 0) return;
            if (System.Windows.MessageBox.Show(this, Lang.T("Msg.ConfirmCancelShare", "确定要取消所选内容的分享吗？"), Lang.T("Dlg.Share", "分享"), MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            SetBusy(true);
            int cancelledFolder = 0, cancelledFile = 0;
            foreach (var it in picked.Where(i => i.IsDir))
            {
                SetStatus(Lang.T("M.Cancelling", "正在取消") + it.Name);
                var cr = await Task.Run(() => _api.ShareDelete(it.Id));
                if (cr != null && cr.Success) { cancelledFolder++; System.Threading.Thread.Sleep(300); }
            }
            var files = picked.Where(i => !i.IsDir).ToList();
            if (files.Count > 0)
            {
                // Each file share is cancelled by its share id; the files count only when all of
                // them went through.
                bool allCancelled = await Task.Run(() => files.All(f => _api.ShareDelete(f.Id).Success));
                // Enumerable.All stops at the first failure, so later files are not attempted and
                // cancelledFile stays 0 even if earlier ones succeeded. For example, with three
                // files where the second fails, the third is never sent and no files are counted.
                if (allCancelled) cancelledFile = files.Count;
            }
            // When folders and files together give 0, a warning box appears instead of the toast.
            // Either way the status line reads as cancelled.
            int total = cancelledFolder + cancelledFile;
            SetStatus(Lang.T("M.ShareCancelled", "分享已取消"));
            if (total > 0)
                ShowToast(string.Format(Lang.T("Msg.SharesCancelled", "已取消 {0} 个分享"), total));
            else
                System.Windows.MessageBox.Show(this, Lang.T("M.ShareCancelFailed", "取消分享失败：") + Lang.T("M.NothingCancelled", "没有分享可取消"), Lang.T("Dlg.Share", "分享"), MessageBoxButton.OK, MessageBoxImage.Warning);
            // The reload and the end of the busy state happen after both the success path and the
            // nothing-cancelled path.
            LoadView(); SetBusy(false);
        }

        /// <summary>
        /// Moves the selected items to the trash with a single BulkTrash call after confirmation.
        /// </summary>
        private async void MenuDelete_Click(object sender, RoutedEventArgs e)
        {
            var picked = SelectedItems();
            if (picked.Count == 0) return;
            if (System.Windows.MessageBox.Show(this, Lang.T("Msg.ConfirmDelete", "确定删除所选项目吗？"), Lang.T("Dlg.Delete", "删除"), MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            SetBusy(true);
            List<string> ids = new List<string>(), dirIds = new List<string>();
            // Each item goes into either the file-id list or the folder-id list, depending on
            // IsDir.
            foreach (var it in picked) (it.IsDir ? dirIds : ids).Add(it.Id);
            ApiResult r = await Task.Run(() => _api.BulkTrash(ids, dirIds));
            SetBusy(false);
            // On failure the method returns before LoadView, so the list keeps showing the items.
            if (r == null || !r.Success) { System.Windows.MessageBox.Show(this, Lang.T("M.DeleteFailed", "删除失败：") + (r == null ? "" : r.Message), Lang.T("Dlg.Delete", "删除"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            ShowToast(Lang.T("Msg.Deleted", "已删除"));
            // The number shown is how many items were selected, not a count returned by the
            // server.
            SetStatus(Lang.T("M.DeletedN", "已删除 ") + picked.Count);
            LoadView();
        }

        /// <summary>
        /// Restores the selected trash items with one call per item. Results are gathered as a list
        /// on the worker thread and tallied afterwards on the UI thread.
        /// </summary>
        private async void MenuRestore_Click(object sender, RoutedEventArgs e)
        {
            var picked = SelectedItems();
            if (picked.Count == 0) return;
            // 还原回它原来的文件夹（原文件夹已不在时回到根目录），文件夹会保留自己的名字与结构
            if (System.Windows.MessageBox.Show(this,
                Lang.T("Msg.ConfirmRestore", "确定要还原所选项目吗？\n还原到原来的文件夹") + Lang.T("Msg.ConfirmRestoreSuffix", "（文件夹会保留原名与结构）"),
                Lang.T("Dlg.Restore", "还原"), MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            SetBusy(true);
            // One restore call per item, so each result is tallied on its own.
            var results = await Task.Run(() => picked.Select(it => it.IsDir
                ? _api.BulkRestore(null, new List<string> { it.Id })
                : _api.BulkRestore(new List<string> { it.Id }, null)).ToList());
            SetBusy(false);
            int ok = 0, fail = 0;
            // A null result counts as a failure. With five items and one failure, the toast shows
            // the summary with 4 and 1 instead of the plain restored count.
            foreach (var r in results) { if (r != null && r.Success) ok++; else fail++; }
            ShowToast(fail == 0 ? string.Format(Lang.T("M.RestoredN", "已还原 {0} 项"), ok) : string.Format(Lang.T("M.RestoreSummary", "还原 {0} 项，失败 {1} 项（未删除的多半是源文件损坏）"), ok, fail));
            LoadView();
        }

        /// <summary>
        /// Permanently deletes the selected items with a single BulkDelete call. It follows the
        /// same confirm, split, call and report steps as MenuDelete_Click.
        /// </summary>
        private async void MenuPurge_Click(object sender, RoutedEventArgs e)
        {
            var picked = SelectedItems();
            if (picked.Count == 0) return;
            if (System.Windows.MessageBox.Show(this, Lang.T("Msg.ConfirmPurge", "确定要彻底删除所选项目吗？此操作不可恢复。"), Lang.T("Dlg.Purge", "删除"), MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            SetBusy(true);
            List<string> ids = new List<string>(), dirIds = new List<string>();
            foreach (var it in picked) (it.IsDir ? dirIds : ids).Add(it.Id);
            ApiResult r = await Task.Run(() => _api.BulkDelete(ids, dirIds));
            SetBusy(false);
            // On failure nothing is reloaded and the list stays as it was.
            if (r == null || !r.Success) { System.Windows.MessageBox.Show(this, Lang.T("M.PurgeFailed", "删除失败：") + (r == null ? "" : r.Message), Lang.T("Dlg.Delete", "删除"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            ShowToast(Lang.T("Msg.Deleted", "已删除"));
            SetStatus(Lang.T("M.DeletedN", "已删除 ") + picked.Count);
            LoadView();
        }

        /// <summary>
        /// Switches between the detail list and the tile list according to Cfg.GridView, keeping
        /// the current value in _gridView.
        /// </summary>
        private void ApplyViewMode()
        {
            // 只切可见性，不换 ItemsSource，不重建任何条目或重拉数据。
            try
            {
                _gridView = Cfg.GridView;
                FileListView.Visibility = _gridView ? Visibility.Collapsed : Visibility.Visible;
                TileList.Visibility = _gridView ? Visibility.Visible : Visibility.Collapsed;
                // The toggle button is labelled with the other mode: while tiles are shown it
                // offers the list, and the reverse.
                if (GridToggleButton != null)
                    GridToggleButton.Content = Lang.T(_gridView ? "TB.List" : "TB.Grid", _gridView ? "列表" : "图标");
            }
            catch (Exception ex) { Log.Write("apply view mode failed: " + ex.Message); }
        }

        /// <summary>
        /// Applies the configured font size to the detail list; any error is logged instead of
        /// thrown.
        /// </summary>
        private void ApplyListFontSize()
        {
            // 只改整张列表字号，各列随容器继承。
            try { if (FileListView != null) FileListView.FontSize = Cfg.ListFontSize; }
            catch (Exception ex) { Log.Write("apply list font size failed: " + ex.Message); }
        }

        /// <summary>
        /// Derives every tile dimension from a single size setting and writes them as window
        /// resources for the tile template.
        /// </summary>
        private void ApplyTileSize()
        {
            // 图标视图的尺寸通过窗口资源提供，这里只改资源值。
            try
            {
                // Clamps the setting into 0..2, so 5 becomes 2 and -1 becomes 0.
                int tile = Math.Max(0, Math.Min(2, Cfg.TileSize));   // 0 紧凑 / 1 标准 / 2 大图标
                // Worked values. Standard 76 gives width 88, glyph Round(50.16) = 50 and glyph
                // font Round(15.2) = 15. Compact 62 gives 74, 41 and 12. Large 94 gives 106, 62
                // and 19.
                double iconSize = tile == 0 ? 62 : (tile == 2 ? 94 : 76);
                double cellW = iconSize + 12;       // 每个条目的宽度
                double glyphSize = Math.Round(iconSize * 0.66);
                double glyphFont = Math.Round(iconSize * 0.2);
                double nameFont = tile == 0 ? 10.0 : (tile == 2 ? 11.5 : 10.5);
                // 名称区高度：大图标给 32，其余 28
                double nameHeight = tile == 2 ? 32 : 28;
                // Each write replaces the value stored under that key in the window's resource
                // dictionary.
                Resources["TileIconSize"] = iconSize;
                Resources["TileWidth"] = cellW;
                Resources["TileGlyphSize"] = glyphSize;
                Resources["TileGlyphFont"] = glyphFont;
                Resources["TileNameFont"] = nameFont;
                Resources["TileNameHeight"] = nameHeight;
            }
            catch (Exception ex) { Log.Write("apply tile size failed: " + ex.Message); }
        }

        // ---- 任务栏进度 / 跳转列表 ---------------------------------------------------------

        private void InitTaskbarProgress()
        {
            // A DispatcherTimer raises Tick on the UI thread, so UpdateTaskbarProgress can read
            // _transfers and set TaskInfo directly every 700 ms.
            _taskTimer = new DispatcherTimer();
            _taskTimer.Interval = TimeSpan.FromMilliseconds(700);
            _taskTimer.Tick += (s1, e1) => UpdateTaskbarProgress();
            _taskTimer.Start();
        }

        /// <summary>
        /// Sums size and progress over unfinished transfers and shows the ratio on the taskbar
        /// button. Any exception is swallowed so the timer keeps ticking.
        /// </summary>
        private void UpdateTaskbarProgress()
        {
            try
            {
            if (TaskInfo == null) return;
            // 汇总所有未完成任务的进度作为任务栏进度
            long done = 0, total = 0;
            int running = 0, paused = 0;
            foreach (var it in _transfers.Items)
            {
                // Finished items, and items whose size is unknown (Total <= 0), are left out of
                // both sums.
                if (it.IsDone) continue;
                if (it.Total <= 0) continue;
                total += it.Total;
                // Done is added only when it lies within 1..Total, so a stray value cannot push
                // the ratio past 1. Failed and interrupted items still add to both sums before the
                // status check skips them. For example, two running items of 100 and 300 with 50
                // and 150 done give 200 / 400 = 0.5.
                if (it.Done > 0 && it.Done <= it.Total) done += it.Done;
                if (it.Status == "已暂停") paused++;
                else if (it.Status.StartsWith("失败") || it.Status == "已中断") continue;
                else running++;
            }
            // Running transfers take priority over paused ones. When only failed or interrupted
            // items remain, the progress indicator is cleared.
            if (running > 0 && total > 0)
            {
                TaskInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                TaskInfo.ProgressValue = Math.Max(0, Math.Min(1, (double)done / total));
            }
            else if (paused > 0 && total > 0)
            {
                TaskInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Paused;
                TaskInfo.ProgressValue = Math.Max(0, Math.Min(1, (double)done / total));
            }
            else
            {
                TaskInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
                TaskInfo.ProgressValue = 0;
            }
            }
            catch { /* 进度显示是增值，绝不能因它抛异常中断计时器 */ }
        }

        /// <summary>
        /// Builds a jump list with three tasks that relaunch the program with a command-line flag,
        /// which HandleLaunchArgs reads at startup. No ApplicationPath is set on the tasks, so the
        /// running executable is used.
        /// </summary>
        private void InitJumpList()
        {
            try
            {
                var jl = new System.Windows.Shell.JumpList();
                // The recent and frequent categories are turned off so only the three tasks
                // appear.
                jl.ShowRecentCategory = false;
                jl.ShowFrequentCategory = false;
                var t1 = new System.Windows.Shell.JumpTask
                {
                    Title = Lang.T("Jump.Transfers", "传输列表"),
                    Description = Lang.T("Jump.TransfersHint", "查看正在进行的下载与上传"),
                    Arguments = "--open-transfers",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                };
                var t2 = new System.Windows.Shell.JumpTask
                {
                    Title = Lang.T("Jump.Offline", "离线下载"),
                    Description = Lang.T("Jump.OfflineHint", "粘贴多个链接批量下载"),
                    Arguments = "--open-offline",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                };
                var t3 = new System.Windows.Shell.JumpTask
                {
                    Title = Lang.T("Jump.Downloads", "打开下载目录"),
                    Description = Lang.T("Jump.DownloadsHint", "打开默认下载文件夹"),
                    Arguments = "--open-downloads",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                };
                jl.JumpItems.Add(t1);
                jl.JumpItems.Add(t2);
                jl.JumpItems.Add(t3);
                // Apply hands the list to the shell; a failure is only logged.
                jl.Apply();
            }
            catch (Exception ex) { Log.Write("jumplist failed: " + ex.Message); }
        }

        // 接收跳转列表的启动参数（等主窗口空闲就绪后再处理）
        private void HandleLaunchArgs()
        {
            try
            {
                // Each flag counts only when it appears as an exact, whole argument.
                var args = Environment.GetCommandLineArgs();
                bool wantTransfers = Array.IndexOf(args, "--open-transfers") >= 0;
                bool wantOffline = Array.IndexOf(args, "--open-offline") >= 0;
                bool wantDownloads = Array.IndexOf(args, "--open-downloads") >= 0;
                if (!wantTransfers && !wantOffline && !wantDownloads) return;
                // Posting at ApplicationIdle defers the actions until the dispatcher has nothing
                // more urgent to do, so they run after startup work already queued on it.
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        if (wantTransfers) OpenTransferPanel();
                        // The offline-download handler is called directly, with null sender and
                        // event arguments.
                        if (wantOffline) UrlDownload_Click(null, null);
                        if (wantDownloads)
                        {
                            var dir = Cfg.DownloadDir;
                            if (string.IsNullOrEmpty(dir))
                                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                            if (Directory.Exists(dir)) Process.Start("explorer.exe", "\"" + dir + "\"");
                            else ShowToast(Lang.T("Msg.OpenDownloadFailed", "下载目录不存在：") + dir);
                        }
                    }),
                    DispatcherPriority.ApplicationIdle);
            }
            catch { /* 启动参数处理绝不能阻塞正常启动 */ }
        }

        // ---- 传输面板（右下角浮层） -----------------------------------
        private void OpenTransferPanel()
        {
            // Shows the floating panel, hides the collapsed pill, and refreshes counts and lists.
            TransferFloat.Visibility = Visibility.Visible;
            TransferPill.Visibility = Visibility.Collapsed;
            UpdateTransferUi();
        }

        private void ToggleTransferPanel()
        {
            if (TransferFloat.Visibility == Visibility.Visible)
            {
                // After hiding the panel, UpdateTransferUi shows the pill again whenever any
                // transfer items exist.
                TransferFloat.Visibility = Visibility.Collapsed;
                UpdateTransferUi();
            }
            else OpenTransferPanel();
        }

        private void ToggleTransfer_Click(object sender, RoutedEventArgs e) { ToggleTransferPanel(); }

        private void Pill_Click(object sender, MouseButtonEventArgs e) { OpenTransferPanel(); }

        /// <summary>
        /// Refreshes the summary text, the current tab's list, the badge and the pill from
        /// _transfers.Items. It returns early while _transfers is not yet set.
        /// </summary>
        private void UpdateTransferUi()
        {
            if (_transfers == null) return;
            int active = 0;
            long speed = 0;
            foreach (var it in _transfers.Items)
                if (!it.IsFinished) { active++; speed += (long)it.Speed; }
            TransferSummary.Text = active > 0 ? active + " " + Lang.T("Tr.Running", "项进行中") : "";
            RefreshTransferTab();
            // 未完成任务角标
            if (TransferBadge != null)
            {
                int n = 0;                        // 未完成（含排队）的任务数
                foreach (var it in _transfers.Items) if (!it.IsDone) n++;
                TransferBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
                // The badge caps its text at "99+"; 120 pending items still show "99+".
                TransferBadgeText.Text = n > 99 ? "99+" : n.ToString();
            }
            // 右下角胶囊
            string pillWord = Lang.T("Tr.Pill", "传输");
            PillText.Text = active > 0 ? pillWord + " " + active + "  " + Human(speed) + "/s"
                                       : Lang.T("Tr.Title", "传输列表");
            // 浮层关闭且有任务时显示胶囊；没有任何任务时隐藏
            if (TransferFloat.Visibility != Visibility.Visible && _transfers.Items.Count > 0) TransferPill.Visibility = Visibility.Visible;
            else if (_transfers.Items.Count == 0) TransferPill.Visibility = Visibility.Collapsed;
        }

        // 点传输行展开/收起其进度详情
        private void Transfer_ToggleDetail(object sender, RoutedEventArgs e)
        {
            // Marking the event handled stops the click from bubbling further up to the row or
            // list.
            e.Handled = true;
            var fe = sender as FrameworkElement;
            var it = fe == null ? null : fe.DataContext as TransferItem;
            if (it == null) return;
            it.ToggleExpanded();
        }

        // 右键菜单：播放 / 解压，针对当前选中的传输条目
        private void Transfer_PlayFile(object sender, RoutedEventArgs e)
        {
            var it = TransferList.SelectedItem as TransferItem;
            if (it == null) return;
            // Upload rows point at the local source file; every other kind points at the download
            // destination.
            string path = it.Kind == "上传" ? it.LocalPath : it.DestPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { ShowToast(Lang.T("D.NoLocalPath", "这条任务没有本地路径")); return; }
            if (!Player.IsVideo(path)) { ShowToast(Lang.T("Play.NotVideo", "这不是视频文件")); return; }
            string key = "file:" + path;
            // The resume position is stored under "file:" plus the path and is used only when
            // playback resume is enabled; otherwise playback starts at 0.
            double start = Cfg.PlaybackResume ? PlayState.Get(key) : 0;
            string err;
            if (!Player.PlayFile(path, start, out err)) ShowToast(Lang.T("Play.Failed", "播放失败：") + err);
        }

        private void Transfer_Extract(object sender, RoutedEventArgs e)
        {
            var it = TransferList.SelectedItem as TransferItem;
            if (it == null) return;
            string path = it.Kind == "上传" ? it.LocalPath : it.DestPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { ShowToast(Lang.T("D.NoLocalPath", "这条任务没有本地路径")); return; }
            if (!Extractor.IsArchive(path)) { ShowToast(Lang.T("D.NotArchive", "这不是压缩包")); return; }
            bool encrypted;
            // The first attempt uses no password. ExtractManually returns null on success or an
            // error text otherwise, and reports through encrypted whether the archive is
            // protected.
            string err = _transfers.ExtractManually(path, null, out encrypted);
            // Only an encrypted archive gets a password prompt, and only one retry. An empty entry
            // keeps the first error.
            if (err != null && encrypted)
            {
                string pwd = InputDialog.Show(this, Lang.T("Dlg.Password", "密码"), Lang.T("D.PasswordPrompt", "该压缩包已加密，请输入密码："), "");
                if (!string.IsNullOrEmpty(pwd)) err = _transfers.ExtractManually(path, pwd, out encrypted);
            }
            // On success Explorer opens with the archive selected.
            if (err == null) { ShowToast(Lang.T("M.ExtractOk", "解压完成")); TransferReveal(path); }
            else ShowToast(Lang.T("M.ExtractFail", "解压失败：") + err);
        }

        // 双击传输行 → 直接定位文件
        private void TransferList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            var it = TransferList.SelectedItem as TransferItem;
            if (it == null) return;
            string path = it.Kind == "上传" ? it.LocalPath : it.DestPath;
            TransferReveal(path);
        }

        // 揭示路径：优先精准定位到文件，文件不在就打开所在文件夹
        private static void TransferReveal(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // An existing file is highlighted with /select. Otherwise its parent folder is
                // opened if it exists, and if neither exists nothing happens.
                if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else { var dir = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Process.Start("explorer.exe", "\"" + dir + "\""); }
            }
            catch (Exception ex) { Log.Write("reveal failed: " + ex.Message); }
        }

        // ---- 传输列表：分段标签 + 行操作 -------------------

        private void InitTransferTabs()
        {
            // The last tab is restored from the configuration. The list is bound to _transferView
            // once; later refreshes change that collection's contents rather than ItemsSource.
            _transferTab = Cfg.TransferTab;
            TransferList.ItemsSource = _transferView;
            RefreshTransferTab(true);
        }

        private void SwitchTransferTab(string tab)
        {
            // An empty tab name, or the tab already shown, is a no-op, so no config write or
            // rebuild happens.
            if (string.IsNullOrEmpty(tab) || tab == _transferTab) return;
            _transferTab = tab;
            Cfg.TransferTab = tab;             // 下次再进记住用户的选择
            RefreshTransferTab(true);
        }

        // 头部"下载/上传/已完成"分段按钮
        private void TransferTab_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || btn.Tag == null) return;
            // The tab comes from the button's Tag. Unlike SwitchTransferTab, a click on the tab
            // already shown still saves it and forces a rebuild.
            _transferTab = Convert.ToString(btn.Tag);
            Cfg.TransferTab = _transferTab;
            RefreshTransferTab(true);
        }

        private static bool IsDone(TransferItem it)
        {
            return it.IsDone;
        }

        // 实际生效的过滤 = 分段 + 状态芯片；除"上传/已完成"外都算下载。
        private bool MatchTab(TransferItem it)
        {
            bool tabOk;
            // "done" keeps finished items and "upload" keeps unfinished uploads. Any other tab
            // value, including "download", keeps unfinished items of every other kind.
            if (_transferTab == "done") tabOk = IsDone(it);
            else if (_transferTab == "upload") tabOk = it.Kind == "上传" && !IsDone(it);
            else tabOk = it.Kind != "上传" && !IsDone(it);
            return tabOk && MatchFilter(it);
        }

        // 状态芯片与分段独立组合：tab 决定"是哪一类任务"，chip 进一步决定"它现在是什么状态"
        // （排队/已暂停/失败……）。状态来自 TransferItem.Status。
        private bool MatchFilter(TransferItem it)
        {
            // A null status is treated as empty, so it matches only the default case.
            string st = it.Status ?? "";
            switch (_transferFilter)
            {
                case "running":
                    // Scanning and waiting count as running, and interrupted counts as paused. Any
                    // filter value other than the three named ones, including null, lets every
                    // item through.
                    return st.StartsWith("下载中") || st.StartsWith("上传中") || st.StartsWith("续传中") || st.StartsWith("扫描") || st == "等待中";
                case "paused":
                    return st == "已暂停" || st == "已中断";
                case "failed":
                    return st.StartsWith("失败");
                default:
                    return true; // all 或空
            }
        }

        // 状态芯片点击：全部 / 进行中 / 已暂停 / 失败
        private void TransferFilter_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || btn.Tag == null) return;
            _transferFilter = Convert.ToString(btn.Tag);
            RefreshTransferTab(true);
        }

        // 只显示当前分段的条目；内容没变就不清空重建，
        // 以免无谓地打断选中状态。
        private void RefreshTransferTab(bool force = false)
        {
            if (_transfers == null || TransferList == null) return;
            var want = new List<TransferItem>();
            foreach (var it in _transfers.Items)
            {
                if (MatchTab(it)) want.Add(it);
            }
            // The done tab lists items in the reverse of their order in _transfers.Items.
            if (_transferTab == "done") want.Reverse();

            // The list is rebuilt only when forced, when the counts differ, or when some position
            // holds a different object. The same four items in the same order just refresh the
            // captions and keep the selection untouched.
            bool needs = force || want.Count != _transferView.Count;
            if (!needs)
                for (int i = 0; i < want.Count; i++)
                    if (!ReferenceEquals(want[i], _transferView[i])) { needs = true; break; }
            if (!needs) { UpdateTransferTabCaptions(); return; }

            // The selection is saved before clearing and restored only if that item is still in
            // the new list.
            var sel = TransferList.SelectedItem as TransferItem;
            _transferView.Clear();
            foreach (var it in want) _transferView.Add(it);
            if (sel != null && _transferView.Contains(sel)) TransferList.SelectedItem = sel;
            UpdateTransferTabCaptions();
        }

        // 状态芯片上显示当前分段下各状态计数
        private void UpdateFilterChips()
        {
            if (FilterAll == null) return;
            // Counts cover the items in the current tab regardless of the active chip. Statuses
            // that match no chip still count toward "all".
            int runningCount = 0, pausedCount = 0, failedCount = 0, allInTab = 0;
            foreach (var it in _transfers.Items)
            {
                if (!TabMatches(it)) continue;
                allInTab++;
                string st = it.Status ?? "";
                if (st.StartsWith("下载中") || st.StartsWith("上传中") || st.StartsWith("续传中") || st.StartsWith("扫描") || st == "等待中") runningCount++;
                else if (st == "已暂停" || st == "已中断") pausedCount++;
                else if (st.StartsWith("失败")) failedCount++;
            }
            FilterAll.Content = Lang.T("Tr.FilterAll", "全部") + " " + allInTab;
            FilterRunning.Content = Lang.T("Tr.FilterRunning", "进行中") + " " + runningCount;
            FilterPaused.Content = Lang.T("Tr.FilterPaused", "已暂停") + " " + pausedCount;
            FilterFailed.Content = Lang.T("Tr.FilterFailed", "失败") + " " + failedCount;
            ApplyChipStyle(FilterAll, _transferFilter == "all");
            ApplyChipStyle(FilterRunning, _transferFilter == "running");
            ApplyChipStyle(FilterPaused, _transferFilter == "paused");
            ApplyChipStyle(FilterFailed, _transferFilter == "failed");
            // 失败芯片在没有失败任务时半透明灰掉，提示"这个筛选暂时没用"
            if (FilterFailed != null) FilterFailed.Opacity = failedCount > 0 ? 1.0 : 0.5;
        }

        private void ApplyChipStyle(Button chip, bool active)
        {
            if (chip == null) return;
            // The chip's style is swapped between the active and inactive resource styles.
            chip.Style = (Style)FindResource(active ? "TransferTabActive" : "TransferTab");
        }

        private bool TabMatches(TransferItem it)
        {
            // Applies the same tab rule as MatchTab without the chip filter, so chip counts do not
            // depend on the chosen chip.
            if (_transferTab == "done") return IsDone(it);
            if (_transferTab == "upload") return it.Kind == "上传" && !IsDone(it);
            return it.Kind != "上传" && !IsDone(it);
        }

        // 分段上的计数 + 激活样式
        private void UpdateTransferTabCaptions()
        {
            // Every item falls into exactly one of the three counts, whatever tab or chip is
            // active.
            int down = 0, up = 0, done = 0;
            foreach (var it in _transfers.Items)
            {
                if (IsDone(it)) done++;
                else if (it.Kind == "上传") up++;
                else down++;
            }
            TabDownload.Content = Lang.T("Tr.TabDown", "下载") + " (" + down + ")";
            TabUpload.Content = Lang.T("Tr.TabUp", "上传") + " (" + up + ")";
            TabDone.Content = Lang.T("Tr.TabDone", "已完成") + " (" + done + ")";
            UpdateFilterChips();
            // The download button is styled active only when the tab value is exactly "download".
            TabDownload.Style = (Style)FindResource(_transferTab == "download" ? "TransferTabActive" : "TransferTab");
            TabUpload.Style = (Style)FindResource(_transferTab == "upload" ? "TransferTabActive" : "TransferTab");
            TabDone.Style = (Style)FindResource(_transferTab == "done" ? "TransferTabActive" : "TransferTab");
            // 当前列表为空时显示按分段区分的空状态文案
            if (TransferEmpty != null)
            {
                // The empty-state text depends on the tab and shows whenever the filtered list is
                // empty, including when only the chip hides every item.
                TransferEmpty.Visibility = _transferView.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                TransferEmpty.Text = _transferTab == "done" ? Lang.T("Tr.EmptyDone", "还没有完成的任务")
                    : _transferTab == "upload" ? Lang.T("Tr.EmptyUp", "暂无上传任务")
                    : Lang.T("Tr.Empty", "暂无下载任务");
            }
        }

        // ---- 传输行按钮 -------------------------------------------------------------
        private void RetryAllTransfer_Click(object sender, RoutedEventArgs e)
        {
            // "全部重试"只对当前分段与筛选生效，不是把队列里的所有失败任务一锅端重试。
            int started = _transfers.RetryWhere(it => MatchTab(it));
            // The status and toast use the count RetryWhere returns; nothing is shown as a toast
            // when zero tasks started.
            SetStatus(started > 0 ? Lang.T("M.StartedN", "已开始 ") + started + " 个任务" : "没有可开始的任务");
            if (started > 0) ShowToast(Lang.T("M.StartedN", "已开始 ") + started + " 个任务");
            RefreshTransferTab(true);
        }

        private void Transfer_OpenFolder(object sender, RoutedEventArgs e)
        {
            var it = TransferList.SelectedItem as TransferItem;
            // TransferPath prefers DestPath over LocalPath for every kind, unlike playing and
            // extracting, which choose by Kind.
            string path = TransferPath(it);
            if (string.IsNullOrEmpty(path)) { MessageBox.Show(Lang.T("D.NoLocalPath", "这条任务没有本地路径")); return; }
            try
            {
                // A directory path opens directly, and a file path opens its folder with the file
                // selected. A path that does not exist shows its text in a message box.
                if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
                else if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else MessageBox.Show(Lang.T("D.PathMissing", "路径不存在：") + "\n" + path, Lang.T("D.OpenFailed", "打开失败"));
            }
            catch (Exception ex) { Log.Write("open folder failed: " + ex.Message); }
        }

        private void Transfer_CopyPath(object sender, RoutedEventArgs e)
        {
            var it = TransferList.SelectedItem as TransferItem;
            string path = TransferPath(it);
            if (string.IsNullOrEmpty(path)) { MessageBox.Show(Lang.T("D.NoLocalPath", "这条任务没有本地路径")); return; }
            // When the clipboard throws, the path is shown in a message box so it can still be
            // read.
            try { System.Windows.Clipboard.SetText(path); ShowToast(Lang.T("Msg.PathCopied", "路径已复制")); }
            catch { MessageBox.Show(path, "路径"); }
        }

        private void Transfer_CancelItem(object sender, RoutedEventArgs e)
        {
            var it = TransferList.SelectedItem as TransferItem;
            if (it == null) return;
            // A finished row is removed from the list. An unfinished one is only asked to stop,
            // and the status line records the request rather than a confirmed stop.
            if (it.IsFinished) _transfers.Remove(it);
            else { _transfers.Cancel(it); SetStatus(Lang.T("M.StopRequested", "已请求停止：") + it.Name); }
        }

        private static string TransferPath(TransferItem it)
        {
            // A null item yields an empty string, so callers only need the IsNullOrEmpty check.
            if (it == null) return "";
            if (!string.IsNullOrEmpty(it.DestPath)) return it.DestPath;
            if (!string.IsNullOrEmpty(it.LocalPath)) return it.LocalPath;
            return "";
        }
    }
}
