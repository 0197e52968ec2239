/*
 * Loads the active listing (folder, shares, search, trash or recent) and hands the response to the
 * rendering and paging helpers, then handles the context-menu actions that queue downloads, create
 * share links, rename and move the selected items. Network calls on _api run inside Task.Run. UI
 * changes happen either after an await on the UI thread or through Dispatcher.BeginInvoke. Share
 * names are filled in later by background lookups, with at most four running at a time. Rename and
 * move both end by calling LoadView, so the list shows the server's state afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IOPath = System.IO.Path;

namespace MeldeZa.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Branches on _listingType and wraps the whole load in SetBusy, which the finally block
        /// clears even after an exception. Being async void, it returns to callers at its first
        /// await, so they can't wait for the load to finish.
        /// </summary>
        private async void LoadView()
        {
            SetBusy(true);
            SetStatus(Lang.T("SS.Reading", "正在读取…"));
            try
            {
                ApiResult r;
                if (_listingType == "folder")
                {
                    // Folder mode asks for page 1 with a size of 10000, which fetches the whole
                    // folder in one request. Paging is then done locally by UpdateClientPaging,
                    // unlike search, trash and recent, which page on the server.
                    r = _demo ? Mock(DemoJson("folder", 1, 1000))
                              : await Task.Run(() => _api.Listing("folder", 1, 10000, _currentFolder));
                    // A failed load below the root resets the breadcrumb to the root id "0" and
                    // reloads once. _fallbackTried makes sure a failure at the root itself doesn't
                    // retry forever.
                    if (!r.Success && _path.Count > 1 && !_fallbackTried)
                    {
                        _fallbackTried = true;
                        _path.Clear();
                        _path.Add(new KeyValuePair<string, string>("0", "我的文件"));
                        _currentFolder = "0";
                        LoadView();
                        return;
                    }
                    // On failure the error shows in the status bar and ApplyFilter redraws from
                    // the data already held. An error text mentioning access_token also starts a
                    // new login.
                    if (!r.Success) { SetStatus(ErrorText(r.Message)); ApplyFilter(); if (r.Message.IndexOf("access_token", StringComparison.OrdinalIgnoreCase) >= 0) ReLogin(); return; }
                    // Cleared after a success so that a later failure can fall back to the root
                    // again.
                    _fallbackTried = false;
                    Render(r);
                    _folderSig = Sig(r.Raw);
                    UpdateClientPaging();
                }
                else if (_listingType == "myshare")
                {
                    // MyShare takes no page arguments, so the whole share list is built here,
                    // paging restarts at 1 and runs locally. Shares have no parent, so the Up
                    // button is disabled.
                    r = _demo ? Mock(DemoJson("shared", _page, _pageSize)) : await Task.Run(() => _api.MyShare());
                    if (!r.Success) { SetStatus(ErrorText(r.Message)); ApplyFilter(); return; }
                    _all = BuildShareItems(r);
                    _page = 1;
                    UpdateClientPaging();
                    RenderCrumbs();
                    UpButton.IsEnabled = false;
                    // Returns at once; names are filled in later as the lookups complete.
                    ResolveShareNames(_all);
                    SetStatus(Lang.T("M.MyShares", "我的分享"));
                }
                else
                {
                    // Demo mode uses mock data. Search passes _searchTerm, while trash and recent
                    // pass no folder. All three use _page and _pageSize, and the server's paging
                    // data is applied by UpdatePaging.
                    r = _demo ? Mock(DemoJson(_listingType, _page, _pageSize)) :
                        _listingType == "search" ? await Task.Run(() => _api.Listing("search", _page, _pageSize, null, _searchTerm)) :
                        _listingType == "trash" ? await Task.Run(() => _api.Listing("trash", _page, _pageSize, null)) :
                        await Task.Run(() => _api.Listing("recent", _page, _pageSize, null));
                    if (!r.Success) { SetStatus(ErrorText(r.Message)); ApplyFilter(); if (r.Message.IndexOf("access_token", StringComparison.OrdinalIgnoreCase) >= 0) ReLogin(); return; }
                    // Of these three modes, only recent stores a _folderSig.
                    Render(r); UpdatePaging(r); if (_listingType == "recent") _folderSig = Sig(r.Raw); UpdateTotalCount();
                }
            }
            catch (Exception ex) { SetStatus(Lang.T("E.Read", "读取异常：") + ex.Message); }
            finally { SetBusy(false); }
        }

        // ================= 后台解析分享项的真实文件名 =================
        private void ResolveShareNames(List<FileItem> list)
        {
            // Demo items are never looked up on the server.
            if (_demo) return;
            const int kConcurrency = 4;
            var targets = new List<FileItem>();
            // Only items that are marked as shared folders or carry a file or folder id are queued
            // for lookup.
            foreach (var it in list)
                if (it.ShareIsDir || !string.IsNullOrEmpty(it.ShareFileId) || !string.IsNullOrEmpty(it.ShareFolderId)) targets.Add(it);
            if (targets.Count == 0) return;
            // The outer task keeps the blocking semaphore waits off the UI thread, so this method
            // returns before any lookup runs.
            Task.Run(() =>
            {
                // Limits concurrency to four. With ten targets, the fifth Wait blocks until one of
                // the first four inner tasks releases the semaphore in its finally block, which
                // also runs when a lookup throws.
                var sem = new SemaphoreSlim(kConcurrency);
                foreach (var it in targets)
                {
                    sem.Wait();
                    Task.Run(() =>
                    {
                        try
                        {
                            // A file id takes precedence over a folder id. An item with neither id
                            // keeps its current name.
                            if (!string.IsNullOrEmpty(it.ShareFileId))
                            {
                                ApiResult r = _api.FileInfo(it.ShareFileId);
                                if (r.Success && r.Data != null)
                                {
                                    string nm = PanApi.Str(r.Data, "filename");
                                    // A missing or unparsable size leaves sz at 0, which is shown
                                    // as a dash.
                                    long sz; long.TryParse(PanApi.Str(r.Data, "fileSize"), out sz);
                                    // FileItem fields are changed on the UI thread. An empty name
                                    // from the server keeps the existing one.
                                    Dispatcher.BeginInvoke((Action)(() => { it.Name = string.IsNullOrEmpty(nm) ? it.Name : nm; it.SizeText = sz > 0 ? Human(sz) : "—"; }));
                                }
                                else MarkShareUnresolved(it);
                            }
                            else if (!string.IsNullOrEmpty(it.ShareFolderId))
                            {
                                ApiResult r = _api.FolderInfo(it.ShareFolderId);
                                if (r.Success && r.Data != null)
                                {
                                    string nm = PanApi.Str(r.Data, "folderName");
                                    Dispatcher.BeginInvoke((Action)(() => { it.Name = string.IsNullOrEmpty(nm) ? it.Name : nm; }));
                                }
                                else MarkShareUnresolved(it);
                            }
                        }
                        catch (Exception ex) { Log.Write("share name resolve failed: " + ex.Message); }
                        finally { sem.Release(); }
                    });
                }
            });
        }

        // A share whose item can't be looked up says so in its name, pointing to the share page.
        private void MarkShareUnresolved(FileItem it)
        {
            // Replaces the whole name with the localized failure text followed by the hint.
            Dispatcher.BeginInvoke((Action)(() => { it.Name = Lang.T("Share.Fail", "（解析失败）") + Lang.T("Share.ResolveHint", "，前往分享页查看"); }));
        }

        // ================= 分享 / 重命名 / 移动 =================
        private async void MenuDownloadFolder_Click(object sender, RoutedEventArgs e)
        {
            // Takes a mixed selection. If it holds no folders, the work is handed to the plain
            // download handler.
            var items = SelectedItems();
            if (items.Count == 0) return;
            var folders = items.FindAll(f => f.IsDir);
            var files = items.FindAll(f => !f.IsDir);
            if (folders.Count == 0) { MenuDownload_Click(null, null); return; }
            string target;
            // Uses the configured default folder when there is one. Otherwise an OpenFileDialog
            // acts as a folder picker: with name and existence checks off, the user can accept the
            // placeholder file name, and only its directory part is used and remembered.
            if (HasDefaultDir()) target = Cfg.DownloadDir;
            else
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { ValidateNames = false, CheckFileExists = false, CheckPathExists = true, FileName = "下载到选中文件夹" };
                if (dlg.ShowDialog() != true) return;
                target = IOPath.GetDirectoryName(dlg.FileName);
                if (string.IsNullOrEmpty(target) || !Directory.Exists(target)) return;
                Cfg.RememberDownloadDir(target);
            }
            // Each item gets a local path of the chosen folder plus its SafeName, and folders are
            // queued with AddFolderDownload.
            foreach (FileItem folder in folders) _transfers.AddFolderDownload(folder.Id, folder.Name, IOPath.Combine(target, SafeName(folder.Name)));
            foreach (FileItem file in files) _transfers.AddDownload(file.Id, file.Name, IOPath.Combine(target, SafeName(file.Name)));
            OpenTransferPanel();
            SetStatus(Lang.T("M.QueuedFolder", "已加入下载队列：文件夹 ") + folders.Count + " 个、文件 " + files.Count + " 个");
        }

        private async void MenuDownloadSelectedFolder_Click(object sender, RoutedEventArgs e)
        {
            // Works on the single focused item rather than the whole selection.
            FileItem folder = ActiveList.SelectedItem as FileItem;
            if (folder == null || !folder.IsDir) { MessageBox.Show(Lang.T("Msg.SelectFolder", "请选中一个文件夹")); return; }
            string target;
            if (HasDefaultDir()) target = Cfg.DownloadDir;
            else
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { ValidateNames = false, CheckFileExists = false, CheckPathExists = true, FileName = "选择此文件夹" };
                if (dlg.ShowDialog() != true) return;
                target = IOPath.GetDirectoryName(dlg.FileName);
                if (string.IsNullOrEmpty(target) || !Directory.Exists(target)) return;
                Cfg.RememberDownloadDir(target);
            }
            string local = IOPath.Combine(target, SafeName(folder.Name));
            _transfers.AddFolderDownload(folder.Id, folder.Name, local);
            OpenTransferPanel();
            SetStatus(Lang.T("M.QueuedDownload", "已加入下载队列：") + folder.Name + "（文件夹）");
        }

        private async void MenuShare_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelectedItems();
            if (sel.Count == 0) { MessageBox.Show(Lang.T("Msg.SelectOne", "请先选中一项")); return; }
            var files = new List<string>();
            var folders = new List<string>();
            // Ids are split by kind because ShareItems takes separate file and folder lists.
            foreach (var f in sel) { if (f.IsDir) folders.Add(f.Id); else files.Add(f.Id); }
            SetStatus(Lang.T("M.Sharing", "正在生成分享链接..."));
            ApiResult r = await Task.Run(() => _api.ShareItems(files, folders));
            if (!r.Success) { SetStatus(Lang.T("E.Share", "分享失败：") + r.Message); MessageBox.Show(r.Message, "分享失败"); return; }
            // If the response has no sharing_url, the raw response is shown instead.
            string url = r.Data == null ? "" : PanApi.Str(r.Data, "sharing_url");
            if (string.IsNullOrEmpty(url)) { MessageBox.Show(r.Raw, "分享结果"); return; }
            // Clipboard.SetText can throw when another process holds the clipboard. The link is
            // still shown in the dialog below.
            try { Clipboard.SetText(url); } catch { }
            SetStatus(Lang.T("M.LinkCopiedShort", "分享链接已复制"));
            ShowToast(Lang.T("M.LinkCopiedShort", "分享链接已复制"));
            MessageBox.Show(Lang.T("D.LinkCopiedBody", "分享链接已复制到剪贴板：") + "\r\n\r\n" + url, Lang.T("D.ShareOk", "分享成功"));
        }

        private async void MenuRename_Click(object sender, RoutedEventArgs e)
        {
            var item = ActiveList.SelectedItem as FileItem;
            if (item == null) { MessageBox.Show(Lang.T("Msg.SelectOne", "请先选中一项")); return; }
            string name = InputDialog.Show(this, "重命名", "新名称：", item.Name);
            // An empty result or an unchanged name ends without any server call.
            if (string.IsNullOrEmpty(name) || name == item.Name) return;
            SetStatus(Lang.T("M.Renaming", "正在重命名..."));
            // Folders and files are renamed through different API calls.
            ApiResult r = await Task.Run(() => item.IsDir ? _api.RenameFolder(item.Id, name) : _api.RenameFile(item.Id, name));
            if (!r.Success) { SetStatus(Lang.T("E.Rename", "重命名失败：") + r.Message); MessageBox.Show(r.Message, "重命名失败"); return; }
            ShowToast(Lang.T("D.RenameDone", "重命名成功"));
            SetStatus(Lang.T("M.Renamed", "已重命名"));
            LoadView();
        }

        private async void MenuMove_Click(object sender, RoutedEventArgs e)
        {
            // The copy menu item shares this handler; a copy goes through Copy_Click.
            if (sender == MenuCopy) { Copy_Click(sender, e); return; }
            var sel = SelectedItems();
            if (sel.Count == 0) { MessageBox.Show(Lang.T("D.MoveNothing", "请先选中要移动的项目")); return; }
            var dlg = new MoveDialog(_api) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // An empty target id from the dialog means the root, "0".
            string targetId = string.IsNullOrEmpty(dlg.TargetId) ? "0" : dlg.TargetId;
            await MoveItemsTo(sel, targetId);
        }

        /// <summary>
        /// Returns true when every item was moved or its name conflict was resolved, and false when
        /// the move call failed or a conflict stayed unresolved.
        /// </summary>
        private async Task<bool> MoveItemsTo(List<FileItem> items, string dest)
        {
            var mvFiles = new List<string>();
            var mvFolders = new List<string>();
            foreach (var f in items) { if (f.IsDir) mvFolders.Add(f.Id); else mvFiles.Add(f.Id); }
            ApiResult r = await Task.Run(() => _api.BulkMove(mvFiles, mvFolders, dest));
            if (!r.Success) { MessageBox.Show(r.Message, Lang.T("E.Move", "移动失败")); return false; }
            // Items the target already holds a same-named item for stay where they are; the user
            // chooses to skip or overwrite them.
            var clash = PanApi.List(r.Data, "conflicts");
            // Conflicts are matched against the moved items by Id. A response with no conflicts
            // list leaves nothing pending.
            var pending = clash == null ? new List<FileItem>() : items.FindAll(f => clash.Contains(f.Id));
            // ResolveMoveConflicts runs only when there are pending items. The view reloads either
            // way, but the toast appears only when everything is resolved.
            bool resolved = pending.Count == 0 || await ResolveMoveConflicts(pending, dest);
            LoadView();
            if (resolved) ShowToast(Lang.T("D.MoveDone", "已移动"));
            return resolved;
        }
    }
}
