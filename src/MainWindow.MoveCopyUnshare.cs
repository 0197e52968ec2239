/*
 * Moves, copies and unshares the items selected in the window. Each action checks input and shows
 * status on the UI thread, calls _api inside Task.Run, and reloads the listing with LoadView on
 * success. Move sends all files and folders in one bulk call. Copy works through the items one at
 * a time, and unshare acts on a single selected share.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace MeldeZa.Wpf;

/// <summary>MainWindow · 文件移动 / 复制 / 共享链接取消</summary>
public partial class MainWindow
    {
        /// <summary>
        /// Returns true only when items were moved; every rejected or failed case shows a message
        /// and returns false.
        /// </summary>
        private async Task<bool> MoveSelectedAsync(List<FileItem> items, string dest)
        {
            if (items == null || items.Count == 0) return false;
            if (string.IsNullOrEmpty(dest)) dest = "0";
            // The same-folder check applies only when a folder is being listed; in other listing
            // types _currentFolder is not compared.
            if (_listingType == "folder" && dest == _currentFolder) { ShowToast(Lang.T("M.MoveSameFolder", "已经在这个文件夹里了")); return false; }
            foreach (var it in items)
                if (it.Id == dest)
                {
                    MessageBox.Show(Lang.T("D.CannotMoveInto", "不能把「") + it.Name + "」移动到它自己里面。", "无法移动");
                    return false;
                }
            // The bulk move takes file ids and folder ids as separate lists, split here by IsDir.
            var mvFiles = new List<string>(); var mvFolders = new List<string>();
            foreach (var it in items) { if (it.IsDir) mvFolders.Add(it.Id); else mvFiles.Add(it.Id); }
            // In demo mode the items are only removed from the local collections and nothing is
            // sent to _api; if that throws, the error is logged and execution continues into the
            // server move below.
            if (_demo)
            {
                try
                {
                    foreach (var it in items) { _view.Remove(it); _all.Remove(it); }
                    ApplyFilter();
                    SetStatus(Lang.T("M.MovedN", "已移动 ") + items.Count + " 项");
                    ShowToast(Lang.T("M.MovedN", "已移动 ") + items.Count + " 项");
                    return true;
                }
                catch (Exception ex) { Log.Write("demo move failed: " + ex.Message); }
            }
            SetStatus(Lang.T("M.Moving", "正在移动 ") + items.Count + " 项...");
            try
            {
                var r = await Task.Run(() => _api.BulkMove(mvFiles, mvFolders, dest));
                // Turning a failed result into an exception sends it through the same catch as an
                // error thrown by the call itself.
                if (!r.Success) throw new Exception(r.Message);
                SetStatus(Lang.T("M.MovedN", "已移动 ") + items.Count + " 项");
                ShowToast(Lang.T("M.MovedN", "已移动 ") + items.Count + " 项");
                LoadView();
                return true;
            }
            catch (Exception ex)
            {
                SetStatus(Lang.T("E.Move", "移动失败：") + ex.Message);
                MessageBox.Show(ex.Message, "移动失败");
                return false;
            }
        }

        private async void Copy_Click(object sender, RoutedEventArgs e)
        {
            var items = SelectedItems();
            if (items.Count == 0) { MessageBox.Show(Lang.T("D.CopyNothing", "请先选中要复制的文件或文件夹")); return; }
            var dlg = new MoveDialog(_api) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            var dest = string.IsNullOrEmpty(dlg.TargetId) ? "0" : dlg.TargetId;
            SetStatus(Lang.T("M.Copying", "正在复制 ") + items.Count + " 个文件...");
            try
            {
                // Items are copied in order on a worker thread; the first failure throws out of
                // the loop, so later items are skipped while earlier copies remain.
                await Task.Run(() =>
                {
                    foreach (var it in items)
                    {
                        if (it.IsDir) CopyFolderTree(it.Id, dest, it.Name, 0);
                        else
                        {
                            var r = _api.CopyFile(it.Id, dest);
                            if (!r.Success) throw new Exception(it.Name + "：" + r.Message);
                        }
                    }
                });
                SetStatus(Lang.T("M.CopiedN", "已复制 ") + items.Count + " 个文件"); ShowToast(Lang.T("M.CopiedN", "已复制 ") + items.Count + " 个文件"); LoadView();
            }
            catch (Exception ex) { SetStatus(Lang.T("E.Copy", "复制失败：") + ex.Message); MessageBox.Show(ex.Message, "复制失败"); }
        }

        private async void ShareCancel_Click(object sender, RoutedEventArgs e)
        {
            // Only the single selected item is used, not the whole multi-selection.
            if (ActiveList.SelectedItem is not FileItem it) return;
            if (MessageBox.Show(Lang.T("D.CancelShare", "取消这个分享链接？取消后链接立即失效。"), "确认", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes) return;
            SetStatus(Lang.T("M.Cancelling", "正在取消") + it.Name);
            var r = await Task.Run(() => _api.ShareDelete(it.Id));
            if (!r.Success) { MessageBox.Show(r.Message, "取消失败"); return; }
            SetStatus(Lang.T("M.ShareCancelledShort", "已取消分享")); ShowToast(Lang.T("Msg.ShareCancelled", Lang.T("M.ShareCancelledShort", "已取消分享"))); LoadView();
        }
    }
