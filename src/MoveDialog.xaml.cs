/*
 * Folder picker dialog that browses a folder tree through the API. _path is a stack of (id, name)
 * pairs from the root "0" down to the current folder. LoadFolder pushes onto it and lists
 * subfolders off the UI thread. Up_Click pops back one level, and the OK button returns either the
 * selected subfolder or the current folder in TargetId.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MeldeZa.Wpf
{
    public class MoveFolderItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public partial class MoveDialog : Window
    {
        private readonly PanApi _api;
        private readonly List<KeyValuePair<string, string>> _path = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Tracks the current folder after each load. Ok_Click sets its final value before closing
        /// with a true result.
        /// </summary>
        public string TargetId = "0";

        public MoveDialog(PanApi api)
        {
            InitializeComponent();
            _api = api;
            FolderList.MouseDoubleClick += (s, e) => EnterSelected();
            FolderList.SelectionChanged += (s, e) => UpdateTargetHint();
            FolderList.KeyDown += (s, e) => { if (e.Key == Key.Return) { EnterSelected(); e.Handled = true; } };
            Loaded += (s, e) => LoadFolder("0", "根目录");
        }

        /// <summary>
        /// The folder is pushed before its listing is fetched, so the path and TargetId move to it
        /// even if the request fails.
        /// </summary>
        private async void LoadFolder(string id, string name)
        {
            // 当前目录入栈
            _path.Add(new KeyValuePair<string, string>(id, name));
            TargetId = id;

            Busy.Visibility = Visibility.Visible;
            FolderList.ItemsSource = null;
            EmptyTip.Visibility = Visibility.Collapsed;
            try
            {
                ApiResult res = null;
                // The request runs on a worker thread. Any exception, including one from reading
                // the result, is caught below and shows the empty tip.
                await System.Threading.Tasks.Task.Run(() => res = _api.FolderListing(id));
                var items = new List<MoveFolderItem>();
                if (res.Success && res.Data != null)
                {
                    var folders = PanApi.List(res.Data, "folders");
                    if (folders != null)
                    foreach (var f in folders)
                    {
                        var d = f as Dictionary<string, object>;
                        if (d == null || PanApi.Str(d, "status") == "trash") continue; // 回收站里的不能当目标
                        items.Add(new MoveFolderItem { Id = PanApi.Str(d, "id"), Name = PanApi.Str(d, "folderName") });
                    }
                }
                FolderList.ItemsSource = items;
                EmptyTip.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { EmptyTip.Visibility = Visibility.Visible; }
            finally
            {
                Busy.Visibility = Visibility.Collapsed;
                // Up is enabled only below the root, that is, when the stack holds more than one
                // entry.
                UpButton.IsEnabled = _path.Count > 1;
                UpdateTargetHint();
            }
        }

        /// <summary>
        /// Joins the stacked names with a separator, so root, then A, then B reads as the three
        /// names in that order.
        /// </summary>
        private string BuildPath()
        {
            var ps = new System.Text.StringBuilder();
            for (int i = 0; i < _path.Count; i++)
            {
                if (i > 0) ps.Append("  ›  ");
                ps.Append(_path[i].Value);
            }
            return ps.ToString();
        }

        private void EnterSelected()
        {
            var it = FolderList.SelectedItem as MoveFolderItem;
            if (it == null) return;
            LoadFolder(it.Id, it.Name);
        }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
            if (_path.Count <= 1) return;
            // Two entries are popped because LoadFolder pushes its target again. With [root, A,
            // B], B and A are removed, leaving [root], and loading A restores [root, A].
            _path.RemoveAt(_path.Count - 1);
            var prev = _path[_path.Count - 1];
            _path.RemoveAt(_path.Count - 1);   // 出栈后 load 会再入栈
            LoadFolder(prev.Key, prev.Value);
        }

        private void UpdateTargetHint()
        {
            var it = FolderList.SelectedItem as MoveFolderItem;
            TargetText.Text = it != null ? "目标：" + BuildPath() + "  ›  " + it.Name : "目标：" + BuildPath();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var it = FolderList.SelectedItem as MoveFolderItem;
            // A selected subfolder wins. With nothing selected, the target is the folder currently
            // shown, the top of the stack.
            TargetId = it != null ? it.Id : _path[_path.Count - 1].Key;
            DialogResult = true;
        }
    }
}
