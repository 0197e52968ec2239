/*
 * Empties the cloud recycle bin and moves list items dropped onto a folder. Emptying first pages
 * through the trash listing to collect file and folder ids. It then asks the server to empty the
 * bin in one call. If that call fails, it deletes the collected ids in batches and reports how
 * many were left. Both paths reload the view, and the busy state set at the start is always
 * cleared in finally.
 */
using MeldeZa;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace MeldeZa.Wpf
{
    public partial class MainWindow : Window
    {
        #region 回收站：批量删除 / 清空
        private async void BtnTrashEmpty_Click(object sender, RoutedEventArgs e)
        {
            // Anything but Yes returns before the busy state is set, so nothing has to be undone.
            if (MessageBox.Show(Lang.T("D.PurgeTrash", "确定清空回收站？所有项目将被彻底删除，不可恢复。"), "确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            SetBusy(true); SetStatus(Lang.T("SS.Reading", "正在读取…"));
            try
            {
                List<string> allFileIds = new List<string>();
                List<string> allFolderIds = new List<string>();
                // At most 200 pages of 100 entries are read, so at most 20,000 entries per list
                // type are collected.
                for (int pageNo = 1; pageNo <= 200; pageNo++)
                {
                    ApiResult r = await Task.Run(() => _api.Listing("trash", pageNo, 100, null));
                    // A failed first page is reported as a failure; a later failed page ends
                    // paging, and ids gathered so far are still used.
                    if (!r.Success) { if (pageNo == 1) throw new Exception(r.Message); break; }
                    Dictionary<string, object> rd = r.Data;
                    System.Collections.Generic.List<object> fsl = rd == null ? null : PanApi.List(rd, "files");
                    System.Collections.Generic.List<object> fdl = rd == null ? null : PanApi.List(rd, "folders");
                    // Entries that are not dictionaries are skipped, and each id is read as a
                    // string.
                    if (fsl != null) foreach (object o in fsl) { Dictionary<string, object> d = o as Dictionary<string, object>; if (d != null) allFileIds.Add(PanApi.Str(d, "id")); }
                    if (fdl != null) foreach (object o in fdl) { Dictionary<string, object> d = o as Dictionary<string, object>; if (d != null) allFolderIds.Add(PanApi.Str(d, "id")); }
                    Dictionary<string, object> pg = rd == null ? null : PanApi.Dict(rd, "paging");
                    // Paging goes on only while total_pages parses to a number above the current
                    // page. With total_pages "3", pages 1 to 3 are read. If paging is absent, tp
                    // stays 1. If the value fails to parse, TryParse sets it to 0. Either way the
                    // loop stops after this page.
                    int tp = 1; if (pg != null) int.TryParse(PanApi.Str(pg, "total_pages"), out tp);
                    if (pageNo >= tp) break;
                }
                // An empty listing ends here without calling the server to empty the bin.
                if (allFileIds.Count == 0 && allFolderIds.Count == 0) { SetStatus(Lang.T("M.TrashEmpty", "回收站已经是空的")); return; }
                // The single empty call is tried first. The collected ids are used only if it
                // fails.
                ApiResult ep = await Task.Run(() => _api.RecycleBinEmpty());
                if (ep.Success) { SetStatus(Lang.T("M.TrashEmptiedShort", "回收站已清空")); ShowToast(Lang.T("Msg.TrashEmptied", Lang.T("M.TrashEmptiedShort", "回收站已清空"))); LoadView(); return; }
                SetStatus(Lang.T("M.Deleting", "正在删除 ") + (allFileIds.Count + allFolderIds.Count) + " 项...");
                int done = 0;
                // Files go in batches of 100: 250 ids give ranges 0-99, 100-199 and 200-249. Only
                // batches the server confirms are counted in done.
                for (int i = 0; i < allFileIds.Count; i += 100)
                {
                    List<string> batch = allFileIds.GetRange(i, Math.Min(100, allFileIds.Count - i));
                    if ((await Task.Run(() => _api.BulkDelete(batch, null))).Success) done += batch.Count;
                }
                // Folders are deleted separately from files, as the second id list of the call.
                for (int i = 0; i < allFolderIds.Count; i += 100)
                {
                    List<string> batch = allFolderIds.GetRange(i, Math.Min(100, allFolderIds.Count - i));
                    if ((await Task.Run(() => _api.BulkDelete(null, batch))).Success) done += batch.Count;
                }
                // A failed batch counts all of its ids as left. With 250 files where the second
                // batch fails, left is 100.
                int left = allFileIds.Count + allFolderIds.Count - done;
                if (left > 0) { SetStatus(Lang.T("E.Clean", "清空失败：") + left + " 项未删除"); MessageBox.Show(left + " 项未删除", "清空失败"); }
                else { SetStatus(Lang.T("M.TrashEmptiedN", "回收站已清空（") + done + " 项）"); ShowToast(Lang.T("Msg.TrashEmptied", Lang.T("M.TrashEmptiedShort", "回收站已清空"))); }
                // The view is reloaded whether or not every item was deleted.
                LoadView();
                RefreshQuotaSoon();
            }
            catch (Exception ex) { SetStatus(Lang.T("E.Clean", "清空失败：") + ex.Message); MessageBox.Show(ex.Message, "清空失败"); }
            finally { SetBusy(false); }
        }
        #endregion

        #region 文件夹拖拽移动
        // 放下：外部文件交给 Window_Drop；列表内拖动的项目落在某个未被拖动的文件夹上则移动到该文件夹
        private async void Window_DropListFiles(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                Window_Drop(sender, e);
                e.Handled = true;
                return;
            }
            // Marking the event handled stops it from routing further, even when no move follows.
            e.Handled = true;
            HideDropOverlay();
            // Moves are only accepted while a folder listing is shown.
            if (e.Data.GetDataPresent(MoveDragFormat) && _listingType == "folder")
            {
                List<FileItem> src = e.Data.GetData(MoveDragFormat) as List<FileItem>;
                if (src != null && src.Count > 0)
                {
                    ListBoxItem lbi;
                    FileItem hit = FolderUnderDrag(e, out lbi);
                    // No move happens when the drop is not over a folder, or when the target
                    // folder is itself among the dragged items.
                    if (hit != null && !DragContains(src, hit.Id)) await MoveItemsTo(src, hit.Id);
                }
            }
        }
        #endregion
    }
}
