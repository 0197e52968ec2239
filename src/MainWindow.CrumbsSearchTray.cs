/*
 * Drives the breadcrumb bar, the global search mode, saving and restoring the window, the tray
 * icon, switching between table and icon views, and small file-type helpers. The shared state is
 * _path, a list of folder key and display name pairs, along with _listingType, _currentFolder and
 * _page. Starting a search copies _path into _pathBeforeSearch and replaces it with one
 * placeholder crumb. ExitSearch and SaveWindowState read that copy back. Closing the window saves
 * state and then either hides to the tray or removes the icon, and CloseApp sets _exiting first so
 * that a real shutdown gets through. The view toggle copies the selection between FileListView and
 * TileList, guarded by _syncingSelection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace MeldeZa.Wpf
{
    public partial class MainWindow
    {
        // 面包屑缓存，重渲染时保留可点击导航
        private void RenderCrumbs()
        {
            // The crumbs are rebuilt from scratch on every call, from _listingType and _path,
            // instead of being appended.
            Crumbs.Inlines.Clear();
            // A non-folder listing shows a single crumb with no link. In search mode the TypeName
            // text is replaced, so only the localized search label is shown.
            if (_listingType != "folder")
            {
                Crumbs.Inlines.Add(new Run(TypeName(_listingType)));
                if (_listingType == "search")
                {
                    Crumbs.Inlines.Clear();
                    Crumbs.Inlines.Add(new Run(Lang.T("Crumb.Search", "搜索结果")));
                }
                return;
            }
            // Adds one Hyperlink per _path entry, with "›" runs between them. Entry 0 always shows
            // the localized "My files" text rather than its stored name, and each link's Tag holds
            // its index for Crumb_Click.
            for (int i = 0; i < _path.Count; i++)
            {
                if (i > 0) Crumbs.Inlines.Add(new Run("  ›  "));
                string text = i == 0 ? Lang.T("Nav.MyFiles", "我的文件") : _path[i].Value;
                var link = new Hyperlink(new Run(text)) { Tag = i };
                link.TextDecorations = null;
                link.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty,
                    i == _path.Count - 1 ? "TextBrush" : "AccentBrush");
                // The last crumb is the folder already shown, so it is disabled and bold.
                if (i == _path.Count - 1) { link.IsEnabled = false; link.FontWeight = FontWeights.SemiBold; }
                link.Click += Crumb_Click;
                Crumbs.Inlines.Add(link);
            }
        }

        private void Crumb_Click(object sender, RoutedEventArgs e)
        {
            var link = sender as Hyperlink;
            if (link == null || !(link.Tag is int)) return;
            int i = (int)link.Tag;
            // A click on the current (last) crumb changes nothing.
            if (i >= _path.Count - 1) return;
            // Cuts _path back to entries 0..i. For example, with 4 entries and i = 1,
            // RemoveRange(2, 2) leaves two, and the new last key becomes the current folder.
            _path.RemoveRange(i + 1, _path.Count - i - 1);
            _currentFolder = _path[_path.Count - 1].Key;
            _page = 1;
            Search.Text = "";
            LoadView();
        }

        // 窗口尺寸记忆
        private void RestoreWindowState()
        {
            // Stored sizes are clamped to the work area. A width under 800, a height under 500, or
            // a value that does not parse counts as missing.
            double workW = SystemParameters.WorkArea.Width;
            double workH = SystemParameters.WorkArea.Height;
            int n;
            bool widthApplied = int.TryParse(ThemeManager.Read("win_w"), out n) && n >= 800;
            if (widthApplied)
            {
                Width = Math.Min(n, workW);
            }
            bool heightApplied = int.TryParse(ThemeManager.Read("win_h"), out n) && n >= 500;
            if (heightApplied)
            {
                Height = Math.Min(n, workH);
            }
            // If either size is missing, both get defaults: 88% of the work area, capped at
            // 1240x820, at least MinWidth/MinHeight, and centred. For example, a 1920x1040 work
            // area gives 1240x820.
            if (!widthApplied || !heightApplied)
            {
                Width = Math.Max(MinWidth, Math.Min(1240, workW * 0.88));
                Height = Math.Max(MinHeight, Math.Min(820, workH * 0.88));
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            else
            {
                // The saved position is used only when both sizes were applied and both
                // coordinates parse.
                int l, t;
                if (int.TryParse(ThemeManager.Read("win_l"), out l) && int.TryParse(ThemeManager.Read("win_t"), out t))
                {
                    // Coordinates must be above -2000 and at least 120 below the virtual screen
                    // size. For example, on a 3840-wide virtual screen Left = 3800 fails, and the
                    // startup location stays as it was.
                    bool inRange = l > -2000 && t > -2000
                        && l < SystemParameters.VirtualScreenWidth - 120
                        && t < SystemParameters.VirtualScreenHeight - 120;
                    if (inRange)
                    {
                        WindowStartupLocation = WindowStartupLocation.Manual;
                        Left = l;
                        Top = t;
                    }
                }
            }
        }

        private void SaveWindowState()
        {
            try
            {
                // Bounds are written only in the Normal state, so a maximized or minimized window
                // keeps its last normal bounds. They are truncated to int to match the
                // int.TryParse in RestoreWindowState.
                if (WindowState == WindowState.Normal)
                {
                    ThemeManager.Write("win_w", ((int)Width).ToString());
                    ThemeManager.Write("win_h", ((int)Height).ToString());
                    ThemeManager.Write("win_l", ((int)Left).ToString());
                    ThemeManager.Write("win_t", ((int)Top).ToString());
                }
                // During a search, _path holds only the placeholder, so the path from before the
                // search is stored instead. _currentFolder is left unchanged by StartGlobalSearch,
                // so it still names that folder.
                var saveList = (_listingType == "search" && _pathBeforeSearch != null && _pathBeforeSearch.Count > 0)
                    ? _pathBeforeSearch : _path;
                ThemeManager.Write("last_path", SerializePathList(saveList));
                ThemeManager.Write("last_folder", _currentFolder);
            }
            catch { }
        }

        private string SerializePath()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in _path)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append('|').Append(kv.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins "key|name" pairs with ';'. For example, [("0","我的文件"),("12","Docs")] becomes
        /// "0|我的文件;12|Docs", the format TryRestorePath reads.
        /// </summary>
        private string SerializePathList(List<KeyValuePair<string, string>> path)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in path)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append('|').Append(kv.Value);
            }
            return sb.ToString();
        }

        private bool TryRestorePath(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return false;
            var built = new List<KeyValuePair<string, string>>();
            // Each segment is split at its first '|'. Segments with no '|' or an empty key (p <=
            // 0) are skipped.
            foreach (var part in raw.Split(';'))
            {
                int p = part.IndexOf('|');
                if (p <= 0) continue;
                built.Add(new KeyValuePair<string, string>(part.Substring(0, p), part.Substring(p + 1)));
            }
            if (built.Count == 0) return false;
            // Paths that contain the search placeholder name are rejected so startup never lands
            // in search results. On every false return, _path is left untouched.
            if (built.Exists(kv => kv.Value == "搜索结果")) return false;
            _path.Clear();
            _path.AddRange(built);
            // A first entry named "根目录" is renamed to "我的文件", the same root name ExitSearch falls
            // back to.
            if (_path.Count > 0 && _path[0].Value == "根目录") _path[0] = new KeyValuePair<string, string>(_path[0].Key, "我的文件");
            _currentFolder = _path[_path.Count - 1].Key;
            return true;
        }

        // 让表格显示区域里的「名称」列吃满可见宽度，其余列按内容定宽
        private void AdjustNameColumn()
        {
            // Column 1 is treated as the name column. With fewer than six columns, no width is
            // changed.
            var gv = FileListView.View as GridView;
            if (gv == null || gv.Columns.Count < 6) return;
            double others = 0;
            for (int i = 0; i < gv.Columns.Count; i++) if (i != 1) others += gv.Columns[i].Width;
            // Gives the name column whatever width is left after the other columns and a 22-pixel
            // margin, never less than 220. For example, ActualWidth 1000 with the others totalling
            // 600 gives 378.
            double avail = FileListView.ActualWidth - others - 22;
            if (avail < 220) avail = 220;
            gv.Columns[1].Width = avail;
        }

        // 搜索：回车触发
        private void Search_KeyDown(object sender, KeyEventArgs e)
        {
            // While an IME is composing, the real key arrives in ImeProcessedKey, so Enter and
            // Escape are still recognised.
            Key key = (e.Key == Key.ImeProcessed) ? e.ImeProcessedKey : e.Key;
            if (key == Key.Enter)
            {
                StartGlobalSearch();
                e.Handled = true;
                return;
            }
            // Escape only acts in search mode; anywhere else the key is left unhandled.
            if (key == Key.Escape && _listingType == "search")
            {
                ExitSearch();
                e.Handled = true;
                return;
            }
        }

        private void SearchGo_Click(object sender, RoutedEventArgs e)
        {
            StartGlobalSearch();
        }

        private void StartGlobalSearch()
        {
            // Empty or whitespace-only text only shows a hint and keeps the current listing.
            string word = (Search.Text ?? "").Trim();
            if (word.Length == 0)
            {
                SetStatus(Lang.T("M.SearchHintEnter", "输入关键词后按回车可全盘搜索"));
                return;
            }
            // The snapshot is taken only when entering search, so a second search from the results
            // keeps the original folder path instead of the placeholder.
            if (_listingType != "search")
            {
                _pathBeforeSearch = new List<KeyValuePair<string, string>>(_path);
            }
            _searchTerm = word;
            _listingType = "search";
            _page = 1;
            _inTrash = false;
            // Folder creation and upload are disabled because the results are not a folder.
            NewFolderButton.IsEnabled = false;
            UploadButton.IsEnabled = false;
            _path.Clear();
            // This single placeholder crumb is the name TryRestorePath refuses to restore.
            _path.Add(new KeyValuePair<string, string>("0", "搜索结果"));
            LoadView();
        }

        private void ExitSearch()
        {
            // Outside search mode, nothing changes.
            if (_listingType != "search") return;
            _searchTerm = "";
            Search.Text = "";
            _listingType = "folder";
            NewFolderButton.IsEnabled = true;
            UploadButton.IsEnabled = true;
            _page = 1;
            _path.Clear();
            // Falls back to a root crumb with key "0" when no snapshot exists. Either way _path is
            // non-empty, so the last key below is always valid.
            if (_pathBeforeSearch != null && _pathBeforeSearch.Count > 0)
                _path.AddRange(_pathBeforeSearch);
            else
                _path.Add(new KeyValuePair<string, string>("0", "我的文件"));
            _currentFolder = _path[_path.Count - 1].Key;
            LoadView();
        }

        // ================= 系统托盘 =================
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Close / Alt+F4 / 任务栏「关闭窗口」一律退让为「隐藏到托盘」，退出必须显式。
            SaveWindowState();
            // State is saved before the _exiting check, so both hiding and real shutdown keep
            // size, path and column widths.
            SaveColumnWidths();
            if (_exiting) return; // 托盘「退出」触发的 Application.Current.Shutdown 会到这里，直接放行真正退出
            // Cancelling keeps the window alive but hidden. With CloseToTray off, or with _tray
            // null after a failed setup, the close goes ahead and the icon is removed.
            if (Cfg.CloseToTray && _tray != null)
            {
                e.Cancel = true;
                MinimizeToTray();
            }
            else
            {
                DisposeTray();
            }
        }

        private void SetupTray()
        {
            try
            {
                _tray = new WinForms.NotifyIcon();
                string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // The tray uses the icon associated with the running executable.
                _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
                _tray.Text = "云帆云盘";
                _tray.Visible = true;
                _tray.DoubleClick += (s2, e2) => RestoreFromTray();
                var menu = new WinForms.ContextMenuStrip();
                menu.Items.Add("显示主界面", null, (s2, e2) => RestoreFromTray());
                menu.Items.Add(new WinForms.ToolStripSeparator());
                _pauseItem = new WinForms.ToolStripMenuItem("暂停传输", null, (s2, e2) => ToggleTransferPause());
                menu.Items.Add(_pauseItem);
                menu.Items.Add("退出", null, (s2, e2) => CloseApp());
                _tray.ContextMenuStrip = menu;
                Log.Write("tray ready icon=" + (_tray.Icon != null ? "ok" : "null") + " visible=" + _tray.Visible);
            }
            catch (Exception ex)
            {
                // After a failure _tray ends up null, so MinimizeToTray does nothing and closing
                // becomes a real close.
                Log.Write("tray init failed: " + ex);
                DisposeTray();
            }
        }

        private void ToggleTransferPause()
        {
            // Without a transfer queue, the menu item does nothing.
            if (_transfers == null) return;
            bool pause = !_transfers.IsPaused;
            _transfers.SetPaused(pause);
            SetStatus(pause ? "传输队列已暂停" : "传输队列已继续");
            ShowToast(pause ? "已暂停传输队列" : "已继续传输");
            // The menu text names the next action, so after pausing it offers to resume.
            if (_pauseItem != null) _pauseItem.Text = pause ? "继续传输" : "暂停传输";
        }

        private void MinimizeToTray()
        {
            if (_tray == null) return;
            Hide();
            // The balloon hint is shown once; TrayTipShown is set even if showing it throws.
            if (!Cfg.TrayTipShown && _tray != null)
            {
                try { _tray.ShowBalloonTip(2000, "云帆云盘", "已最小化到托盘，双击图标恢复", WinForms.ToolTipIcon.Info); }
                catch { }
                Cfg.TrayTipShown = true; // 只提示首次
            }
        }

        internal void RestoreFromTray()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // Show plus Normal brings back a window that is hidden or minimized. Setting Topmost
            // on and then off raises it above other windows without keeping it pinned.
            Topmost = true; Topmost = false;
        }

        private void CloseApp()
        {
            // Set before Shutdown so MainWindow_Closing lets the close proceed. The icon is
            // removed first so it does not stay in the notification area.
            _exiting = true;
            DisposeTray();
            Application.Current.Shutdown();
        }

        private void DisposeTray()
        {
            try
            {
                if (_tray != null)
                {
                    // Hiding before Dispose takes the icon out of the tray at once. Because _tray
                    // is then nulled, later calls do nothing.
                    _tray.Visible = false;
                    _tray.Dispose();
                    _tray = null;
                }
            }
            catch { }
        }

        // ================= 图标/列表视图切换 =================
        private void GridToggle_Click(object sender, RoutedEventArgs e)
        {
            _gridView = !_gridView;
            // The choice is stored in Cfg. Only one list is visible, and the button shows the name
            // of the other mode.
            Cfg.GridView = _gridView;
            FileListView.Visibility = _gridView ? Visibility.Collapsed : Visibility.Visible;
            TileList.Visibility = _gridView ? Visibility.Visible : Visibility.Collapsed;
            GridToggleButton.Content = Lang.T(_gridView ? "TB.List" : "TB.Grid", _gridView ? "列表" : "图标");
            if (_gridView)
            {
                // The selection moves to the view being shown. Entering icon view also queues a
                // thumbnail for every item in _view.
                SyncToTiles();
                foreach (var fx in _view) EnqueueThumb(fx);
            }
            else
            {
                SyncToRows();
            }
        }

        private void SyncOtherListFromActive()
        {
            // The flag stays true while copying, so selection handlers ignore the changes the copy
            // raises. The finally block resets it even when the copy throws.
            _syncingSelection = true;
            try
            {
                var src = ActiveList;
                var dst = _gridView ? FileListView : TileList;
                dst.SelectedItems.Clear();
                foreach (var item in src.SelectedItems) dst.SelectedItems.Add(item);
            }
            catch (Exception ex)
            {
                Log.Write("sync selection failed: " + ex.Message);
            }
            finally
            {
                _syncingSelection = false;
            }
        }

        private void SyncToTiles()
        {
            // Returns at once while another sync is running, which stops selection events from
            // re-entering.
            if (_syncingSelection) return;
            _syncingSelection = true;
            try
            {
                TileList.SelectedItems.Clear();
                foreach (var item in FileListView.SelectedItems) TileList.SelectedItems.Add(item);
            }
            finally { _syncingSelection = false; }
        }

        private void SyncToRows()
        {
            if (_syncingSelection) return;
            _syncingSelection = true;
            try
            {
                // The rows are cleared first, so rows deselected in icon view are not left
                // selected in the table.
                FileListView.SelectedItems.Clear();
                foreach (var item in TileList.SelectedItems)
                    if (!FileListView.SelectedItems.Contains(item)) FileListView.SelectedItems.Add(item);
            }
            finally { _syncingSelection = false; }
        }

        private void TileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the visible icon list updates the select-all button, and never during a
            // programmatic sync.
            if (!_gridView) return;
            if (_syncingSelection) return;
            UpdateSelectAllButton();
        }

        // ================= 辅助 =================
        private static bool IsImageExt(string ext)
        {
            // Matches exact strings, so "JPG" or ".jpg" does not count as an image.
            return ext == "jpg" || ext == "jpeg" || ext == "png" || ext == "gif" || ext == "webp" || ext == "bmp";
        }

        private static string KindLetter(string ext)
        {
            // Kind only returns "V", "A" or "F", so the letter is the same as Kind's.
            string k = Kind(ext);
            if (k == "V") return "V";
            if (k == "A") return "A";
            return "F";
        }

        private static System.Windows.Media.Brush KindBrush(string ext)
        {
            string k = Kind(ext);
            // Video and audio get their own brushes; every other type, images included, uses
            // DocBrush.
            if (k == "V") return VideoBrush;
            if (k == "A") return AudioBrush;
            return DocBrush;
        }

        private static string Kind(string ext)
        {
            // Exact, case-sensitive lists; any extension not listed, including an empty one, is
            // "F".
            if (ext == "mp4" || ext == "mkv" || ext == "avi" || ext == "mov" || ext == "wmv" || ext == "flv" || ext == "ts") return "V";
            if (ext == "mp3" || ext == "flac" || ext == "wav" || ext == "m4a" || ext == "aac") return "A";
            return "F";
        }

        private static string TypeLabel(string ext)
        {
            // Order matters: video and audio are checked first through Kind, then text, archives
            // and images, and anything else falls back to the generic file label.
            string k = Kind(ext);
            if (k == "V") return Lang.T("Type.Video", "视频");
            if (k == "A") return Lang.T("Type.Audio", "音频");
            if (ext == "txt" || ext == "md") return Lang.T("Type.Text", "文本");
            if (ext == "zip" || ext == "rar" || ext == "7z") return Lang.T("Type.Archive", "压缩包");
            if (IsImageExt(ext)) return Lang.T("Type.Image", "图片");
            return Lang.T("Type.File", "文件");
        }

        private static string SafeName(string name)
        {
            // Null or empty becomes "unnamed". Each invalid file name character becomes '_' and
            // the result is trimmed, so "a:b?.txt " gives "a_b_.txt".
            if (string.IsNullOrEmpty(name)) return "unnamed";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        private static string Human(long bytes)
        {
            // Negative sizes print "?".
            if (bytes < 0) return "?";
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            // Divides by 1024 until the value is under 1024 or the unit is TB. For example, 1536
            // gives "1.5 KB" and 5,000,000 gives "4.77 MB". "0.##" drops trailing zeros, so 1024
            // gives "1 KB", and the current culture sets the decimal separator.
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return string.Format("{0:0.##} {1}", v, units[i]);
        }
    }
}
