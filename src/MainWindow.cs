/*
 * The main window of a file-storage client. The constructor turns a saved session into a PanApi
 * client, a TransferManager, timers and a relabel handler for language changes, then leaves
 * listing, tray, sync and restored transfers to the Loaded handler. Thumbnails go through a
 * pipeline: EnqueueThumb filters items, checks the memory cache and queues each id once;
 * PumpThumbs runs up to three LoadThumb calls in the background; LoadThumb tries the disk cache,
 * then an ffmpeg cover for video, then a direct download for images. Navigation handlers do
 * nothing until Loaded sets _ready, and SwitchTo resets the listing state before LoadView.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeldeZa.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Name of the drag-and-drop data format used when items are dragged to move them.
        /// </summary>
        const string MoveDragFormat = "IxriLioMoveItems";
        private PanApi _api;
        /// <summary>
        /// Id of the folder being listed; "0" is the root, and SwitchTo resets to it when entering
        /// the folder view.
        /// </summary>
        private string _currentFolder = "0";
        private string _accountId = "";
        private string _username = "";
        /// <summary>
        /// Breadcrumb trail of (id, name) pairs; the first entry is always the root of the current
        /// view type.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _path = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Both the list view and the tile view bind to this one collection, so only ActiveList
        /// decides which control the user sees.
        /// </summary>
        private readonly ObservableCollection<FileItem> _view = new ObservableCollection<FileItem>();
        private List<FileItem> _all = new List<FileItem>();
        private bool _searchHintVisible = true;
        private bool _inTrash;
        /// <summary>
        /// Set only inside the Loaded handler; the navigation Checked handlers ignore events until
        /// then.
        /// </summary>
        private bool _ready;
        private string _listingType = "folder";
        /// <summary>
        /// _pageSize is overwritten in the constructor from the stored setting, so the 50 here is
        /// not what the window starts with.
        /// </summary>
        private int _page = 1, _totalPages = 1, _pageSize = 50, _filteredCount;
        private string _sortKey = ""; private bool _sortAsc = true;
        private bool _demo;
        private bool _fallbackTried;
        private string _searchTerm = "";
        private List<KeyValuePair<string, string>> _pathBeforeSearch;
        private System.Windows.Forms.NotifyIcon _tray;
        private System.Windows.Forms.ToolStripMenuItem _pauseItem;
        private bool _gridView = true;
        /// <summary>
        /// The queue, the requested set and the slot counter below are guarded by locking
        /// _thumbQueue; the cache is guarded by its own lock.
        /// </summary>
        private readonly Queue<FileItem> _thumbQueue = new Queue<FileItem>();
        private readonly HashSet<string> _thumbRequested = new HashSet<string>();
        private readonly Dictionary<string, ImageSource> _thumbCache = new Dictionary<string, ImageSource>();
        private int _thumbWorking;
        private bool _pressWasBlank;
        private bool _syncingSelection;
        private ListBox ActiveList { get { return _gridView ? TileList : FileListView; } }
        /// <summary>
        /// Debounce timer: every keystroke restarts it, so filtering runs 1200 ms after the last
        /// change.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _searchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        private TransferManager _transfers;
        private readonly System.Windows.Threading.DispatcherTimer _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.6) };
        private System.Windows.Threading.DispatcherTimer _taskTimer;
        private string _transferTab = "download", _transferFilter = "all";
        private readonly ObservableCollection<TransferItem> _transferView = new ObservableCollection<TransferItem>();
        private System.Windows.Threading.DispatcherTimer _syncTimer;
        private string _folderSig = "";
        private int _folderStyleApplied = -1;
        private DateTime _quotaAt = DateTime.MinValue;
        private long _quotaUsed, _quotaMax;
        private bool _quotaKnown;
        private readonly System.Windows.Threading.DispatcherTimer _statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        private string _pendingStatus;
        private bool _relogging;
        private DateTime _lastSilentReauth = DateTime.MinValue;
        private int _lastSelCount = -1;
        private Point _pressPoint;
        private bool _pressed;
        private DateTime _openGuardUntil = DateTime.MinValue;
        private bool _dragArmed;
        private FileItem _dragCandidate;
        private Point _dragOrigin;
        private List<FileItem> _dragSnapshot;
        private string _dropOverlayText;
        private string _dropTargetId;
        private bool _marqueeing;
        private ItemsControl _marqueeOwner;
        private System.Windows.Shapes.Rectangle _marqueeRect;
        private bool _exiting;
        public MainWindow(SessionData sess)
        {
            InitializeComponent();
            RestoreWindowState();
            FileListView.ItemsSource = _view; TileList.ItemsSource = _view;
            ApplyTileSize();
            ApplyListFontSize();
            ApplyViewMode();
            InitTaskbarProgress();
            // Cache trimming is best effort; a failure must not stop the window from opening.
            try { ThumbCache.Trim(); } catch { }
            InitJumpList();
            HandleLaunchArgs();
            // Demo mode is on with a --demo argument or when the environment variable equals "1".
            _demo = Array.IndexOf(Environment.GetCommandLineArgs(), "--demo") >= 0 || Environment.GetEnvironmentVariable("PXP_DEMO") == "1";
            if (sess == null && _demo) sess = new SessionData { Token = "demo", AccountId = "0", Username = "demo" };
            // Without a session the window shows a message and closes; the return skips all later
            // setup, so _api and _transfers stay null.
            if (sess == null)
            {
                MessageBox.Show(Lang.T("D.NoSession", "未找到登录状态，请重新登录。"), "飘雪网盘", MessageBoxButton.OK, MessageBoxImage.Information);
                Close(); return;
            }
            _api = new PanApi(1800) { AccessToken = sess.Token, AccountId = sess.AccountId };
            _accountId = sess.AccountId; _username = sess.Username;
            InitVersionInfo();
            AccountText.Text = sess.Username; RefreshAvatar(sess.AccountId, sess.Username);
            if (_demo) { AccountText.Text = "演示账号"; Title = Lang.T("App.Title", "飘雪网盘") + " [DEMO]"; }
            _folderStyleApplied = Cfg.FolderStyle;
            _transfers = new TransferManager(_api, Dispatcher);
            _statusTimer.Tick += (s, e) => FlushStatus();
            // Runs on the dispatcher when the language changes. Each refresh has its own try so
            // that one failing step does not stop the rest from relabelling.
            Action relabel = () => Dispatcher.BeginInvoke(new Action(() =>
            {
                try { SetStatus(Lang.T("SS.Ready", "就绪")); } catch { }
                try { UpdateSortIndicators(); } catch { } try { RenderCrumbs(); } catch { } try { RecomputeTypeLabels(); } catch { }
                try { Title = _demo ? Lang.T("App.Title", "飘雪网盘") + " [DEMO]" : Lang.T("App.Title", "飘雪网盘"); } catch { }
                try { UpdateEmptyState(); } catch { } try { UpdateTotalCount(); } catch { } try { RefreshTransferTab(true); } catch { }
                try { InitVersionInfo(); } catch { } try { RefreshQuota(true); } catch { } try { RenderCrumbs(); } catch { }
            }));
            Lang.Changed += relabel;
            InitTransferTabs();
            AttachTransferHandlers();
            // Refreshes the transfer UI every 800 ms; this timer is not stopped in the code here.
            var boot = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            boot.Tick += (s, e) => UpdateTransferUi(); boot.Start();
            _toastTimer.Tick += (s, e) => HideToast();
            // Folder and myshare listings are paged on the client, so a new term restarts at page
            // 1. Other listing types are filtered in place.
            _searchTimer.Tick += (s, e) => { _searchTimer.Stop(); if (_listingType == "folder" || _listingType == "myshare") { _page = 1; UpdateClientPaging(); } else ApplyFilter(); };
            Search.TextChanged += (s, e) => { _searchTimer.Stop(); _searchTimer.Start(); };
            // Only 25, 50 or 100 are accepted; anything else, including a missing value, becomes
            // 25. Example: a stored "75" fails the check and gives 25, which maps to combo index
            // 0; 50 maps to 1 and 100 to 2.
            int size; if (!int.TryParse(ThemeManager.Read("page_size"), out size) || (size != 25 && size != 50 && size != 100)) size = 25;
            _pageSize = size; PageSizeBox.SelectedIndex = size == 25 ? 0 : size == 100 ? 2 : 1;
            _path.Add(new KeyValuePair<string, string>("0", "我的文件"));
            Loaded += (s, e) =>
            {
                _ready = true;
                // The last --view= argument wins, and Substring(7) strips the prefix:
                // "--view=trash" gives "trash".
                string cliView = null; foreach (string a in Environment.GetCommandLineArgs()) { if (a.StartsWith("--view=")) cliView = a.Substring(7); }
                // Demo mode switches straight to a view type. Otherwise the last saved path is
                // restored before the first load, so LoadView lists that folder.
                if (_demo) SwitchTo(string.IsNullOrEmpty(cliView) ? "folder" : cliView);
                else { TryRestorePath(ThemeManager.Read("last_path")); LoadView(); }
                AdjustNameColumn();
                RefreshQuota(true);
                RefreshAccountLevel();
                InitAutoSync();
                SubscribeAutoSyncAppNotifications();
                this.Closed += (s4, e4) => UnsubscribeAutoSyncAppNotifications();
                _transfers.SetMaxDownloads(Cfg.ConcurrentDownloads);
                _transfers.SetMaxUploads(Cfg.ConcurrentUploads);
                PanApi.UploadLimitKB = Cfg.UploadLimitKB;
                TransferItem.Settings_Connections = Cfg.Connections;
                ApplyColumnWidths(); InitSortMemory();
                SetupTray();
                // The closing handler and the tray are attached only after load, so a window
                // closed during construction never reaches them.
                this.Closing += MainWindow_Closing;
                CheckUpdateOnStartup();
                this.StateChanged += (s3, e3) => { if (WindowState == WindowState.Minimized && Cfg.CloseToTray && _tray != null) MinimizeToTray(); };
                // Each newly added transfer opens the panel on the matching tab: items whose Kind
                // is "上传" go to upload, all others to download.
                _transfers.Added += delegate(TransferItem added) { if (!_ready) return; this.Dispatcher.BeginInvoke(new Action(delegate { string switchTo = (added != null && added.Kind == "上传") ? "upload" : "download"; OpenTransferPanel(); SwitchTransferTab(switchTo); })); };
                _transfers.Info = delegate(string msg) { if (!string.IsNullOrEmpty(msg)) ShowToast(msg); };
                int restored = _transfers.RestoreState();
                // Counts every item not yet done, restored ones included; the toast only appears
                // when at least one is unfinished.
                int unfinished = 0; foreach (TransferItem ti in _transfers.Items) { if (!ti.IsDone) unfinished++; }
                if (unfinished > 0) { OpenTransferPanel(); ShowToast(string.Format(Lang.T("M.RestoredTasks", "已恢复 {0} 个未完成任务，点「全部开始」继续"), unfinished)); }
                // Demo-only switches that simulate a move dialog, a folder download into a temp
                // directory, or an upload.
                if (_demo && Array.IndexOf(Environment.GetCommandLineArgs(), "--sim-move") >= 0) Dispatcher.BeginInvoke(new Action(() => new MoveDialog(_api) { Owner = this }.ShowDialog()));
                if (_demo && Array.IndexOf(Environment.GetCommandLineArgs(), "--sim-folder") >= 0) _transfers.AddFolderDownload("200", "演示目录_1", Path.Combine(Path.GetTempPath(), "pxp-demo"));
                if (_demo && Array.IndexOf(Environment.GetCommandLineArgs(), "--sim-upload") >= 0) _transfers.AddSimulated("demo-upload.bin");
            };
        }



        private void EnqueueThumb(FileItem item)
        {
            if (item == null) return;
            bool isImg = item.IsImage;
            bool isVideo = MediaProbe.IsVideo(item.Name ?? "");
            if (!isImg && !isVideo) return;
            // Images must have a known size no larger than 15728640 bytes (15 × 1024 × 1024).
            // Videos need ffmpeg, because LoadThumb never downloads a video directly.
            if (isImg) { if (item.Size <= 0 || item.Size > 15728640) return; }
            else { if (MediaProbe.FindFfmpeg() == null) return; }
            ImageSource cached;
            // A memory-cache hit is assigned at once and never enters the queue.
            lock (_thumbCache) if (_thumbCache.TryGetValue(item.Id, out cached)) { item.Thumb = cached; return; }
            // The id stays in _thumbRequested, so an item is queued at most once while its id is
            // there, even across repeated enqueues.
            lock (_thumbQueue) { if (_thumbRequested.Contains(item.Id)) return; _thumbRequested.Add(item.Id); _thumbQueue.Enqueue(item); }
            PumpThumbs();
        }
        private void PumpThumbs()
        {
            lock (_thumbQueue)
            {
                // At most three thumbnail loads run at once. _thumbWorking is incremented here,
                // under the queue lock, before the task starts, so two concurrent pumps cannot
                // both see a free slot; each finished load frees its slot and pumps again.
                while (_thumbWorking < 3 && _thumbQueue.Count > 0)
                {
                    var item = _thumbQueue.Dequeue(); _thumbWorking++;
                    // The finally block frees the slot and pumps again even when LoadThumb throws,
                    // so a failure cannot leak a slot.
                    Task.Run(() => { try { LoadThumb(item); } finally { lock (_thumbQueue) _thumbWorking--; PumpThumbs(); } });
                }
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread. It blocks on network calls, and it passes results to the
        /// UI only through Dispatcher.BeginInvoke, updating both item.Thumb and the memory cache
        /// there.
        /// </summary>
        private void LoadThumb(FileItem item)
        {
            if (Cfg.ThumbCacheEnabled)
            {
                // The disk cache is keyed by both id and time, so a file whose time changed misses
                // the cache and is fetched again.
                string local = ThumbCache.TryGet(item.Id, item.Time);
                if (local != null)
                {
                    try
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole file during EndInit, so the file is not held open
                        // afterwards; DecodePixelWidth decodes straight to 160 px wide instead of
                        // full size.
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(local, UriKind.Absolute);
                        bmp.DecodePixelWidth = 160;
                        bmp.EndInit();
                        // Freezing lets a bitmap created on this worker thread be used by the UI
                        // thread.
                        bmp.Freeze();
                        Dispatcher.BeginInvoke(new Action(() => { item.Thumb = bmp; lock (_thumbCache) _thumbCache[item.Id] = bmp; }));
                        return;
                    }
                    catch (Exception ex) { Log.Write("thumb cache read failed: " + ex.Message); }
                }
            }
            string url = _api.GetDownloadUrl(item.Id);
            // Without a download URL no thumbnail is possible, and the item simply keeps no thumb.
            if (string.IsNullOrEmpty(url)) return;
            string ff = MediaProbe.FindFfmpeg();
            if (ff != null && !item.IsImage)
            {
                // A unique temp name keeps concurrent cover extractions, up to three, from
                // overwriting each other.
                string covPath = Path.Combine(Path.GetTempPath(), "pxp_thumb_" + Guid.NewGuid().ToString("N") + ".jpg");
                byte[] jpg = MediaProbe.MakeCoverFromUrl(url, covPath, 3);
                if (jpg != null)
                {
                    string cached = Cfg.ThumbCacheEnabled ? ThumbCache.Put(item.Id, item.Time, jpg) : null;
                    try
                    {
                        // With OnLoad the image is decoded before the using block disposes the
                        // stream.
                        using (var ms = new MemoryStream(jpg))
                        {
                            var img = new System.Windows.Media.Imaging.BitmapImage();
                            img.BeginInit();
                            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            img.StreamSource = ms;
                            img.DecodePixelWidth = 160;
                            img.EndInit();
                            img.Freeze();
                            Dispatcher.BeginInvoke(new Action(() => { item.Thumb = img; lock (_thumbCache) _thumbCache[item.Id] = img; }));
                        }
                        Log.Write("thumb ffmpeg ok: " + item.Name + " bytes=" + jpg.Length);
                        return;
                    }
                    catch (Exception ex) { Log.Write("thumb decode failed: " + ex.Message); }
                }
            }
            // A video whose cover extraction failed stops here; only images go on to the raw
            // download.
            if (MediaProbe.IsVideo(item.Name ?? "")) { Log.Write("thumb skip video (ffmpeg failed): " + item.Name); return; }
            using (var hc = new System.Net.Http.HttpClient())
            {
                hc.Timeout = TimeSpan.FromSeconds(40);
                // ResponseHeadersRead streams the body, so the size cap below can stop the
                // transfer before the whole file is buffered.
                using (var resp = hc.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    if (!resp.IsSuccessStatusCode) { Log.Write("thumb http " + (int)resp.StatusCode + " [" + item.Name + "]"); return; }
                    using (var s = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var ms = new MemoryStream())
                    {
                        var buf = new byte[65536]; int r; long total = 0;
                        while ((r = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, r); total += r;
                            // The cap is 12 × 1024 × 1024 = 12,582,912 bytes. Images between that
                            // and the 15 MiB enqueue limit are accepted in EnqueueThumb but abort
                            // here.
                            if (total > 12L * 1024 * 1024) { Log.Write("thumb too big [" + item.Name + "]"); return; }
                        }
                        // An empty body would not decode, so it is dropped before any caching.
                        if (total == 0) return;
                        var data = ms.ToArray();
                        if (Cfg.ThumbCacheEnabled) ThumbCache.Put(item.Id, item.Time, data);
                        // Writing left the stream at its end; rewinding lets the bitmap read from
                        // the start.
                        ms.Position = 0;
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        bmp.StreamSource = ms;
                        bmp.DecodePixelWidth = 160;
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                        Log.Write("thumb ok: " + item.Name + " bytes=" + total);
                        Dispatcher.BeginInvoke(new Action(() => { item.Thumb = bmp; lock (_thumbCache) _thumbCache[item.Id] = bmp; }));
                    }
                }
            }
        }
        /// <summary>
        /// Parses a colour string such as "#RRGGBB" and freezes the brush so it can be shared; an
        /// unparsable string throws from ColorConverter.
        /// </summary>
        private static Brush MakeBrush(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze(); return b;
        }
        private void NavFiles_Checked(object sender, RoutedEventArgs e) { if (_ready) SwitchTo("folder"); }
        private void NavRecent_Checked(object sender, RoutedEventArgs e) { if (_ready) SwitchTo("recent"); }
        private void NavMyShare_Checked(object sender, RoutedEventArgs e) { if (_ready) SwitchTo("myshare"); }
        private void NavTrash_Checked(object sender, RoutedEventArgs e) { if (_ready) SwitchTo("trash"); }
        /// <summary>
        /// Maps a listing type to its localized root crumb label; any unrecognised type, "folder"
        /// included, falls back to the my-files label.
        /// </summary>
        private static string TypeName(string type)
        {
            if (type == "trash") return Lang.T("Nav.Trash", "回收站");
            if (type == "recent") return Lang.T("Nav.Recent", "最近上传");
            if (type == "shared") return Lang.T("Crumb.Shared", "收到的分享");
            if (type == "myshare") return Lang.T("Nav.MyShares", Lang.T("M.MyShares", "我的分享"));
            if (type == "search") return Lang.T("Crumb.Search", "搜索结果");
            return Lang.T("Nav.MyFiles", "我的文件");
        }
        /// <summary>
        /// Resets the page, path and flags for a new listing type, then reloads. Clearing
        /// Search.Text raises TextChanged, which restarts the debounce timer, so a filter pass also
        /// runs 1200 ms later.
        /// </summary>
        private void SwitchTo(string type)
        {
            _listingType = type; _page = 1;
            // The myshare view always opens sorted by time, newest first, whatever sort was active
            // before.
            if (type == "myshare") { _sortKey = "time"; _sortAsc = false; UpdateSortIndicators(); }
            Search.Text = "";
            // Only the plain folder view allows creating folders and uploading; the current folder
            // resets to root only there, and other views keep their old folder id.
            bool canCreate = type == "folder";
            NewFolderButton.IsEnabled = canCreate; UploadButton.IsEnabled = canCreate;
            _inTrash = type == "trash";
            _path.Clear(); _path.Add(new KeyValuePair<string, string>("0", TypeName(type)));
            if (canCreate) _currentFolder = "0";
            LoadView();
        }
        /// <summary>
        /// Returns the first value among the keys that is non-empty and not a zero date starting
        /// "0000-00-00". Example: keys ("a","b") with a = "0000-00-00 00:00" and b = "2020-01-01"
        /// return b; a null dictionary or no match gives "".
        /// </summary>
        private static string FirstNonEmptyDate(Dictionary<string, object> d, params string[] keys)
        {
            if (d == null) return "";
            foreach (var k in keys) { var v = PanApi.Str(d, k); if (!string.IsNullOrEmpty(v) && !v.StartsWith("0000-00-00")) return v; }
            return "";
        }
    }
}
