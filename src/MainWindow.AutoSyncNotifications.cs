/*
 * Connects the auto-sync coordinator's events to this window. A flag-guarded pair of methods
 * attaches and detaches the handlers. Each handler moves onto the UI thread before it either
 * refreshes the pages or changes the window title to show online or offline.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace MeldeZa.Wpf;

/// <summary>MainWindow · 自动同步通知</summary>
public partial class MainWindow
    {
        private bool _autoSyncNotifyAttached;

        private void SubscribeAutoSyncAppNotifications()
        {
            // The flag makes repeated subscribe or unsubscribe calls harmless; without it, each
            // extra call would add another handler, so one event would refresh or retitle the
            // window several times.
            if (_autoSyncNotifyAttached) return;
            _autoSyncNotifyAttached = true;

            AutoSyncCoordinator.DataChanged += OnAutoSyncDataChanged;
            AutoSyncCoordinator.Connectivity += OnAutoSyncConnectivity;
        }

        private void UnsubscribeAutoSyncAppNotifications()
        {
            if (!_autoSyncNotifyAttached) return;
            _autoSyncNotifyAttached = false;

            AutoSyncCoordinator.DataChanged -= OnAutoSyncDataChanged;
            AutoSyncCoordinator.Connectivity -= OnAutoSyncConnectivity;
        }

        private void OnAutoSyncDataChanged()
        {
            // When the event arrives on the UI thread the refresh runs inline; otherwise it is
            // queued on the dispatcher and not awaited.
            if (Dispatcher.CheckAccess())
                MeldeZa.Wpf.App.RefreshMyPagesAfterAutoSync();
            else
                _ = Dispatcher.InvokeAsync(MeldeZa.Wpf.App.RefreshMyPagesAfterAutoSync);
        }

        private void OnAutoSyncConnectivity(bool online)
        {
            void Apply()
            {
                Title = online
                    ? Lang.T("App.Title", "飘雪网盘")
                    : Lang.T("M.OfflineTitle", "飘雪盘 · 离线（无网络）");
            }

            if (Dispatcher.CheckAccess()) Apply();
            else _ = Dispatcher.InvokeAsync(Apply);
        }

        private async void AutoSyncTimer_Tick(object? s, EventArgs e)
        {
            await AutoSyncTickAsync();
        }
}
