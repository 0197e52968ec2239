/*
 * Dialog that offers a found update and shows its version and notes. Download opens the URL
 * through the shell and closes with DialogResult true, even if opening fails.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace MeldeZa.Wpf
{
    // 启动检查发现新版本时的提示：下载更新（打开下载地址）或稍后
    public partial class UpdatePrompt : Window
    {
        private readonly UpdateInfo _info;

        public UpdatePrompt(UpdateInfo info, Window owner)
        {
            InitializeComponent();
            _info = info;
            Owner = owner;
            TitleText.Text = string.Format(Lang.T("About.NewVersion", "发现新版本 {0}"), info.LatestVersion);
            NotesText.Text = info.Notes ?? "";
            // With no URL the button is disabled, so Download_Click is never reached with an empty
            // address.
            DownloadButton.IsEnabled = !string.IsNullOrEmpty(info.DownloadUrl);
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(_info.DownloadUrl); }
            catch (Exception ex) { Log.Write("open download url failed: " + ex.Message); }
            DialogResult = true;
        }
    }
}
