/*
 * Shows the application settings window. The constructor copies values from Cfg, Autostart and
 * ThemeManager into the controls. Save_Click reads the controls back and writes them to Cfg. Combo
 * box values live in each ComboBoxItem's Tag. The Select helpers match a Tag's text against the
 * stored value and fall back to a fixed index; the Read helpers parse the Tag, clamp it and fall
 * back to a default. Theme, language, player path, cache clearing and avatar cache deletion take
 * effect at once, not on Save, so Close_Click does not undo them.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace MeldeZa.Wpf
{
    /// <summary>
    /// 设置：默认下载目录、任务并发数、传输速度限制、主题。
    /// </summary>
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// A null value is treated as demo mode: ChangePassword_Click refuses to open the password
        /// dialog.
        /// </summary>
        private readonly PanApi _api;
        /// <summary>
        /// The pending download directory, changed by Browse_Click and ClearDir_Click and written
        /// to Cfg.DownloadDir only in Save_Click; an empty string means no directory is set.
        /// </summary>
        private string _dir;
        /// <summary>
        /// Used to build the cached avatar file name avatar_&lt;accountId&gt;.png under the roaming
        /// AppData MeldeZa folder.
        /// </summary>
        private readonly string _accountId;
        private readonly string _username;            // 登录名
        /// <summary>
        /// When supplied, this image is shown directly and the avatar file on disk is not read.
        /// </summary>
        private readonly ImageSource _avatarImage;    // 当前账户头像（与主界面同源）

        /// <summary>
        /// InitializeComponent must run first because the named controls are null before it; the
        /// Select and IsChecked assignments below can raise change handlers, which is why those
        /// handlers guard against nulls or skip their first call.
        /// </summary>
        public SettingsDialog(PanApi api, string accountId = null, string username = null,
                              ImageSource avatarImage = null)
        {
            InitializeComponent();
            _accountId = accountId;
            _username = username;
            _avatarImage = avatarImage;
            _api = api;
            AutoSyncBox.IsChecked = Cfg.AutoSync;
            SelectInterval(Cfg.SyncSeconds);
            SelectConnections(Cfg.Connections);
            SelectByTag(DownLimitBox, Cfg.DownloadLimitKB.ToString());
            SelectByTag(UpLimitBox, Cfg.UploadLimitKB.ToString());
            SelectByTag(AfterDoneBox, Cfg.AfterDone);
            SelectByTag(LangBox, Cfg.Language);
            AutoExtractBox.IsChecked = Cfg.AutoExtract;
            AutoExtractDeleteBox.IsChecked = Cfg.AutoExtractDelete;
            // Mirrors AutoExtract_Changed: the delete-after-extract option is enabled only while
            // auto-extract is on.
            AutoExtractDeleteBox.IsEnabled = Cfg.AutoExtract;
            ZipUploadBox.IsChecked = Cfg.ZipFolderUpload;
            ThumbCacheBox.IsChecked = Cfg.ThumbCacheEnabled;
            SelectByTag(TileSizeBox, Cfg.TileSize.ToString());
            SelectByTag(ListFontBox, Cfg.ListFontSize.ToString());
            SelectByTag(FolderIconBox, Cfg.FolderStyle.ToString());
            CloseToTrayBox.IsChecked = Cfg.CloseToTray;
            RefreshPlayerText();
            PlayResumeBox.IsChecked = Cfg.PlaybackResume;
            ThumbCacheInfo.Text = ThumbCacheText();
            ImageCacheInfo.Text = ImageCacheText();
            AboutVersionText.Text = string.Format(Lang.T("App.VersionLine", "当前版本 {0}"), AppInfo.VersionLine);
            LoadAvatarPreview();
            // An unmatched value falls back to 2, which SelectParallel turns into index 1.
            SelectParallel(DownBox, Cfg.ConcurrentDownloads, 2);
            SelectParallel(UpBox, Cfg.ConcurrentUploads, 2);
            SelectChunk(Cfg.UploadChunkMB);
            // Autostart state is read from Autostart itself rather than from Cfg.
            AutostartBox.IsChecked = Autostart.IsEnabled;
            ProxyBox.Text = Cfg.Proxy;
            _dir = Cfg.DownloadDir;
            RefreshDirText();
            RefreshTheme();
            // Runs last so the interval box's enabled state matches the auto-sync check box as
            // just loaded.
            UpdateSyncEnabled();
        }

        /// <summary>
        /// Marks the active theme's button with AccentSoftButton and the other with GhostButton;
        /// FindResource throws if either style key is missing.
        /// </summary>
        private void RefreshTheme()
        {
            bool dark = ThemeManager.IsDark;
            ThemeHint.Text = dark ? Lang.T("Set.ThemeDark", "深色") : Lang.T("Set.ThemeLight", "浅色");
            LightButton.Style = (Style)FindResource(dark ? "GhostButton" : "AccentSoftButton");
            DarkButton.Style = (Style)FindResource(dark ? "AccentSoftButton" : "GhostButton");
        }

        private void Light_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when already in the requested theme; otherwise the theme is applied
            // immediately and is not reverted by Close.
            if (!ThemeManager.IsDark) return;
            ThemeManager.Apply(false);
            RefreshTheme();
        }

        private void Dark_Click(object sender, RoutedEventArgs e)
        {
            if (ThemeManager.IsDark) return;
            ThemeManager.Apply(true);
            RefreshTheme();
        }

        private void AutoSync_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSyncEnabled();
        }

        private void UpdateSyncEnabled()
        {
            // Guards against a call before the interval box has been created.
            if (IntervalBox == null) return;
            IntervalBox.IsEnabled = AutoSyncBox.IsChecked == true;
            // A disabled interval box is dimmed to half opacity.
            IntervalBox.Opacity = IntervalBox.IsEnabled ? 1.0 : 0.5;
        }

        // ---------------- 同步间隔 ----------------
        private void SelectInterval(int seconds)
        {
            // Tags are compared as text, so 30 seconds matches Tag "30"; if no item matches, the
            // first item is selected.
            foreach (var obj in IntervalBox.Items)
            {
                var item = obj as ComboBoxItem;
                if (item == null) continue;
                if (Convert.ToString(item.Tag) == seconds.ToString())
                {
                    IntervalBox.SelectedItem = item;
                    return;
                }
            }
            IntervalBox.SelectedIndex = 0;
        }

        private int ReadInterval()
        {
            var item = IntervalBox.SelectedItem as ComboBoxItem;
            int n;
            // Falls back to 5 when nothing is selected or the Tag is not a number; the parsed
            // value is not clamped.
            return item != null && int.TryParse(Convert.ToString(item.Tag), out n) ? n : 5;
        }

        // ---------------- 分片大小 ----------------
        private void SelectChunk(int mb)
        {
            foreach (var obj in ChunkBox.Items)
            {
                var item = obj as ComboBoxItem;
                if (item != null && Convert.ToString(item.Tag) == mb.ToString())
                {
                    ChunkBox.SelectedItem = item;
                    return;
                }
            }
            ChunkBox.SelectedIndex = 1;   // 默认 16 MB
        }

        private int ReadChunk()
        {
            var item = ChunkBox.SelectedItem as ComboBoxItem;
            int n;
            // Clamps to 1–64 MB, so a Tag of "128" becomes 64; with no valid selection the result
            // is 16.
            return item != null && int.TryParse(Convert.ToString(item.Tag), out n)
                ? Math.Max(1, Math.Min(64, n)) : 16;
        }

        // ---------------- 并行数 ----------------
        private static void SelectParallel(ComboBox box, int n, int fallback)
        {
            if (box == null) return;
            foreach (var obj in box.Items)
            {
                var item = obj as ComboBoxItem;
                if (item != null && Convert.ToString(item.Tag) == n.ToString())
                {
                    box.SelectedItem = item;
                    return;
                }
            }
            // The fallback is a 1-based count turned into an index and clamped to the list, so
            // fallback 2 selects index 1.
            box.SelectedIndex = Math.Max(0, Math.Min(box.Items.Count - 1, fallback - 1));
        }

        private static int ReadParallel(ComboBox box, int fallback)
        {
            var item = box == null ? null : box.SelectedItem as ComboBoxItem;
            int n;
            return item != null && int.TryParse(Convert.ToString(item.Tag), out n)
                ? Math.Max(1, Math.Min(5, n)) : fallback;
        }

        // ---------------- 通用："按 Tag 选中 / 读取"（带宽、播后动作等下拉框）----------------
        private static void SelectByTag(ComboBox box, string tag)
        {
            if (box == null) return;
            foreach (var obj in box.Items)
            {
                var item = obj as ComboBoxItem;
                if (item != null && Convert.ToString(item.Tag) == tag)
                {
                    box.SelectedItem = item;
                    return;
                }
            }
            // An unmatched tag selects the first item.
            box.SelectedIndex = 0;
        }

        private static int ReadTagInt(ComboBox box)
        {
            var item = box == null ? null : box.SelectedItem as ComboBoxItem;
            int n;
            // A missing selection or non-numeric Tag yields 0.
            return item != null && int.TryParse(Convert.ToString(item.Tag), out n) ? n : 0;
        }

        private static string ReadTagString(ComboBox box, string fallback)
        {
            var item = box == null ? null : box.SelectedItem as ComboBoxItem;
            var s = item == null ? null : Convert.ToString(item.Tag);
            // An empty Tag is also replaced by the fallback, not only a missing selection.
            return string.IsNullOrEmpty(s) ? fallback : s;
        }

        // ---------------- 连接数 ----------------
        private void SelectConnections(int n)
        {
            foreach (var obj in ConnBox.Items)
            {
                var item = obj as ComboBoxItem;
                if (item != null && Convert.ToString(item.Tag) == n.ToString())
                {
                    ConnBox.SelectedItem = item;
                    return;
                }
            }
            // An unmatched count selects index 2.
            ConnBox.SelectedIndex = 2;   // 默认 4 连接
        }

        private int ReadConnections()
        {
            var item = ConnBox.SelectedItem as ComboBoxItem;
            int n;
            return item != null && int.TryParse(Convert.ToString(item.Tag), out n)
                ? Math.Max(1, Math.Min(8, n)) : 4;
        }

        // ---------------- 头像预览 ----------------
        private void LoadAvatarPreview()
        {
            // The fallback letter is the first character of the user name, upper-cased; with no
            // user name it is "P".
            string letter = string.IsNullOrEmpty(_username) ? "P" : _username.Substring(0, 1).ToUpperInvariant();
            AvatarPreviewLetter.Text = letter;
            // 与主界面头像同源：由外部传入时直接用（完全一致）
            if (_avatarImage != null) { ApplyPreview(_avatarImage); return; }
            // Without an account id there is no file name to look for, so the letter stays
            // visible.
            if (string.IsNullOrEmpty(_accountId)) return;
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MeldeZa", "avatar_" + _accountId + ".png");
            try
            {
                if (!File.Exists(path)) return;   // 没有 → 保持显示当前用户名字母
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad decodes the whole file during EndInit, so the file is not kept open, and
                // IgnoreImageCache re-reads it from disk instead of reusing a cached image for the
                // same path.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                // Decoding at 64 pixels wide keeps the preview small; Freeze makes the bitmap
                // immutable before it is put into a brush.
                bmp.DecodePixelWidth = 64;
                bmp.EndInit();
                bmp.Freeze();
                ApplyPreview(bmp);
            }
            catch { /* 读失败 → 保持字母 */ }
        }

        private void ApplyPreview(ImageSource img)
        {
            // UniformToFill scales the image to cover the whole shape, cropping any overflow, and
            // the fallback and letter are hidden so only the image shows.
            AvatarPreview.Fill = new System.Windows.Media.ImageBrush(img)
                { Stretch = System.Windows.Media.Stretch.UniformToFill };
            AvatarPreview.Visibility = Visibility.Visible;
            AvatarPreviewFallback.Visibility = Visibility.Collapsed;
            AvatarPreviewLetter.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the account settings page through the shell's default browser, then deletes the
        /// local avatar cache file; a failed delete is ignored, and only a failure to start the
        /// browser is reported.
        /// </summary>
        private void ChangeAvatar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://pan.example/account/edit#settings",
                    UseShellExecute = true
                });
                // 让本地旧头像缓存失效（网页端换新后，重启应用即显示）
                try
                {
                    string old = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "MeldeZa", "avatar_" + (_accountId ?? "") + ".png");
                    if (File.Exists(old)) File.Delete(old);
                }
                catch { }
                HintText.Text = "已打开网页头像设置；上传后重启客户端即可看到新头像";
            }
            catch (Exception ex)
            {
                HintText.Text = "打开浏览器失败：" + ex.Message;
            }
        }

        // ---------------- 外部播放器 ----------------
        private void RefreshPlayerText()
        {
            // A configured player path is used only if that file exists; otherwise Player.Find
            // auto-detects one and only its file name is shown.
            string p = (Cfg.PlayerPath ?? "").Trim();
            if (p.Length > 0 && File.Exists(p)) PlayerText.Text = p;
            else
            {
                string auto = Player.Find();
                PlayerText.Text = auto != null
                    ? string.Format(Lang.T("Set.PlayerAuto", "自动：{0}"), Path.GetFileName(auto))
                    : Lang.T("Set.PlayerNone", "未找到播放器（点击浏览选择）");
            }
        }

        private void PickPlayer_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Lang.T("Set.Player", "外部播放器"),
                Filter = "可执行文件 (*.exe)|*.exe"
            };
            if (dlg.ShowDialog() == true)
            {
                // The player path is written to Cfg immediately, and the resume box is reloaded
                // from Cfg.PlaybackResume, which replaces any unsaved change to that check box.
                Cfg.PlayerPath = dlg.FileName;
                RefreshPlayerText();
                PlayResumeBox.IsChecked = Cfg.PlaybackResume;
            }
        }

        private void ClearPlayer_Click(object sender, RoutedEventArgs e)
        {
            Cfg.PlayerPath = "";
            RefreshPlayerText();
            PlayResumeBox.IsChecked = Cfg.PlaybackResume;
        }

        // ---------------- 缩略图缓存 ----------------
        private static string ThumbCacheText()
        {
            // Converts bytes to MB, e.g. 5242880 bytes gives 5; the 300 MB cap shown below is a
            // fixed number in the text only.
            double mb = ThumbCache.Size() / 1024.0 / 1024.0;
            int count = ThumbCache.Count();
            var s = string.Format(Lang.T("Set.ThumbCacheInfo", "已缓存 {0} 张 / {1:0.#} MB（上限 {2} MB）"),
                                   count, mb, 300);
            // Without ffmpeg a note is appended saying video thumbnails are unavailable.
            if (MediaProbe.FindFfmpeg() == null) s += "  ·  " + Lang.T("Set.ThumbNoFfmpeg", "视频缩略图不可用（缺 ffmpeg）");
            return s;
        }

        // ---------------- 图片预览缓存 ----------------
        private static string ImageCacheText()
        {
            double mb = ImageCache.Size() / 1024.0 / 1024.0;
            int count = ImageCache.Count();
            return string.Format(Lang.T("Set.ImageCacheInfo", "已缓存 {0} 张 / {1:0.#} MB（上限 {2} MB）"),
                                  count, mb, 500);
        }

        private void ClearImageCache_Click(object sender, RoutedEventArgs e)
        {
            // Clear returns the number of removed entries, which the message box reports after the
            // size text is refreshed.
            int removed = ImageCache.Clear();
            ImageCacheInfo.Text = ImageCacheText();
            MessageBox.Show(string.Format(Lang.T("Set.ImageCacheCleared", "已清空 {0} 张图片缓存"), removed),
                            Lang.T("Set.ImageCache", "图片缓存"));
        }

        private void ClearThumbCache_Click(object sender, RoutedEventArgs e)
        {
            int removed = ThumbCache.Clear();
            ThumbCacheInfo.Text = ThumbCacheText();
            MessageBox.Show(string.Format(Lang.T("Set.ThumbCleared", "已清空 {0} 张缩略图缓存"), removed),
                            Lang.T("Set.ThumbCache", "缩略图缓存"));
        }

        // ---------------- 关于 + 更新 ----------------
        private void About_Click(object sender, RoutedEventArgs e)
        {
            // Owner keeps the about dialog modal on top of this window.
            var dlg = new AboutDialog { Owner = this };
            dlg.ShowDialog();
        }

        private void AutoExtract_Changed(object sender, RoutedEventArgs e)
        {
            // Guards against a call before the delete check box exists.
            if (AutoExtractDeleteBox == null) return;
            bool on = AutoExtractBox.IsChecked == true;
            AutoExtractDeleteBox.IsEnabled = on;
            var info = Extractor.ToolInfo();
            var baseHint = Lang.T("Set.AutoExtractHint", "支持 zip / rar / 7z；带密码或已损坏的压缩包会自动跳过");
            if (!on) { AutoExtractHint.Text = baseHint; return; }
            if (info == null) AutoExtractHint.Text = baseHint + "  ·  " + Lang.T("Set.NoExtractTool", "未检测到解压工具");
            else
            {
                // Only the text before " @ " is shown, so a tool string like "7z @
                // C:\tools\7z.exe" displays as "7z".
                var name = info.Contains(" @ ") ? info.Substring(0, info.IndexOf(" @ ")) : info;
                AutoExtractHint.Text = baseHint + "  ·  " + Lang.T("Set.ExtractTool", "解压工具：") + name;
            }
        }

        /// <summary>
        /// Stays false until the first SelectionChanged on the language box, so the selection made
        /// while loading settings is ignored.
        /// </summary>
        private bool _langReady;

        // ---------------- 语言切换 ----------------
        private void Lang_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_langReady) { _langReady = true; return; }   // 窗口初始化那次 SelectedItem 赋值不算
            var item = LangBox.SelectedItem as ComboBoxItem;
            // A missing selection maps to "auto"; the language is applied right away, not on Save.
            string code = item == null ? "auto" : Convert.ToString(item.Tag);
            Lang.Apply(code, true);
            HintText.Text = "语言已切换";
        }

        // ---------------- 目录 ----------------
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new Forms.FolderBrowserDialog
            {
                Description = "选择默认下载目录",
                ShowNewFolderButton = true
            })
            {
                // The browser starts in the current directory only if it still exists.
                if (!string.IsNullOrEmpty(_dir) && Directory.Exists(_dir))
                    dlg.SelectedPath = _dir;
                // Cancelling the folder browser leaves _dir unchanged.
                if (dlg.ShowDialog() == Forms.DialogResult.OK)
                {
                    _dir = dlg.SelectedPath;
                    RefreshDirText();
                }
            }
        }

        private void ClearDir_Click(object sender, RoutedEventArgs e)
        {
            _dir = "";
            RefreshDirText();
        }

        private void RefreshDirText()
        {
            // SetResourceReference keeps the brush tied to the resource key, so the text colour
            // follows later theme switches.
            DirText.Text = string.IsNullOrEmpty(_dir) ? "（未设置）" : _dir;
            // 有路径 → 正文色（浅色下黑）；未设置 → 柔色
            DirText.SetResourceReference(TextBlock.ForegroundProperty,
                string.IsNullOrEmpty(_dir) ? "MutedBrush" : "TextBrush");
        }

        // ---------------- 密码 ----------------
        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            // Without an API connection the password dialog is not opened.
            if (_api == null)
            {
                HintText.Text = "演示模式下不能修改密码。";
                return;
            }

            var dlg = new PasswordDialog(_api) { Owner = this };
            if (dlg.ShowDialog() == true)
                HintText.Text = "密码已修改，下次请用新密码登录。";
        }

        // ---------------- 保存 ----------------
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Save_Click writes every control value to Cfg; the player path and theme were already
            // stored when they changed.
            Cfg.AutoSync = AutoSyncBox.IsChecked == true;
            Cfg.SyncSeconds = ReadInterval();
            Cfg.DownloadDir = _dir ?? "";
            Cfg.Connections = ReadConnections();
            Cfg.DownloadLimitKB = ReadTagInt(DownLimitBox);
            Cfg.UploadLimitKB = ReadTagInt(UpLimitBox);
            Cfg.AfterDone = ReadTagString(AfterDoneBox, "none");
            Cfg.AutoExtract = AutoExtractBox.IsChecked == true;
            Cfg.AutoExtractDelete = AutoExtractDeleteBox.IsChecked == true;
            Cfg.ZipFolderUpload = ZipUploadBox.IsChecked == true;
            Cfg.PlaybackResume = PlayResumeBox.IsChecked == true;
            Cfg.ThumbCacheEnabled = ThumbCacheBox.IsChecked == true;
            Cfg.CloseToTray = CloseToTrayBox.IsChecked == true;
            // The parse result is ignored, so a non-numeric Tag stores 0; the string fallbacks
            // apply only when the Tag is empty or nothing is selected.
            int ts; int.TryParse(ReadTagString(TileSizeBox, "1"), out ts); Cfg.TileSize = ts;
            int lf; int.TryParse(ReadTagString(ListFontBox, "13"), out lf); Cfg.ListFontSize = lf;
            int fs; int.TryParse(ReadTagString(FolderIconBox, "0"), out fs); Cfg.FolderStyle = fs;   // 下标=样式
            Cfg.ConcurrentDownloads = ReadParallel(DownBox, 2);
            Cfg.ConcurrentUploads = ReadParallel(UpBox, 2);
            Cfg.UploadChunkMB = ReadChunk();
            // A null proxy text is stored as an empty string, and surrounding spaces are trimmed.
            Cfg.Proxy = (ProxyBox.Text ?? "").Trim();
            bool autostart = AutostartBox.IsChecked == true;
            Autostart.Set(autostart);
            // Runs after Cfg.Proxy is assigned so it uses the new value.
            Network.ApplyProxy();
            HintText.Text = "已保存。";
            // Setting DialogResult tells the ShowDialog caller the settings were saved; this works
            // only when the window was shown with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Nothing further is written to Cfg, but changes that took effect immediately stay in
            // place.
            DialogResult = false;
            Close();
        }
    }
}
