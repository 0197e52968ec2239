using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace MeldeZa.Wpf;

/// <summary>MainWindow · 启动参数处理 / 自动同步</summary>
public partial class MainWindow
    {
        private void SubscribeAutoSyncAppNotifications()
        {
            // The flag keeps the handlers from being attached twice, which would refresh twice per
            // event.
            if (_autoSyncNotifyAttached) return;
            _autoSyncNotifyAttached = true;

            AutoSyncCoordinator.DataChanged += OnAutoSyncDataChanged;
            AutoSyncCoordinator.Connectivity += OnAutoSyncConnectivity;
        }

        /// <summary>
        /// Detaches the handlers only when they are attached, so calling this more than once is
        /// harmless.
        /// </summary>
        private void UnsubscribeAutoSyncAppNotifications()
        {
            if (!_autoSyncNotifyAttached) return;
            _autoSyncNotifyAttached = false;

            AutoSyncCoordinator.DataChanged -= OnAutoSyncDataChanged;
            AutoSyncCoordinator.Connectivity -= OnAutoSyncConnectivity;
        }

        private void OnAutoSyncDataChanged()
        {
            // Coordinator events can arrive on any thread; UI work is marshalled to the dispatcher
            // when needed.
            if (Dispatcher.CheckAccess())
                MeldeZa.Wpf.App.RefreshMyPagesAfterAutoSync();
            else
                _ = Dispatcher.InvokeAsync(MeldeZa.Wpf.App.RefreshMyPagesAfterAutoSync);
        }

        /// <summary>
        /// The window title shows whether the app is online.
        /// </summary>
        private void OnAutoSyncConnectivity(bool online)
        {
            void Apply()
            {
                Title = online
                    ? "SyroZa"
                    : Lang.T("M.OfflineTitle", "飘雪盘 · 离线（无网络）");
            }

            if (Dispatcher.CheckAccess()) Apply();
            else _ = Dispatcher.InvokeAsync(Apply);
        }

        /// <summary>
        /// Acts on --transfers, --open-downloads and --offline-wizard; with none of them nothing is
        /// queued.
        /// </summary>
        private void HandleLaunchArgs()
        {
            bool wantTransfers = _pendingLaunchArgs.Contains("--transfers");
            bool wantDownloads = _pendingLaunchArgs.Contains("--open-downloads");
            bool wantOffline = _pendingLaunchArgs.Contains("--offline-wizard");
            if (!wantTransfers && !wantDownloads && !wantOffline) return;
            // Background priority defers the actions until after pending layout and loading work.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    if (wantTransfers) OpenTransferPanel();
                    if (wantOffline) UrlDownload_Click(null, null);
                    if (wantDownloads)
                    {
                        var dir = Cfg.DownloadDir;
                        // With no configured download folder, the Downloads folder under the user
                        // profile is used.
                        if (string.IsNullOrEmpty(dir))
                            dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                        // Explorer is started only for a folder that exists, and the path is
                        // quoted so spaces survive.
                        if (System.IO.Directory.Exists(dir))
                            Process.Start("explorer.exe", "\"" + dir + "\"");
                    }
                }
                catch (Exception syx) { Log.Write("launch args failed: " + syx.Message); }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private async void AutoSyncTimer_Tick(object? s, EventArgs e)
        {
            await AutoSyncTick();
        }
}
