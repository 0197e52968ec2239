/*
 * Runs startup for a WPF app that allows one instance unless a demo switch is set. A named mutex
 * decides which process is first. A later process signals a named auto-reset event, or searches
 * the other process's windows if that fails, and then exits. The first process starts a background
 * thread that waits on that event and restores the main window on the UI thread. It then installs
 * crash logging and loads theme, language and settings. It shows a login dialog when no stored
 * session exists, and finally the main window, changing the shutdown mode at each stage.
 */
using System;
using System.Windows;

namespace MeldeZa.Wpf
{
    public partial class App : Application
    {
        // 单实例互斥体名
        private const string InstanceMutexName = "Local\\LanvaRa.SingleInstance";
        private const string ActivateEventName = "Local\\LanvaRa.Activate";

        /// <summary>
        /// Held in a static field for the whole process, so the owned mutex stays referenced while
        /// the app runs.
        /// </summary>
        private static System.Threading.Mutex _instanceMutex;
        private static System.Threading.EventWaitHandle _activateEvent;

        // P/Invoke：把已存在实例的主窗口提到前台
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder sb, int max);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        private const int SW_RESTORE = 9;
        private const int SW_SHOW = 5;

        /// <summary>
        /// Fallback when the activation event can't be opened: polls the process list up to 12
        /// times, 200 ms apart, for about 2.4 s of waiting in all. It stops at the first other
        /// process that has a usable window.
        /// </summary>
        private static void ActivateExistingInstance()
        {
            try
            {
                for (int retry = 0; retry < 12; retry++)
                {
                    // Only processes whose executable name matches this string are considered.
                    foreach (var proc in System.Diagnostics.Process.GetProcessesByName("LanvaRa"))
                    {
                        // 跳过自己
                        if (proc.Id == System.Diagnostics.Process.GetCurrentProcess().Id) continue;

                        // 方法1：用 EnumWindows 按 PID 找有标题的窗口
                        IntPtr hwnd = IntPtr.Zero;
                        // The callback returns false to stop enumeration at the first window of
                        // that process with a non-empty title, and true to keep scanning.
                        EnumWindows((h, _l) =>
                        {
                            uint pid;
                            GetWindowThreadProcessId(h, out pid);
                            if ((int)pid != proc.Id) return true;
                            var sb = new System.Text.StringBuilder(256);
                            GetWindowText(h, sb, sb.Capacity);
                            // Untitled windows of the process are skipped, so hidden helper
                            // windows aren't chosen over the real main window.
                            if (sb.Length == 0) return true;
                            hwnd = h;
                            return false;
                        }, IntPtr.Zero);

                        // 方法2：兜底 — Process.MainWindowHandle
                        if (hwnd == IntPtr.Zero) hwnd = proc.MainWindowHandle;
                        if (hwnd == IntPtr.Zero) continue; // 隐藏/冻死的残留实例，跳下一个

                        // 恢复到前台：异步 + SW_RESTORE + SW_SHOW 确保从托盘/最小化弹回来
                        ShowWindowAsync(hwnd, SW_RESTORE);
                        ShowWindow(hwnd, SW_SHOW);
                        SetForegroundWindow(hwnd);
                        Log.Write("activated existing window via EnumWindows: " + hwnd);
                        return;
                    }
                    // The sleep runs only after a full pass found no window, giving a process that
                    // is still starting time to create one.
                    System.Threading.Thread.Sleep(200);
                }
            }
            catch (Exception ex) { Log.Write("activate existing instance failed: " + ex.Message); }
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Demo mode (--demo or PXP_DEMO=1, as MainWindow decides it) skips the single-instance
            // mutex and activation listener, so several demo copies can run side by side.
            bool demo = Array.IndexOf(e.Args, "--demo") >= 0 || Environment.GetEnvironmentVariable("PXP_DEMO") == "1";
            if (!demo)
            {
                bool createdNew;
                // The mutex is requested with initial ownership; createdNew is false when another
                // process already created it under this name.
                _instanceMutex = new System.Threading.Mutex(true, InstanceMutexName, out createdNew);
                if (!createdNew)
                {
                    Log.Write("second instance blocked, signaling existing instance");
                    // 优先用事件信号让已运行实例把主窗口提到前台（最小化到托盘也能找回）
                    bool signaled = false;
                    try
                    {
                        // OpenExisting throws if the first instance holds the mutex but has not
                        // yet created the event, which is created only after the mutex. In that
                        // case signaled stays false and the window search runs instead.
                        using (var evt = System.Threading.EventWaitHandle.OpenExisting(ActivateEventName))
                        {
                            evt.Set();
                            signaled = true;
                        }
                    }
                    catch (Exception ex) { Log.Write("activate signal failed: " + ex.Message); }
                    if (!signaled) ActivateExistingInstance();
                    // Returning right after Shutdown skips the rest of startup, so the blocked
                    // process never loads settings or opens windows.
                    Shutdown();
                    return;
                }
                // 监听第二实例的激活信号，把主窗口恢复
                _activateEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ActivateEventName);
                // IsBackground keeps this endless waiting loop from holding the process open after
                // the main window closes.
                new System.Threading.Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            if (!_activateEvent.WaitOne()) break;
                            // RestoreFromTray touches WPF objects, so it is queued onto the UI
                            // dispatcher. BeginInvoke returns at once, so the thread can go back
                            // to waiting.
                            Dispatcher.BeginInvoke((Action)(() =>
                            {
                                try
                                {
                                    var mw = MainWindow as MainWindow;
                                    if (mw != null) mw.RestoreFromTray();
                                }
                                catch (Exception exx) { Log.Write("restore from tray failed: " + exx.Message); }
                            }));
                        }
                        catch { break; } // Dispatcher 已退出（App 关闭中）
                    }
                }) { IsBackground = true }.Start();
            }
            // Without explicit shutdown, closing the login dialog would be treated as the last
            // window closing and end the app before the main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            InstallCrashHandlers();
            // 把 PanApi 的日志转到 App 的统一日志
            PanApi.LogHook = Log.Write;
            Log.Write("app start");
            ThemeManager.Load();
            Lang.Load();
            Extractor.EnsureToolsDir();
            // 每个 Window 加载完成后应用标题栏配色修饰
            System.Windows.EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, args) => ThemeManager.ApplyWindowChrome(sender as Window)));
            // --dark is applied after ThemeManager.Load, so it overrides the stored theme for this
            // run; the stored theme is left as it was.
            if (Array.IndexOf(e.Args, "--dark") >= 0) ThemeManager.Apply(true, false);
            Cfg.MigrateDefaults();
            Network.ApplyProxy();

            // 记住账号：有会话直接进主窗口
            var sess = SessionStore.Load();
            // Demo mode needs no login: MainWindow makes its demo account when handed no session.
            if (sess == null && !demo)
            {
                var login = new LoginWindow();
                bool? ok = login.ShowDialog();
                // A cancelled login, or a dialog result without a session, ends the app here. This
                // has to be an explicit call because of the explicit shutdown mode.
                if (ok != true || login.Session == null) { Shutdown(); return; }
                sess = login.Session;
            }
            var mainWin = new MainWindow(sess);
            MainWindow = mainWin;
            // 主窗口关闭时退出程序
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWin.Show();
            if (!mainWin.IsVisible)
                throw new InvalidOperationException("主窗口未能显示（App.OnStartup 里的 main.Show() 缺失？）");
        }
    }

    public partial class App
    {
        // 未捕获异常 -> 弹窗 + 写崩溃日志
        private void InstallCrashHandlers()
        {
            // UI-thread exceptions are logged and shown in a message box, then marked handled so
            // the app keeps running instead of terminating. A failure to show the box itself is
            // swallowed.
            DispatcherUnhandledException += (s, args) =>
            {
                Log.Write("UI EXCEPTION: " + args.Exception);
                try
                {
                    System.Windows.MessageBox.Show("程序出错了：\n\n" + args.Exception.Message +
                        "\n\n详细信息已写入日志：\n" + Log.FilePath,
                        "飘雪网盘", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
                args.Handled = true;
            };
            // This handler only logs. It cannot mark the exception handled, so the process still
            // terminates after it runs.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
                Log.Write("FATAL EXCEPTION: " + args.ExceptionObject);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                Log.Write("TASK EXCEPTION: " + args.Exception);
                // Marks the faulted task's exception as observed after logging it.
                args.SetObserved();
            };
        }
    }
}
