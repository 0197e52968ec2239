/*
 * Links auto-sync refreshes to the main window: the static App entry finds the current MainWindow,
 * if there is one, and asks it to reload its view, which happens only after _ready is set.
 */
namespace MeldeZa.Wpf
{
    public partial class App
    {
        /// <summary>自动同步发现数据有变（AutoSyncCoordinator.DataChanged）：主窗口重新读取当前列表。须在界面线程调用。</summary>
        public static void RefreshMyPagesAfterAutoSync()
        {
            var mw = Current == null ? null : Current.MainWindow as MainWindow;
            if (mw != null) mw.ReloadAfterAutoSync();
        }
    }

    public partial class MainWindow
    {
        /// <summary>给 App 用的入口：LoadView 是私有的。窗口加载完成前不读。</summary>
        internal void ReloadAfterAutoSync()
        {
            if (_ready) LoadView();
        }
    }
}
