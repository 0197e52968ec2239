/*
 * Holds the main window's shared colour brushes and site constants, runs startup when the window
 * loads, and supplies thin wrappers that each make one API call using the window's current folder,
 * page and search fields. Window_Loaded sets the ready flag first. It then picks the first view
 * from a --view= argument in demo mode, or from the saved last path otherwise. After that it
 * applies the configured transfer limits, sets up the tray and update check, and subscribes to
 * transfer events before restoring saved transfers. RefreshUiTexts re-renders the localized texts
 * later on the UI thread.
 */
using System;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfMessageBox = System.Windows.MessageBox;
using WpfButton = System.Windows.Controls.Button;
using WpfMouseEventHandler = System.Windows.Input.MouseEventHandler;
using WpfMouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace MeldeZa.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so each brush is built once from its hex string by MakeBrush and shared by every
        /// window instance.
        /// </summary>
        private static readonly Brush FolderBrush = MakeBrush("#F5C542");
        private static readonly Brush VideoBrush = MakeBrush("#7C5CDC");
        private static readonly Brush AudioBrush = MakeBrush("#10B981");
        private static readonly Brush DocBrush = MakeBrush("#94A3B8");
        private static readonly Brush AccentBrush = MakeBrush("#2F6FED");

        private static readonly string SiteRoot = "https://cloud-drive.example";
        private static readonly string AppVersion = "1.0.0.3";

        private void FlushStatus_Handler(object sender, EventArgs e)
        {
            FlushStatus();
        }

        private void RefreshUiTexts()
        {
            // BeginInvoke queues the refresh on the dispatcher without waiting for it. Each step
            // sits in its own empty catch, so a failing step is skipped and the later steps still
            // run.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { SetStatus(Lang.T("SS.Ready", "就绪")); } catch { }
                try { UpdateSortIndicators(); } catch { }
                try { RenderCrumbs(); } catch { }
                try { RecomputeTypeLabels(); } catch { }
                // In demo mode " [DEMO]" is appended to the localized title.
                try { Title = _demo ? Lang.T("App.Title", "飘雪网盘") + " [DEMO]" : Lang.T("App.Title", "飘雪网盘"); } catch { }
                try { UpdateEmptyState(); } catch { }
                try { UpdateTotalCount(); } catch { }
                try { RefreshTransferTab(true); } catch { }
                try { InitVersionInfo(); } catch { }
                try { RefreshQuota(true); } catch { }
                try { RenderCrumbs(); } catch { }
            }));
        }

        private void TransferTimer_Tick(object sender, EventArgs e)
        {
            UpdateTransferUi();
        }

        private void ToastTimer_Tick(object sender, EventArgs e)
        {
            HideToast();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _ready = true;
            string startView = null;
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                // Substring(7) drops the seven-character "--view=" prefix, so "--view=share" gives
                // "share". If the argument appears more than once, the last one wins.
                if (arg.StartsWith("--view="))
                    startView = arg.Substring(7);
            }
            // startView is used only in demo mode, where a missing or empty value falls back to
            // "folder". Outside demo mode the saved "last_path" is tried before LoadView runs.
            if (_demo)
            {
                SwitchTo(string.IsNullOrEmpty(startView) ? "folder" : startView);
            }
            else
            {
                TryRestorePath(ThemeManager.Read("last_path"));
                LoadView();
            }
            AdjustNameColumn();
            RefreshQuota(true);
            RefreshAccountLevel();
            InitAutoSync();
            // Copies the configured download and upload concurrency, upload rate limit and
            // connection count into the transfer manager and the static settings before any
            // transfer is restored.
            _transfers.SetMaxDownloads(Cfg.ConcurrentDownloads);
            _transfers.SetMaxUploads(Cfg.ConcurrentUploads);
            PanApi.UploadLimitKB = Cfg.UploadLimitKB;
            TransferItem.Settings_Connections = Cfg.Connections;
            ApplyColumnWidths();
            InitSortMemory();
            SetupTray();
            Closing += MainWindow_Closing;
            CheckUpdateOnStartup();
            // Minimizing hides the window to the tray only when CloseToTray is set and SetupTray
            // above has created a tray.
            StateChanged += delegate
            {
                if (WindowState == WindowState.Minimized && Cfg.CloseToTray && _tray != null)
                    MinimizeToTray();
            };
            // Ignored until _ready is set. An item whose Kind is "上传" switches to the upload tab;
            // any other kind, or a null item, switches to the download tab.
            _transfers.Added += added =>
            {
                if (!_ready) return;
                string switchTo = (added != null && added.Kind == "上传") ? "upload" : "download";
                Dispatcher.BeginInvoke(new Action(() => SwitchTransferTab(switchTo)));
            };
            _transfers.Info = msg =>
            {
                if (!string.IsNullOrEmpty(msg)) ShowToast(msg);
            };
            _transfers.RestoreState();
            // Counts restored items that are not done. For example, three unfinished items open
            // the transfer panel and show a toast with 3 filled into the message.
            int pending = 0;
            foreach (TransferItem item in _transfers.Items)
            {
                if (!item.IsDone) pending++;
            }
            if (pending > 0)
            {
                OpenTransferPanel();
                ShowToast(string.Format(Lang.T("M.RestoredTasks", "已恢复 {0} 个未完成任务，点「全部开始」继续"), pending));
            }
            // Each demo simulation runs only when its exact flag appears among the command-line
            // arguments and demo mode is on.
            if (_demo && Array.IndexOf(Environment.GetCommandLineArgs(), "--sim-move") >= 0)
                Dispatcher.BeginInvoke(new Action(() => new MoveDialog(_api) { Owner = this }.ShowDialog()));
            if (_demo && Array.IndexOf(Environment.GetCommandLineArgs(), "--sim-folder") >= 0)
                _transfers.AddFolderDownload("200", "演示目录_1", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pxp-demo"));
            if (_demo && Array.IndexOf(Environment.GetCommandLineArgs(), "--sim-upload") >= 0)
                _transfers.AddSimulated("demo-upload.bin");
        }

        private ApiResult FetchFolderListing()
        {
            return _api.FolderListing(_currentFolder);
        }

        private ApiResult FetchShareList()
        {
            return _api.MyShare();
        }

        private ApiResult FetchSearchListing()
        {
            // A search passes null for the folder and supplies the current search term, together
            // with the current page and page size.
            return _api.Listing("search", _page, _pageSize, null, _searchTerm);
        }

        private ApiResult FetchTypeListing()
        {
            return _api.Listing(_listingType, _page, _pageSize, _currentFolder);
        }

        /// <summary>
        /// Makes the same FolderListing call for the current folder as FetchFolderListing.
        /// </summary>
        private ApiResult ReloadFolderListing()
        {
            return _api.FolderListing(_currentFolder);
        }

        private ApiResult FetchRecentListing()
        {
            return _api.Listing("recent", _page, _pageSize, _currentFolder);
        }

        private ApiResult FetchAccountPackage()
        {
            return _api.AccountOverview();
        }

        private ApiResult FetchAccountInfo()
        {
            return _api.UserInfo();
        }

        /// <summary>
        /// Makes the same UserInfo call as FetchAccountInfo.
        /// </summary>
        private ApiResult FetchAccountUsage()
        {
            return _api.UserInfo();
        }

        private ApiResult DisableTokenCall()
        {
            return _api.Logout();
        }

        private ApiResult PurgeTrashCall()
        {
            return _api.RecycleBinEmpty();
        }
    }
}
