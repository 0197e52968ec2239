/*
 * Fills the about window with the app name, version, build date, runtime, data folder and a report
 * of which external tools were found, and runs an update check. Check_Click uses _checking as a
 * guard, moves the network call to a pool thread, then shows one of three outcomes in UpdateBox.
 * StartUpdateCheck lets callers start the same flow. UpdateBox is shared between the check result
 * and the diagnostics-copied message, and Download_Click reads the URL that a check stored in
 * DownloadButton.Tag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MeldeZa.Wpf
{
    // Simple "about / update" window.
    public partial class AboutDialog : Window
    {
        /// <summary>
        /// Set while a check is in flight, so repeat clicks or an automatic check return early
        /// instead of starting a second request.
        /// </summary>
        private bool _checking;

        public AboutDialog()
        {
            InitializeComponent();
            AppNameText.Text = Lang.T("App.Name", "飘雪网盘");
            VersionText.Text = string.Format(Lang.T("App.VersionLine", "当前版本 {0}"), AppInfo.VersionLine);
            SiteText.Text = "https://pan.example";
            VerValue.Text = "1.0.0.3";
            DateValue.Text = AppInfo.BuildDate;
            RuntimeValue.Text = ".NET " + Environment.Version + "  ·  " + Environment.OSVersion.VersionString;
            ToolsValue.Text = ToolsText();
            // The path shown is the per-user roaming application data folder plus the MeldeZa
            // subfolder.
            DataValue.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeZa");
            Loaded += (s, e) => Title = Lang.T("About.Title", "关于");
        }

        /// <summary>
        /// Probes each of the four external tools and builds one status line. For example, with 7z
        /// and ffmpeg found, the result is "7z / ffmpeg  ·  " followed by the missing label and ":
        /// UnRAR, ffprobe". With none found, the separator is dropped and the line starts with the
        /// missing label.
        /// </summary>
        private static string ToolsText()
        {
            var ok = new List<string>();
            var missing = new List<string>();
            if (Extractor.FindSevenZip() != null) ok.Add("7z"); else missing.Add("7z");
            if (Extractor.FindUnRar() != null) ok.Add("UnRAR"); else missing.Add("UnRAR");
            if (MediaProbe.FindFfprobe() != null) ok.Add("ffprobe"); else missing.Add("ffprobe");
            if (MediaProbe.FindFfmpeg() != null) ok.Add("ffmpeg"); else missing.Add("ffmpeg");
            if (missing.Count == 0) return L("About.AllReady", "全部就绪") + "  ·  " + string.Join(" / ", ok.ToArray());
            return string.Join(" / ", ok.ToArray()) + (ok.Count > 0 ? "  ·  " : "") + L("About.Missing", "未找到") + ": " + string.Join(", ", missing.ToArray());
        }

        private static string L(string key, string fallback) { return Lang.T(key, fallback); }

        /// <summary>
        /// Runs the same path as the check button, so code that opens the dialog can start a check
        /// automatically. An exception raised synchronously is logged rather than passed to the
        /// caller.
        /// </summary>
        public void StartUpdateCheck()
        {
            try { Check_Click(CheckButton, new RoutedEventArgs()); }
            catch (Exception ex) { Log.Write("auto check update failed: " + ex.Message); }
        }

        /// <summary>
        /// Check for updates. The network request runs via Task.Run so it never
        /// blocks the UI thread; button state is restored once it completes.
        /// </summary>
        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            if (_checking) return;
            _checking = true;
            CheckButton.IsEnabled = false;
            CheckButton.Content = Lang.T("About.Checking", "检查中…");
            UpdateBox.Visibility = Visibility.Visible;
            UpdateTitle.Text = Lang.T("About.CheckingTitle", "正在检查更新…");
            UpdateBody.Text = UpdateChecker.LatestUrl;
            DownloadButton.Visibility = Visibility.Collapsed;

            // The check runs on a pool thread. After the await, execution resumes on the UI
            // thread, so the controls below can be touched directly.
            UpdateInfo info = await System.Threading.Tasks.Task.Run(delegate { return UpdateChecker.Check(); });

            // The button is re-enabled before the outcome branches, so every result path leaves it
            // usable.
            _checking = false;
            CheckButton.IsEnabled = true;
            CheckButton.Content = Lang.T("About.Check", "检查更新");

            // Outcomes are tested in order: failure, no update, then new version. The server's
            // error text is shown instead of the generic hint when it is present.
            if (!info.Ok)
            {
                UpdateTitle.Text = Lang.T("About.CheckFailed", "检查失败");
                UpdateBody.Text = string.IsNullOrEmpty(info.Error) ? Lang.T("About.CheckFailedHint", "无法连接更新服务器，请稍后再试") : info.Error;
                return;
            }
            if (!info.HasUpdate)
            {
                UpdateTitle.Text = Lang.T("About.UpToDate", "已是最新版本");
                UpdateBody.Text = Lang.T("About.CurrentIs", "当前版本：") + "1.0.0.3";
                return;
            }
            UpdateTitle.Text = string.Format(Lang.T("About.NewVersion", "发现新版本 {0}"), info.LatestVersion);
            UpdateBody.Text = string.IsNullOrEmpty(info.Notes) ? "" : info.Notes;
            // The download button stays collapsed when the server gives no URL. The URL is kept in
            // Tag for Download_Click.
            if (!string.IsNullOrEmpty(info.DownloadUrl))
            {
                DownloadButton.Visibility = Visibility.Visible;
                DownloadButton.Tag = info.DownloadUrl;
            }
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            // Tag is null until a check has returned a download URL, and in that case nothing
            // happens.
            string url = DownloadButton.Tag as string;
            if (string.IsNullOrEmpty(url)) return;
            try { Process.Start(url); }
            catch (Exception ex) { Log.Write("open download url failed: " + ex.Message); }
        }

        private void Site_Click(object sender, MouseButtonEventArgs e)
        {
            // Any failure to open the browser is ignored silently.
            try { Process.Start("https://pan.example/client"); } catch { }
        }

        // 把版本、环境与工具检查结果整理后复制到剪贴板，方便贴到反馈里
        private void CopyDiag_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw if another process holds the clipboard, so it sits
                // inside the try. The update box is reused to confirm the copy and hides any
                // earlier download button.
                Clipboard.SetText(AppInfo.Diagnostics());
                UpdateBox.Visibility = Visibility.Visible;
                UpdateTitle.Text = Lang.T("About.Copied", "诊断信息已复制");
                UpdateBody.Text = Lang.T("About.CopiedHint", "粘贴到反馈里即可");
                DownloadButton.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) { Log.Write("copy diag failed: " + ex.Message); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
