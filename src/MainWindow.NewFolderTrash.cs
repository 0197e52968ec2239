/*
 * Creates folders and moves selected items into the trash, back out of it, or deletes them
 * permanently. Each handler builds ids from the selection, calls _api on a worker thread with
 * Task.Run, and on success updates the status text and reloads the listing with LoadView. The
 * trash, restore and purge paths also call RefreshQuotaSoon.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace MeldeZa.Wpf;

/// <summary>MainWindow · 新建文件夹 / 删除 / 恢复 / 彻底删除</summary>
public partial class MainWindow
    {
        private async void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            var name = InputDialog.Show(this, Lang.T("Dlg.NewFolder", "新建文件夹"), Lang.T("Dlg.FolderPrompt", "请输入文件夹名称："), Lang.T("Dlg.NewFolderDefault", "新建文件夹"));
            // An empty or null name ends here without any server call.
            if (string.IsNullOrEmpty(name)) return;
            SetStatus(Lang.T("M.Loading", "正在创建..."));
            // The new folder is created under the folder currently shown, _currentFolder.
            var r = await Task.Run(() => _api.CreateFolder(name, _currentFolder, 0));
            if (!r.Success) { SetStatus(Lang.T("E.Create", "创建失败：") + r.Message); MessageBox.Show(r.Message, "创建失败"); return; }
            ShowToast(Lang.T("Msg.FolderCreated", "已新建文件夹"));
            SetStatus(Lang.T("M.Created", "已创建")); LoadView();
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var items = SelectedItems();
            if (items.Count == 0) return;
            // The prompt names the item when only one is selected and shows a count otherwise;
            // both forms say the items go to the recycle bin.
            var msg = items.Count == 1 ? "确认删除「" + items[0].Name + "」？（移入回收站）" : "确认删除选中的 " + items.Count + " 项？（移入回收站）";
            if (MessageBox.Show(msg, "确认", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes) return;
            var delFiles = new List<string>(); var delFolders = new List<string>();
            foreach (var it in items) { if (it.IsDir) delFolders.Add(it.Id); else delFiles.Add(it.Id); }
            SetStatus(Lang.T("M.Deleting", "正在删除 ") + items.Count + " 项...");
            // Unlike restore and purge, delete wraps the call in try/catch, and a failed result is
            // thrown so it reaches the same handler as other errors.
            try
            {
                var r = await Task.Run(() => _api.BulkTrash(delFiles, delFolders));
                if (!r.Success) throw new Exception(r.Message);
                SetStatus(Lang.T("M.DeletedN", "已删除 ") + items.Count + " 项"); LoadView(); RefreshQuotaSoon();
            }
            catch (Exception ex) { SetStatus(Lang.T("E.Delete", "删除失败：") + ex.Message); MessageBox.Show(ex.Message, "删除失败"); }
        }

        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            var items = SelectedItems();
            if (items.Count == 0) return;
            // Restore runs without a confirmation prompt, and on failure it shows the server
            // message but leaves the status text at the in-progress message.
            var files = new List<string>(); var folders = new List<string>();
            foreach (var it in items) { if (it.IsDir) folders.Add(it.Id); else files.Add(it.Id); }
            SetStatus(Lang.T("M.Restoring", "正在恢复 ") + items.Count + " 项...");
            var r = await Task.Run(() => _api.BulkRestore(files, folders));
            if (!r.Success) { MessageBox.Show(r.Message, "恢复失败"); return; }
            SetStatus(string.Format(Lang.T("M.RestoredN", "已恢复 {0} 项"), items.Count)); LoadView(); RefreshQuotaSoon();
        }

        private async void Purge_Click(object sender, RoutedEventArgs e)
        {
            var items = SelectedItems();
            if (items.Count == 0) return;
            var msg = items.Count == 1 ? "彻底删除「" + items[0].Name + "」？此操作不可恢复。" : "彻底删除选中的 " + items.Count + " 项？此操作不可恢复。";
            if (MessageBox.Show(msg, "确认", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes) return;
            var files = new List<string>(); var folders = new List<string>();
            foreach (var it in items) { if (it.IsDir) folders.Add(it.Id); else files.Add(it.Id); }
            SetStatus(Lang.T("M.Deleting", "正在删除 ") + items.Count + " 项...");
            // BulkDelete is the permanent counterpart of the BulkTrash call in Delete_Click, which
            // is why the prompt above warns that the action cannot be undone; on failure the
            // status text is not updated.
            var r = await Task.Run(() => _api.BulkDelete(files, folders));
            if (!r.Success) { MessageBox.Show(r.Message, "删除失败"); return; }
            SetStatus(Lang.T("M.PurgedN", "已彻底删除 ") + items.Count + " 项"); LoadView(); RefreshQuotaSoon();
        }
    }
