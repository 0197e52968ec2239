// MeldeZa(圈盘) — Windows WPF 桌面客户端
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace MeldeZa.Wpf
{
    // ============================ 主窗口 ============================
    public partial class MainWindow : Window
    {
        // ======================== 查看 ========================

        private void RenderShares(ApiResult r)
        {
            // The share list replaces the whole unfiltered set in _all, and ApplyFilter then
            // derives the visible page from it. Up is disabled because the share view has no
            // parent level to return to.
            _all = BuildShareItems(r);
            ApplyFilter();
            RenderCrumbs();
            UpButton.IsEnabled = false;
        }

        /// <summary>
        /// Turns a listing response into FileItems, adding every folder before any file, so the
        /// list keeps folders first unless a sort key reorders it. Entries that are not
        /// dictionaries are skipped, and either array may be absent.
        /// </summary>
        private void Render(ApiResult r)
        {
            var items = new List<FileItem>();
            var data = r.Data;
            var folders = data != null ? PanApi.List(data, "folders") : null;
            var files = data != null ? PanApi.List(data, "files") : null;
            if (folders != null)
            {
                foreach (var o in folders)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    // Items marked with status "trash" are hidden in every listing except the
                    // trash view, so a normal folder listing never shows deleted entries.
                    if (PanApi.Str(d, "status") == "trash" && _listingType != "trash") continue;
                    long dl;
                    // TryParse leaves dl at 0 when the field is missing or not a number.
                    long.TryParse(PanApi.Str(d, "total_downloads"), out dl);
                    // The first non-empty value of the four date keys is both displayed and parsed
                    // into Time, so sorting by time matches the shown column. An empty result
                    // shows as "—".
                    var timeText = FirstNonEmptyDate(d, "date_added", "dateAdded", "date_updated", "dateUpdated");
                    items.Add(new FileItem
                    {
                        Id = PanApi.Str(d, "id"),
                        Name = PanApi.Str(d, "folderName"),
                        IsDir = true,
                        SizeText = "—",
                        ModifiedText = timeText.Length > 0 ? timeText : "—",
                        TypeText = Lang.T("Type.Folder", "文件夹"),
                        Size = 0,
                        Time = ParseTime(timeText),
                        IconText = "D",
                        FolderMain = FolderIcons.Main(FolderIcons.Style),
                        FolderFlap = FolderIcons.Flap(FolderIcons.Style),
                        FolderFill1 = FolderIcons.Fill1(FolderIcons.Style),
                        FolderFill2 = FolderIcons.Fill2(FolderIcons.Style),
                        ParentFolderId = PanApi.Str(d, "parentId"),
                        Downloads = dl,
                        IconBrush = FolderBrush
                    });
                }
            }
            if (files != null)
            {
                foreach (var o in files)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    if (PanApi.Str(d, "status") == "trash" && _listingType != "trash") continue;
                    long size, dls;
                    long.TryParse(PanApi.Str(d, "fileSize"), out size);
                    long.TryParse(PanApi.Str(d, "downloads"), out dls);
                    // The extension is lower-cased once so that TypeLabel, KindLetter, KindBrush
                    // and IsImageExt all see the same case. A null extension becomes an empty
                    // string.
                    string ext = (PanApi.Str(d, "extension") ?? "").ToLowerInvariant();
                    // The displayed time falls back across five keys, and Time below is parsed
                    // from the same text, so sorting by time agrees with the shown column.
                    var fileTime = FirstNonEmptyDate(d, "date_added", "uploadedDate", "uploaded_date", "dateAdded", "date_updated");
                    var fi = new FileItem
                    {
                        Id = PanApi.Str(d, "id"),
                        Name = PanApi.Str(d, "filename"),
                        IsDir = false,
                        SizeText = Human(size),
                        ModifiedText = fileTime.Length > 0 ? fileTime : "—",
                        TypeText = TypeLabel(ext),
                        Size = size,
                        Time = ParseTime(fileTime),
                        Downloads = dls,
                        IconText = KindLetter(ext),
                        IconBrush = KindBrush(ext),
                        IsImage = IsImageExt(ext),
                        ParentFolderId = PanApi.Str(d, "folderId"),
                        Ext = ext,
                    };
                    items.Add(fi);
                    // Thumbnails are only queued when the grid view is active at render time.
                    if (_gridView) EnqueueThumb(fi);
                }
            }
            // _all keeps the full response, and ApplyFilter rebuilds _view from it, so typing in
            // the search box can refilter without a new request.
            _all = items;
            ApplyFilter();
            RenderCrumbs();
            // _path holds the root as its first entry, so a Count above 1 means there is a parent
            // to go up to. For example, root then Docs gives Count 2. In the search listing Up is
            // enabled because it leaves the search.
            UpButton.IsEnabled = _listingType == "search" ||
                (_listingType == "folder" && _path.Count > 1);
        }

        /// <summary>将分享列表解析成列表项。</summary>
        private List<FileItem> BuildShareItems(ApiResult r)
        {
            // Builds one item per share record. Records that are not dictionaries are skipped, and
            // a missing "shares" array yields an empty list.
            var items = new List<FileItem>();
            var shares = r.Data != null ? PanApi.List(r.Data, "shares") : null;
            if (shares == null) return items;
            foreach (var o in shares)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                string sid = PanApi.Str(d, "share_id");
                string url = PanApi.Str(d, "sharing_url");
                string fid = "";
                string fldid = "";
                var ff = PanApi.List(d, "file_ids");
                // Only the first file id and the first folder id are kept. Convert.ToString copes
                // with ids that arrive as numbers rather than strings.
                if (ff != null && ff.Count > 0) fid = Convert.ToString(ff[0]);
                var fl = PanApi.List(d, "folder_ids");
                if (fl != null && fl.Count > 0) fldid = Convert.ToString(fl[0]);
                // The display name is built from the share id, because no name field is read from
                // the record.
                string nm = "分享 " + sid;
                // A share counts as a folder when it has a folder id. sz is never filled from the
                // record, so SizeText always takes the "—" branch.
                long sz = 0; bool dirFlag = !string.IsNullOrEmpty(fldid);
                items.Add(new FileItem
                {
                    Id = sid,
                    Name = nm, ShareUrl = url, ShareFileId = fid, ShareFolderId = fldid,
                    IsDir = dirFlag,
                    SizeText = sz > 0 ? Human(sz) : "—",
                    ModifiedText = PanApi.Str(d, "date_created"),
                    TypeText = PanApi.Str(d, "has_password") == "true" ? "分享（有密码）" : "分享链接",
                    IconText = dirFlag ? "D" : "S",
                    IconBrush = dirFlag ? FolderBrush : AudioBrush,
                    Size = sz, Time = ParseTime(PanApi.Str(d, "date_created"))
                });
            }
            return items;
        }

        /// <summary>
        /// Applies the paging block returned with the server-paged listings. Missing paging data
        /// leaves a single page.
        /// </summary>
        private void UpdatePaging(ApiResult r)
        {
            var data = r.Data;
            Dictionary<string, object> p = data != null ? PanApi.Dict(data, "paging") : null;
            // int.TryParse sets its output to 0 when it fails, so a missing total_pages gives tot
            // 0. The Math.Max calls below lift that back to 1.
            int tot = 1, cur = 1;
            if (p != null)
            {
                int.TryParse(PanApi.Str(p, "total_pages"), out tot);
                int.TryParse(PanApi.Str(p, "current_page"), out cur);
            }
            // Both values are clamped to at least 1. For example, total_pages "0" with
            // current_page "1" shows "1 / 1" and hides the pager.
            _totalPages = Math.Max(1, tot);
            _page = Math.Max(1, cur);
            SetPagingVisible(_totalPages > 1);
            PageSizeBox.Visibility = System.Windows.Visibility.Visible;
            // The empty-trash button is shown only in the trash listing.
            EmptyTrashButton.Visibility = _listingType == "trash" ? Visibility.Visible : Visibility.Collapsed;
            PageText.Text = _page + " / " + _totalPages;
            PrevPageButton.IsEnabled = _page > 1;
            NextPageButton.IsEnabled = _page < _totalPages;
        }

        /// <summary>统一控制分页按钮的显示：只有一页时无意义。</summary>
        private void SetPagingVisible(bool visible)
        {
            // Each element is null-checked, so a call made before these named elements are
            // assigned changes nothing instead of throwing.
            var st = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (PrevPageButton != null) PrevPageButton.Visibility = st;
            if (NextPageButton != null) NextPageButton.Visibility = st;
            if (PageText != null) PageText.Visibility = st;
            if (PagerGroup != null) PagerGroup.Visibility = st;
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            // The page is only moved within 1 to _totalPages, so extra clicks at either end do
            // nothing.
            if (_page <= 1) return;
            _page--;
            GoPage();
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_page >= _totalPages) return;
            _page++;
            GoPage();
        }

        private void GoPage()
        {
            // Folder and my-share listings already hold every item in _all and page locally. Every
            // other listing asks the server for the new page through LoadView.
            bool clientPaged = _listingType == "folder" || _listingType == "myshare";
            if (clientPaged) UpdateClientPaging();
            else LoadView();
        }

        private void ApplyFilter()
        {
            // In the search listing the box text is not applied as a local filter, so every
            // returned item is kept. Elsewhere the match is a case-insensitive substring of the
            // name.
            string q = _listingType == "search" ? "" : (Search.Text ?? "").Trim().ToLowerInvariant();
            var list = new List<FileItem>();
            foreach (var f in _all)
                if (q.Length == 0 || f.Name.ToLowerInvariant().Contains(q)) list.Add(f);
            // _filteredCount counts all matches before paging. Both the page count and the total
            // label use it.
            _filteredCount = list.Count;
            // Without a sort key the response order stays, with folders ahead of files as Render
            // added them.
            if (_sortKey.Length > 0)
                list.Sort(CompareItems);
            // For server-paged listings start 0 and count int.MaxValue copy the whole filtered
            // list, because the server already sent a single page.
            int start = 0, count = int.MaxValue;
            bool clientPaged = _listingType == "folder" || _listingType == "myshare";
            if (clientPaged)
            {
                // Example: 45 matches with _pageSize 20 gives 3 pages. A stale _page of 5 is
                // clamped to 3, so items 40 to 44 are shown. Zero matches still gives 1 page.
                int pages = Math.Max(1, (int)Math.Ceiling(_filteredCount / (double)_pageSize));
                if (_page > pages) _page = pages;
                start = (_page - 1) * _pageSize;
                count = _pageSize;
            }
            // _view is cleared and refilled in place, not replaced, so whatever holds this
            // collection keeps seeing the same instance.
            _view.Clear();
            for (int i = start; i < list.Count && i < start + count; i++)
                _view.Add(list[i]);
            // Both the empty-state panel and the total label read the freshly rebuilt _view and
            // _filteredCount, so they must run after the copy.
            UpdateEmptyState();
            UpdateTotalCount();
        }

        /// <summary>客户端分页：用于已全量拉取的视图（文件夹 / 分享）。</summary>
        private void UpdateClientPaging()
        {
            // ApplyFilter runs first, because the page total below depends on the _filteredCount
            // it sets. It has already clamped _page to the upper bound, and the lower clamp here
            // covers a page below 1.
            ApplyFilter();
            _totalPages = Math.Max(1, (int)Math.Ceiling(_filteredCount / (double)_pageSize));
            if (_page > _totalPages) _page = _totalPages;
            if (_page < 1) _page = 1;
            SetPagingVisible(_totalPages > 1);
            // The empty-trash button is hidden because client-paged listings are never the trash
            // view.
            EmptyTrashButton.Visibility = Visibility.Collapsed;
            PageText.Text = _page + " / " + _totalPages;
            PrevPageButton.IsEnabled = _page > 1;
            NextPageButton.IsEnabled = _page < _totalPages;
        }

        private void UpdateTotalCount()
        {
            // Returns early while the text element or the view collection is still null. A count
            // of zero leaves the label blank rather than showing "0".
            if (TotalCountText == null || _view == null) return;
            int n = _filteredCount;
            TotalCountText.Text = n > 0 ? string.Format(Lang.T("SS.Items", "共 {0} 项"), n) : "";
        }

        // ======================== 空状态 & 忙碌遮罩 ========================
        private void UpdateEmptyState()
        {
            // The raw search-box text is used even in the search listing, so an empty result there
            // is reported as no matches for that text.
            string q = (Search.Text ?? "").Trim();
            // The empty panel only appears when the current page has no items. Typed text selects
            // the no-match message with a clear-search action; otherwise the message and action
            // depend on the listing type.
            bool shown = _view.Count == 0;
            if (shown && q.Length > 0)
            {
                EmptyState.Visibility = Visibility.Visible;
                EmptyText.Text = "没有匹配「" + q + "」的文件";
                EmptyAction.Content = "清空搜索";
            }
            else if (shown)
            {
                EmptyState.Visibility = Visibility.Visible;
                EmptyText.Text = _listingType == "trash" ? "回收站是空的"
                    : _listingType == "folder" ? "这里还没有文件" : "暂无内容";
                // Only the folder listing offers upload as its empty action. Every other listing
                // offers refresh.
                EmptyAction.Content = _listingType == "folder" ? "上传一个文件" : "刷新";
            }
            else
            {
                EmptyState.Visibility = Visibility.Collapsed;
            }
        }

        private void EmptyAction_Click(object sender, RoutedEventArgs e)
        {
            // The action is chosen by the button's label as set in UpdateEmptyState. Any label
            // other than the clear-search and refresh texts falls through to the upload dialog.
            string a = EmptyAction.Content as string;
            if (a == "清空搜索") { Search.Text = ""; }
            else if (a == "刷新") { LoadView(); }
            else Upload_Click(null, null);
        }

        private string BuildPath()
        {
            // Joins the display names held in _path with a separator. For example, a root entry
            // followed by Docs gives "root  ›  Docs".
            var sb = new StringBuilder();
            for (int i = 0; i < _path.Count; i++)
            {
                if (i > 0) sb.Append("  ›  ");
                sb.Append(_path[i].Value);
            }
            return sb.ToString();
        }

        private void SetBusy(bool on) { Busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed; }


        private void OpenSelected()
        {
            // Opens whichever item is selected in the active list. Nothing happens when there is
            // no selection.
            var f = ActiveList.SelectedItem as FileItem;
            if (f != null) OpenItem(f);
        }

        private void OpenItem(FileItem item)
        {
            if (item == null) return;
            // Items are never opened from the trash listing.
            if (_listingType == "trash") return;
            // A second open within 450 ms of the last accepted one is dropped and logged. For
            // example, with a guard set at t=0, an open at t=300 ms is ignored and one at t=500 ms
            // goes through.
            if (DateTime.Now < _openGuardUntil)
            {
                Log.Write("rapid open ignored: " + item.Name);
                return;
            }
            _openGuardUntil = DateTime.Now.AddMilliseconds(450);
            // Folders are only entered in the folder listing. In other listings a folder matches
            // none of the branches below, so nothing happens.
            if (item.IsDir && _listingType == "folder")
            {
                // The new level is pushed onto _path and made current before LoadView. The search
                // text is cleared so a leftover local filter cannot hide the new folder's
                // contents.
                _path.Add(new KeyValuePair<string, string>(item.Id, item.Name));
                _currentFolder = item.Id;
                Search.Text = "";
                LoadView();
            }
            else if (!item.IsDir && IsPdfFile(item))
            {
                // The order of checks is PDF, then text preview, then image, then plain download.
                // A viewer that throws while opening falls back to a download.
                if (!TryOpenPdf(item)) Download(item);
            }
            else if (!item.IsDir && IsTextPreview(item))
            {
                if (!TryOpenText(item)) Download(item);
            }
            else if (!item.IsDir && item.IsImage)
            {
                ViewImage(item);
            }
            else if (!item.IsDir)
            {
                Download(item);
            }
        }

        /// <summary>
        /// A leading dot is trimmed, so ".pdf" and "pdf" both match, in any letter case.
        /// </summary>
        private static bool IsPdfFile(FileItem it) =>
            string.Equals((it.Ext ?? "").TrimStart('.'), "pdf", StringComparison.OrdinalIgnoreCase);

        private static bool IsTextPreview(FileItem it) => TextViewerDialog.CanPreview(it.Ext);

        private bool TryOpenPdf(FileItem item)
        {
            try
            {
                // In demo mode the viewer receives a null API object instead of _api.
                var v = new PdfViewerDialog(_demo ? null : _api, item, null) { Owner = this };
                v.ShowDialog();
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("pdf viewer unavailable: " + ex.Message);
                ShowToast(Lang.T("Pdf.UnsupportedShort", "当前系统不支持 PDF 预览，已改为下载"));
                return false;
            }
        }

        private bool TryOpenText(FileItem item)
        {
            try
            {
                var v = new TextViewerDialog(_demo ? null : _api, item, null) { Owner = this };
                v.ShowDialog();
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("text viewer unavailable: " + ex.Message);
                ShowToast(Lang.T("TextView.UnsupportedShort", "无法预览该文本，已改为下载"));
                return false;
            }
        }

        private void ViewImage(FileItem item)
        {
            try
            {
                // 传入的是当前排序后的视图快照，上下张按视图原顺序切换
                var imgs = new List<FileItem>();
                // start is the position within the image-only list, not within _view. For example,
                // with _view = [folder, a.jpg, notes.txt, b.png], opening b.png gives imgs [a.jpg,
                // b.png] and start 1. If the item is not found, start stays 0.
                int start = 0;
                foreach (var f in _view)
                {
                    if (f.IsDir || !f.IsImage) continue;
                    if (f.Id == item.Id) start = imgs.Count;
                    imgs.Add(f);
                }
                // With no image in the current view the file is downloaded instead. Any viewer
                // failure also ends in a download.
                if (imgs.Count == 0) { Download(item); return; }
                var v = new ImageViewerDialog(_demo ? null : _api, imgs, start) { Owner = this };
                v.ShowDialog();
            }
            catch (Exception ex)
            {
                Log.Write("image viewer failed: " + ex.Message);
                Download(item);
            }
        }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
            // In the search listing Up leaves the search instead of changing folder.
            if (_listingType == "search")
            {
                ExitSearch();
                return;
            }
            // The root entry is never popped.
            if (_path.Count <= 1) return;
            // After the last level is popped, the new last entry becomes the current folder. The
            // search text is cleared before reloading.
            _path.RemoveAt(_path.Count - 1);
            _currentFolder = _path[_path.Count - 1].Key;
            Search.Text = "";
            LoadView();
        }

        private void Downloads_Click(object sender, RoutedEventArgs e)
        { ToggleTransferPanel(); }


        private void Upload_Click(object sender, RoutedEventArgs e)
        {
            // The chosen files are uploaded into _currentFolder.
            var d = new OpenFileDialog { Multiselect = true, Title = "选择要上传的文件" };
            if (d.ShowDialog() != true) return;
            UploadFiles(d.FileNames);
        }

        private void UploadFiles(string[] all)
        {
            UploadPaths(all, _currentFolder);
        }

        /// <summary>
        /// Picks a folder with a file dialog. Turning off the name and existence checks lets the
        /// preset file name be accepted as is, and the directory part of the returned path is used
        /// as the folder.
        /// </summary>
        private void UploadFolder_Click(object sender, RoutedEventArgs e)
        {
            // 用文件对话框选取文件夹：取所选项所在的目录
            var fd = new OpenFileDialog { ValidateNames = false, CheckFileExists = false, CheckPathExists = true, FileName = "选择此文件夹" };
            bool? ok = fd.ShowDialog();
            if (ok != true) return;
            string folder = Path.GetDirectoryName(fd.FileName);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            UploadPaths(new string[] { folder }, _currentFolder);
        }

        private void UploadPaths(string[] paths, string target)
        {
            // Free space is checked against all the given paths before they are split. If the
            // check fails, nothing from the batch is queued.
            long total = TotalBytes(paths);
            if (!CheckSpace(total, Lang.T("Space.Upload", "上传"))) return;
            var files = new List<string>();
            var dirs = new List<string>();
            foreach (var p in paths)
            {
                try
                {
                    // Paths that are neither an existing directory nor an existing file are
                    // dropped. An exception on one path only skips that path.
                    if (Directory.Exists(p)) dirs.Add(p);
                    else if (File.Exists(p)) files.Add(p);
                }
                catch { }
            }

            if (dirs.Count > 0)
            {
                // 排队加入传输面板
                foreach (var folder in dirs)
                {
                    // Each folder is queued under its last path segment. A failure to queue one
                    // folder is logged, and the others are still queued.
                    try { _transfers.AddFolderUpload(Path.GetFileName(folder), folder, target); }
                    catch (Exception ex) { Log.Write("folder upload enqueue failed: " + ex.Message); }
                }
                OpenTransferPanel();
                // When folders are queued, a single status line reports both the folder count and
                // any file count.
                SetStatus(Lang.T("M.QueuedUpload", "已加入上传队列：") + dirs.Count + " 个文件夹" + (files.Count > 0 ? " + " + files.Count + " 个文件" : ""));
            }

            if (files.Count > 0)
            {
                foreach (var path in files)
                    _transfers.AddUpload(path, target);
                // The panel is opened and the status set only once per batch. When folders were
                // queued, both were already done above.
                if (dirs.Count == 0)
                {
                    OpenTransferPanel();
                    SetStatus(Lang.T("M.QueuedUpload", "已加入上传队列：") + files.Count + " 个文件");
                }
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+F focuses and selects the search box even while another text box has focus.
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                Search.Focus(); Search.SelectAll(); e.Handled = true; return;
            }
            // Other keys go to the list handler, except while a text input has focus or when Enter
            // or Space is pressed on a focused button, so those controls keep their own keys.
            var fe = Keyboard.FocusedElement;
            if (fe is TextBox || fe is PasswordBox) return;
            if (fe is Button && (e.Key == Key.Return || e.Key == Key.Space)) return;
            OnListKeyDown(sender, e);
        }

        // ======================== 拖拽上传 ========================

        private void Window_DragLeave(object sender, DragEventArgs e)
        {
            if (DropHint != null) DropHint.Visibility = Visibility.Collapsed;
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Copy is offered only in the folder listing and only for file drops. The drop hint
            // follows that effect, so it is visible exactly when a drop would be accepted.
            e.Effects = (_listingType == "folder" && e.Data.GetDataPresent(DataFormats.FileDrop))
                        ? DragDropEffects.Copy : DragDropEffects.None;
            if (DropHint != null)
                DropHint.Visibility = e.Effects == DragDropEffects.Copy
                                      ? Visibility.Visible : Visibility.Collapsed;
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // Drops outside the folder listing are refused with a status message.
            if (_listingType != "folder")
            {
                SetStatus(Lang.T("M.NoUploadHere", "当前视图不支持上传"));
                return;
            }
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (DropHint != null) DropHint.Visibility = Visibility.Collapsed;
            var all = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (all == null) return;
            // 拖到文件夹条目上就传进那个文件夹，拖到空白处传进当前文件夹
            string target = _currentFolder;
            try
            {
                var pt = e.GetPosition(ActiveList);
                var hit = ActiveList.InputHitTest(pt) as DependencyObject;
                // The walk goes up the visual tree from the hit element to its ListBoxItem.
                // Dropping onto a folder row or tile uploads into that folder. Any failure here
                // leaves the current folder as the target.
                while (hit != null && !(hit is ListBoxItem))
                    hit = System.Windows.Media.VisualTreeHelper.GetParent(hit);
                var lvi = hit as ListBoxItem;
                if (lvi != null)
                {
                    var item = lvi.Content as FileItem;
                    // Only a folder item changes the target. Dropping onto a file row or tile
                    // still uploads into the current folder.
                    if (item != null && item.IsDir) target = item.Id;
                }
            }
            catch { }
            UploadPaths(all, target);
        }

        // ======================== 多选批量 ========================

        private void SelDownload_Click(object sender, RoutedEventArgs e)
        {
            var items = SelectedItems();
            var files = new List<FileItem>();
            var folders = new List<FileItem>();
            foreach (var f in items)
            {
                // Folders are queued as folder downloads, which keep their tree locally.
                if (f.IsDir) folders.Add(f);
                else files.Add(f);
            }
            // An empty selection returns before any directory dialog is shown.
            if (files.Count == 0 && folders.Count == 0) return;
            string dir;
            // An existing default download directory is used without asking. A directory picked in
            // the dialog is remembered for later downloads.
            if (HasDefaultDir()) { dir = Cfg.DownloadDir; }
            else {
                var d = new System.Windows.Forms.FolderBrowserDialog { Description = "选择下载目录", ShowNewFolderButton = true };
                if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrEmpty(d.SelectedPath)) return;
                dir = d.SelectedPath; Cfg.RememberDownloadDir(dir);
            }
            foreach (var f in files)
                _transfers.AddDownload(f.Id, f.Name, System.IO.Path.Combine(dir, SafeName(f.Name)));
            foreach (var f in folders)
                _transfers.AddFolderDownload(f.Id, f.Name, System.IO.Path.Combine(dir, SafeName(f.Name)));
            OpenTransferPanel();
            SetStatus((files.Count + folders.Count) + " 个下载已加入队列");
        }

        private void SelShare_Click(object sender, RoutedEventArgs e) {
            MenuShare_Click(null, null);
        }
        private void SelMove_Click(object sender, RoutedEventArgs e) {
            MenuMove_Click(null, null);
        }

        // ---- 右键菜单：多选时对目录系列项批量生效 ----

        private void Menu_Opened(object sender, RoutedEventArgs e)
        {
            var m = sender as ContextMenu;
            if (m == null) return;
            var sel = SelectedItems();
            int n = sel.Count;
            foreach (var o in m.Items)
            {
                var mi = o as MenuItem;
                // Tagged entries get their visibility from the tag. Image and video entries need
                // exactly one selected non-folder item, outside the trash and share views. Any
                // other tag is shown everywhere except the share view.
                if (mi != null && mi.Tag is string)
                {
                    var t = (string)mi.Tag;
                    bool share = _listingType == "myshare";
                    if (t == "image")
                    {
                        var f = sel.Count == 1 ? sel[0] : null;
                        bool imgOk = f != null && !f.IsDir && f.IsImage && !_inTrash && !share;
                        mi.Visibility = imgOk ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else if (t == "video")
                    {
                        var f = sel.Count == 1 ? sel[0] : null;
                        bool vidOk = f != null && !f.IsDir && Player.IsVideo(f.Name) && !_inTrash && !share;
                        mi.Visibility = vidOk ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else if (t == "myshare")
                    {
                        mi.Visibility = share ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else if (t == "trash")
                    {
                        mi.Visibility = _inTrash ? Visibility.Visible : Visibility.Collapsed;
                    }
                    else mi.Visibility = share ? Visibility.Collapsed : Visibility.Visible;
                }
                var sp = o as Separator;
                // Separators are hidden in the trash view.
                if (sp != null) sp.Visibility = _inTrash ? Visibility.Collapsed : Visibility.Visible;
                // Header-based rules run after the tag rules for every entry with a text header,
                // so they can override the visibility a tag set.
                var h = mi == null ? null : mi.Header as string;
                if (h == null) continue;
                bool canManage = _listingType == "folder";
                bool canRecent = _listingType == "recent";
                bool inShared = _listingType == "shared";
                // Rename, move and delete are offered only in the folder and recent listings.
                bool rename = canManage || canRecent, move = canManage || canRecent, del = canManage || canRecent;
                if (h.StartsWith("重命名")) mi.Visibility = rename ? Visibility.Visible : Visibility.Collapsed;
                if (h.StartsWith("移动")) mi.Visibility = move ? Visibility.Visible : Visibility.Collapsed;
                if (h.StartsWith("删除")) mi.Visibility = del ? Visibility.Visible : Visibility.Collapsed;
                if (inShared)
                    mi.Header = h.StartsWith("分享") ? "分享" : h;
                // Headers are rewritten in place, for example "删除 3 项" when three items are
                // selected. Prefix matching lets the next opening recognise a header that an
                // earlier opening already counted. The download header also matches its counted
                // form through the trailing space.
                if (h.StartsWith("删除")) mi.Header = n > 1 ? "删除 " + n + " 项" : "删除";
                else if (h.StartsWith("恢复")) mi.Header = n > 1 ? "恢复 " + n + " 项" : "恢复";
                else if (h.StartsWith("彻底删除")) mi.Header = n > 1 ? "彻底删除 " + n + " 项" : "彻底删除";
                else if (h == "下载" || h.StartsWith("下载 ")) mi.Header = n > 1 ? "下载 " + n + " 项" : "下载";
            }
        }

        private List<FileItem> SelectedItems()
        {
            var list = new List<FileItem>();
            // The selection is read only from the list that matches the current grid or list mode.
            var sel = _gridView ? TileList.SelectedItems : FileListView.SelectedItems;
            foreach (var o in sel)
            {
                var f = o as FileItem;
                if (f != null) list.Add(f);
            }
            return list;
        }

        private void SelClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every list is cleared, not just the active one, so switching view modes shows no
                // leftover selection.
                if (ActiveList != null) ActiveList.SelectedItems.Clear();
                if (FileListView != null) FileListView.SelectedItems.Clear();
                if (TileList != null) TileList.SelectedItems.Clear();
            }
            catch (Exception ex) { Log.Write("clear selection failed: " + ex.Message); }
            // _lastSelCount is set to -1, a value that no real selection count can take.
            _lastSelCount = -1;
            UpdateSelectAllButton();
            SetStatus("");
        }
        private static string FormatDuration(double sec)
        {
            // The time is rounded to whole seconds. For example, 3725 s gives "1:02:05" and 125 s
            // gives "2:05".
            long s = (long)Math.Round(sec);
            if (s >= 3600)
                return string.Format("{0}:{1:00}:{2:00}", s / 3600, s % 3600 / 60, s % 60);
            return string.Format("{0}:{1:00}", s / 60, s % 60);
        }

        private void MenuViewImage_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelectedItems();
            // Works on exactly one selected non-folder item.
            if (sel.Count != 1) return;
            var f = sel[0];
            if (f == null || f.IsDir) return;
            ViewImage(f);
        }

        private void MenuPlayOnline_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelectedItems();
            if (sel.Count != 1) return;
            var f = sel[0];
            if (f == null || f.IsDir) return;
            // Only names that Player.IsVideo accepts are played. Anything else shows a toast and
            // stops.
            if (!Player.IsVideo(f.Name))
            {
                ShowToast(Lang.T("Play.NotVideo", "这不是视频文件"));
                return;
            }
            try
            {
                SetStatus(Lang.T("Play.Getting", "正在获取播放地址…"));
                string url = _api.GetDownloadUrl(f.Id);
                if (string.IsNullOrEmpty(url))
                {
                    ShowToast(Lang.T("Play.NoUrl", "获取播放地址失败"));
                    return;
                }
                // A saved resume position is used only when the config enables it. The toast
                // mentions resuming only when the position is past 5 seconds.
                double resume = Cfg.PlaybackResume ? PlayState.Get(f.Id) : 0;
                string err;
                if (Player.PlayUrl(url, f.Id, resume, out err))
                {
                    string msg = Lang.T("Play.Started", "已开始播放：") + f.Name;
                    if (resume > 5)
                        msg = string.Format(Lang.T("Play.ResumeFrom", "从 {0} 继续播放："), FormatDuration(resume)) + f.Name;
                    ShowToast(msg);
                }
                else ShowToast(Lang.T("Play.Failed", "播放失败：") + err);
            }
            catch (Exception ex)
            {
                Log.Write("play online failed: " + ex);
                ShowToast(Lang.T("Play.Failed", "播放失败：") + ex.Message);
            }
        }

        private void MenuDownload_Click(object sender, RoutedEventArgs e)
        {
            var items = SelectedItems();
            if (items.Count == 0) { MessageBox.Show(Lang.T("Msg.SelectItems", "请选中文件或文件夹")); return; }
            // If the selection contains any folder, the whole selection goes to SelDownload_Click,
            // which also queues folder downloads. A single file goes straight to Download.
            if (items.Exists(delegate (FileItem f) { return f.IsDir; })) { SelDownload_Click(sender, e); return; }
            if (items.Count == 1) { Download(items[0]); return; }
            string dir;
            if (HasDefaultDir()) { dir = Cfg.DownloadDir; }
            else
            {
                // This uses the same file-dialog folder pick as UploadFolder_Click, and the
                // directory part of the returned path is the target.
                var d = new Microsoft.Win32.OpenFileDialog { ValidateNames = false, CheckFileExists = false, CheckPathExists = true, FileName = "下载到选中文件夹" };
                bool? ok = d.ShowDialog();
                if (ok != true) return;
                dir = System.IO.Path.GetDirectoryName(d.FileName);
                if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return;
                Cfg.RememberDownloadDir(dir);
            }
            foreach (var f in items)
            {
                string savePath = System.IO.Path.Combine(dir, SafeName(f.Name));
                _transfers.AddDownload(f.Id, f.Name, savePath);
            }
            OpenTransferPanel();
            SetStatus(Lang.T("M.QueuedDownload", "已加入下载队列：") + items.Count + " 个文件");
        }

        private static bool HasDefaultDir()
        {
            // The default directory counts only if it is set and still exists on disk.
            string d = Cfg.DownloadDir;
            return !string.IsNullOrEmpty(d) && Directory.Exists(d);
        }

        private static string UniquePath(string dir, string name)
        {
            // Returns the plain path when nothing exists there. Otherwise it tries numbered names:
            // if report.pdf is taken, "report (1).pdf", then "(2)", and so on up to 999. If every
            // one is taken, it returns the original path.
            string path = Path.Combine(dir, name);
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string stem = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name);
            for (int i = 1; i < 1000; i++)
            {
                string p2 = Path.Combine(dir, stem + " (" + i + ")" + ext);
                if (!File.Exists(p2) && !Directory.Exists(p2)) return p2;
            }
            return path;
        }

        /// <summary>保存对话框：初始目录设为默认下载目录。</summary>
        private static void PrepSaveDialog(Microsoft.Win32.SaveFileDialog d)
        {
            // The initial directory is set only when the configured download directory still
            // exists. Otherwise the dialog keeps its own default.
            string cur = Cfg.DownloadDir;
            if (!string.IsNullOrEmpty(cur) && Directory.Exists(cur)) d.InitialDirectory = cur;
        }

        private static void PrepFolderDialog(Microsoft.Win32.OpenFileDialog d)
        {
            string cur = Cfg.DownloadDir;
            if (!string.IsNullOrEmpty(cur) && Directory.Exists(cur)) d.InitialDirectory = cur;
        }
    }
}
