/*
 * Turns operating-system network availability changes into two static events: Connectivity fires
 * with the new state on every change, and DataChanged fires only when the network comes back. The
 * system callback is attached once, in the static constructor.
 */
using System;
using System.Net.NetworkInformation;

namespace MeldeZa.Wpf
{
    /// <summary>
    /// 自动同步的通知：网络断开 / 恢复时发 Connectivity；恢复联网时离线期间显示的列表可能已过时，
    /// 再发 DataChanged 让页面重新读取。事件可能在任意线程触发。
    /// </summary>
    internal static class AutoSyncCoordinator
    {
        public static event Action DataChanged;
        public static event Action<bool> Connectivity;

        static AutoSyncCoordinator()
        {
            try { NetworkChange.NetworkAvailabilityChanged += (s, e) => OnNetwork(e.IsAvailable); }
            catch (Exception ex) { Log.Write("network watch failed: " + ex.Message); }
        }

        private static void OnNetwork(bool online)
        {
            // Each event is copied to a local before the null check so a handler removed on
            // another thread cannot cause a null call.
            var c = Connectivity;
            if (c != null) c(online);
            var d = DataChanged;
            if (online && d != null) d();
        }
    }
}
