/*
 * Drives list selection, rubber-band (marquee) selection, dragging items onto folders, external
 * file drops for upload, saved column widths and sort state for the main window. A left press
 * records shared state: _pressed, _pressWasBlank, _pressPoint and a drag candidate. The next mouse
 * moves either start an item drag once the pointer passes 10 px from a row, or start a marquee
 * once it passes 4 px from a blank spot. Button-up ends either gesture. While selection is
 * rewritten in bulk, _syncingSelection mutes List_SelectionChanged, and the code refreshes once at
 * the end. Sort key and direction are kept in Cfg, used by CompareItems, and reapplied by
 * client-side paging for "folder" and "myshare" listings or by ApplyFilter for other listings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MeldeZa.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Syncs the header checkbox, selection bar and count text with the active list's
        /// selection; the bar's visibility and buttons are rebuilt only when the count differs from
        /// _lastSelCount, so setting that field to -1 forces a full refresh.
        /// </summary>
        private void UpdateSelectAllButton()
        {
            var sel = ActiveList.SelectedItems;
            int selCount = sel.Count;
            // An empty view never counts as all selected; with 3 rows in the view and 3 selected,
            // the header box becomes checked.
            bool allSelected = _view.Count > 0 && selCount >= _view.Count;
            if (HeaderSelectAll != null && HeaderSelectAll.IsChecked != allSelected)
                HeaderSelectAll.IsChecked = allSelected;
            if (selCount != _lastSelCount)
            {
                _lastSelCount = selCount;
                SelectionBar.Visibility = selCount > 0 ? Visibility.Visible : Visibility.Collapsed;
                SelMoveButton.IsEnabled = selCount >= 1;
                SelDeleteButton.IsEnabled = selCount > 0;
                // The delete, move, share and download buttons are hidden in the "myshare" listing
                // whatever the selection.
                var vis = _listingType != "myshare" ? Visibility.Visible : Visibility.Collapsed;
                SelDeleteButton.Visibility = vis; SelMoveButton.Visibility = vis; SelShareButton.Visibility = vis; SelDownloadButton.Visibility = vis;
                SelectionCountBar.Visibility = selCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (selCount > 0)
            {
                long bytes = 0;
                // Entries that are not FileItem add nothing; the size suffix appears only when the
                // total is positive, e.g. 2 items of 1024 and 0 bytes show the count plus
                // Human(1024).
                foreach (var o in sel) { var f = o as FileItem; if (f != null) bytes += f.Size; }
                SelectionCountText.Text = string.Format(Lang.T("Sel.Count", "已选 {0} 项"), selCount) + (bytes > 0 ? "  ·  " + Human(bytes) : "");
            }
        }

        /// <summary>
        /// Both lists are cleared because the selection may live in either the tile view or the
        /// detail view.
        /// </summary>
        private void ClearSelection_Click(object sender, MouseButtonEventArgs e)
        {
            FileListView.SelectedItems.Clear();
            TileList.SelectedItems.Clear();
            UpdateSelectAllButton();
        }

        /// <summary>
        /// Right-clicking an unselected row makes it the only selection so the context menu acts on
        /// it, while right-clicking a selected row keeps a multi-selection intact.
        /// </summary>
        private void List_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is ListBoxItem)) d = VisualTreeHelper.GetParent(d);
            var item = d as ListBoxItem;
            if (item == null || item.IsSelected) return;
            ActiveList.SelectedItems.Clear();
            item.IsSelected = true;
        }
        /// <summary>
        /// The checkbox is toggled here and the press is marked handled, so it does not also reach
        /// the list's own row-click selection handling.
        /// </summary>
        private void RowCheck_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var cb = sender as CheckBox;
            if (cb != null) cb.IsChecked = !(cb.IsChecked == true);
            e.Handled = true;
        }
        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ApplyMarquee and BeginItemDrag set this flag while they add and remove many items,
            // then call UpdateSelectAllButton once themselves.
            if (_syncingSelection) return;
            UpdateSelectAllButton();
        }

        private void PageSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            // _ready suppresses this handler while the window is still initialising the combo box.
            if (!_ready) return;
            // Index 0 maps to 25, index 2 to 100, and any other index to 50.
            int newSize = PageSizeBox.SelectedIndex == 0 ? 25 : (PageSizeBox.SelectedIndex == 2 ? 100 : 50);
            if (newSize == _pageSize) return;
            _pageSize = newSize;
            _page = 1;
            ThemeManager.Write("page_size", newSize.ToString());
            // Folder and share listings are paged on the client, so they are re-sliced; other
            // listings are fetched again.
            if (_listingType == "folder" || _listingType == "myshare") UpdateClientPaging(); else LoadView();
        }
        private async void EmptyTrash_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the user confirms with OK.
            if (MessageBox.Show(this, Lang.T("Recycle.Hint", "回收站里的文件无法恢复，确定要清空回收站吗？"), Lang.T("Recycle.Clear", "清空回收站"), MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            SetStatus(Lang.T("Recycle.Clearing", "正在清空回收站…"));
            // A failure is shown as an information box, and the view is reloaded either way.
            var r = await System.Threading.Tasks.Task.Run(() => _api.RecycleBinEmpty());
            if (!r.Success) MessageBox.Show(this, r.Message, Lang.T("MB.msg", "提示"), MessageBoxButton.OK, MessageBoxImage.Information);
            SetStatus("");
            _page = 1;
            LoadView();
        }

        /// <summary>
        /// The tile list is active in grid mode, otherwise the detail list.
        /// </summary>
        private ItemsControl ActiveItemsControl { get { return _gridView ? TileList : FileListView; } }
        /// <summary>
        /// All marquee geometry is measured in the coordinate space of the marquee canvas's parent,
        /// so rectangles computed here line up with what is drawn on the canvas.
        /// </summary>
        private FrameworkElement MarqueeRoot { get { return (FrameworkElement)MarqueeLayer.Parent; } }
        /// <summary>
        /// Walks up the visual tree from a hit element to the enclosing row; returns null when the
        /// hit is outside any row.
        /// </summary>
        private static ListBoxItem FindListItem(DependencyObject d)
        {
            while (d != null && !(d is ListBoxItem)) d = VisualTreeHelper.GetParent(d);
            return d as ListBoxItem;
        }
        /// <summary>
        /// True when any ancestor is a ScrollBar or Thumb, so scroll-bar drags are kept apart from
        /// marquee and item drags.
        /// </summary>
        private static bool IsOnScrollBar(DependencyObject d)
        {
            while (d != null) { if (d is ScrollBar) return true; if (d is Thumb) return true; d = VisualTreeHelper.GetParent(d); }
            return false;
        }
        private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var list = ActiveItemsControl;
            if (list == null) return;
            // Clearing the press state keeps a scroll-thumb drag from later being read as a
            // marquee or an item drag.
            if (IsOnScrollBar(e.OriginalSource as DependencyObject))
            {
                _pressed = false;
                _dragArmed = false;
                _dragCandidate = null;
                return;
            }
            if (e.ClickCount == 2)
            {
                var item = FindListItem(e.OriginalSource as DependencyObject);
                FileItem hit = item != null ? item.DataContext as FileItem : null;
                // A double-click that hits no row falls back to the current selection; when
                // something opens, the event is handled so the list does no further processing.
                if (hit == null) hit = ActiveList.SelectedItem as FileItem;
                if (hit != null)
                {
                    e.Handled = true;
                    _pressed = false;
                    OpenItem(hit);
                    return;
                }
            }
            Point p = e.GetPosition(MarqueeRoot);
            // The list's bounds are mapped into marquee space, and presses outside them start
            // nothing.
            Rect listRect = list.TransformToAncestor(MarqueeRoot).TransformBounds(new Rect(0, 0, list.ActualWidth, list.ActualHeight));
            if (!listRect.Contains(p)) return;
            // Column headers count as "on an item", so pressing a header never starts a marquee.
            _pressWasBlank = !IsOnItem(e.OriginalSource as DependencyObject);
            _pressPoint = p;
            _pressed = true;
            _marqueeing = false;
            if (!_pressWasBlank)
            {
                var press = FindListItem(e.OriginalSource as DependencyObject);
                _dragCandidate = press != null ? press.DataContext as FileItem : null;
                // The drag origin is taken relative to the list, and List_PreviewMouseMove
                // measures the drag threshold against it in the same space.
                _dragOrigin = e.GetPosition(ActiveList);
                _dragArmed = _dragCandidate != null;
                // The selection is copied before the list handles the press, so BeginItemDrag can
                // still drag a multi-selection that the click may have narrowed.
                _dragSnapshot = _dragArmed ? SelectedItems() : null;
            }
            else
            {
                _dragArmed = false;
                _dragCandidate = null;
            }
            // Capturing the mouse on a blank press keeps move events arriving while the pointer
            // leaves the list; the owner is remembered so ReleaseMarqueeCapture can release it,
            // and capture errors are ignored.
            if (_pressWasBlank) { _marqueeOwner = list; try { list.CaptureMouse(); } catch { } }
        }
        private void List_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_pressed) return;
            if (_dragArmed && e.LeftButton == MouseButtonState.Pressed)
            {
                Point cur = e.GetPosition(ActiveList);
                // Moving more than 10 px on either axis from the pressed row turns the press into
                // an item drag.
                if (Math.Abs(cur.X - _dragOrigin.X) > 10 || Math.Abs(cur.Y - _dragOrigin.Y) > 10)
                {
                    BeginItemDrag();
                    return;
                }
            }
            // If the button was released without an up event reaching the list, the gesture is
            // finished here; null event args are passed because the up handler never reads them.
            if (e.LeftButton != MouseButtonState.Pressed) { List_PreviewMouseLeftButtonUp(sender, null); return; }
            Point p = e.GetPosition(MarqueeRoot);
            if (!_marqueeing)
            {
                if (!_pressWasBlank) return;
                // A marquee starts only from a blank press and only after at least 4 px of
                // movement: from a press at (100,50), a move to (103,52) does nothing, while
                // (105,52) starts it.
                if (Math.Abs(p.X - _pressPoint.X) < 4 && Math.Abs(p.Y - _pressPoint.Y) < 4) return;
                StartMarquee();
            }
            // The rectangle is normalised so dragging left or up works: press (100,50) and current
            // (60,80) give x=60, y=50, w=40, h=30.
            double x = Math.Min(p.X, _pressPoint.X), y = Math.Min(p.Y, _pressPoint.Y);
            double w = Math.Abs(p.X - _pressPoint.X), h = Math.Abs(p.Y - _pressPoint.Y);
            Canvas.SetLeft(_marqueeRect, x); Canvas.SetTop(_marqueeRect, y);
            _marqueeRect.Width = w; _marqueeRect.Height = h;
            Rect sel = new Rect(x, y, w, h);
            ItemsControl list = ActiveItemsControl;
            List<FileItem> hit = new List<FileItem>();
            // Only realised containers are tested, since ContainerFromIndex returns null for rows
            // that have not been generated; rows whose transform fails are skipped.
            for (int i = 0; i < _view.Count; i++)
            {
                ListBoxItem li = list.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                if (li == null) continue;
                try
                {
                    Rect ir = li.TransformToAncestor(MarqueeRoot).TransformBounds(new Rect(0, 0, li.ActualWidth, li.ActualHeight));
                    if (sel.IntersectsWith(ir)) hit.Add(_view[i]);
                }
                catch { }
            }
            ApplyMarquee(hit);
        }
        private static bool IsOnItem(DependencyObject d)
        {
            while (d != null && !(d is ListBoxItem) && !(d is GridViewColumnHeader)) d = VisualTreeHelper.GetParent(d);
            return d is ListBoxItem || d is GridViewColumnHeader;
        }
        /// <summary>
        /// Makes the active list's selection equal to the hit set, or with Ctrl held to the hit set
        /// plus the existing selection, by removing and adding only the differences instead of
        /// clearing.
        /// </summary>
        private void ApplyMarquee(List<FileItem> hit)
        {
            bool additive = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            var want = new List<FileItem>(hit);
            if (additive)
            {
                var existing = _gridView ? TileList.SelectedItems : FileListView.SelectedItems;
                foreach (var o in existing)
                {
                    var fi = o as FileItem;
                    if (fi != null && !want.Contains(fi)) want.Add(fi);
                }
            }
            ListBox targetList = ActiveList;
            _syncingSelection = true;
            try
            {
                var cur = new List<FileItem>();
                // Current items are copied out first because removing from SelectedItems while
                // enumerating it would change the collection being looped over.
                foreach (var o in targetList.SelectedItems) { var fi = o as FileItem; if (fi != null) cur.Add(fi); }
                foreach (var fi in cur) if (!want.Contains(fi)) targetList.SelectedItems.Remove(fi);
                foreach (var fi in want) if (!targetList.SelectedItems.Contains(fi)) targetList.SelectedItems.Add(fi);
            }
            catch (Exception ex) { Log.Write("marquee select failed: " + ex); }
            finally { _syncingSelection = false; }
            UpdateSelectAllButton();
        }
        private void ReleaseMarqueeCapture()
        {
            try { if (_marqueeOwner != null && _marqueeOwner.IsMouseCaptured) _marqueeOwner.ReleaseMouseCapture(); } catch { }
            _marqueeOwner = null;
        }
        /// <summary>
        /// Creates the overlay rectangle on first use and reuses it afterwards; without Ctrl both
        /// lists are cleared, so a plain marquee starts from an empty selection.
        /// </summary>
        private void StartMarquee()
        {
            _marqueeing = true;
            if (_marqueeRect == null)
            {
                var fill = new SolidColorBrush(Color.FromArgb(38, 47, 111, 237));
                _marqueeRect = new Rectangle { Stroke = AccentBrush, StrokeThickness = 1, Fill = fill, Visibility = Visibility.Collapsed };
                MarqueeLayer.Children.Add(_marqueeRect);
            }
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) { FileListView.SelectedItems.Clear(); TileList.SelectedItems.Clear(); }
            Canvas.SetLeft(_marqueeRect, _pressPoint.X); Canvas.SetTop(_marqueeRect, _pressPoint.Y);
            // The rectangle starts at zero size at the press point until the next move stretches
            // it.
            _marqueeRect.Width = 0; _marqueeRect.Height = 0;
            _marqueeRect.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Starts an internal move drag, which is allowed only in the "folder" listing, and picks
        /// the dragged set. This is the press-time snapshot when it held several items including
        /// the source, else the current selection when it contains the source, else the source
        /// alone.
        /// </summary>
        private void BeginItemDrag()
        {
            FileItem src = _dragCandidate;
            _dragArmed = false;
            if (_listingType != "folder") { _dragCandidate = null; return; }
            _pressed = false;
            if (src == null) return;
            ListBox list = ActiveList;
            List<FileItem> items = null;
            // With three rows selected and one of them pressed, the snapshot holds 3 and contains
            // the source, so all three are dragged even if the click left only one selected.
            bool useSnapshot = _dragSnapshot != null && _dragSnapshot.Count > 1 && ContainsItem(_dragSnapshot, src);
            if (useSnapshot)
            {
                items = new List<FileItem>(_dragSnapshot);
            }
            else if (list.SelectedItems.Contains(src))
            {
                items = SelectedItems();
            }
            if (items == null)
            {
                list.SelectedItems.Clear();
                list.SelectedItems.Add(src);
                items = new List<FileItem> { src };
            }
            else
            {
                try
                {
                    _syncingSelection = true;
                    // The dragged items are reselected so the visible selection matches what is
                    // being dragged; _lastSelCount is reset so the bar is redrawn.
                    foreach (FileItem it in items)
                    {
                        if (!list.SelectedItems.Contains(it)) list.SelectedItems.Add(it);
                    }
                }
                catch { }
                finally
                {
                    _syncingSelection = false;
                    _lastSelCount = -1;
                    UpdateSelectAllButton();
                }
            }
            if (items.Count == 0) return;
            var data = new DataObject();
            // The payload is the FileItem list under the private move format, plus the first
            // item's name as plain text.
            data.SetData(MoveDragFormat, items);
            data.SetData(DataFormats.Text, items[0].Name);
            try
            {
                // DoDragDrop does not return until the drag ends, and List_DragOver and List_Drop
                // run during it; afterwards the overlay and status are always cleared.
                DragDrop.DoDragDrop(list, data, DragDropEffects.Move);
            }
            catch (Exception ex)
            {
                Log.Write("begin drag failed: " + ex.Message);
            }
            finally
            {
                _dragCandidate = null;
                HideDropOverlay();
                SetStatus("");
            }
        }
        /// <summary>
        /// Hit-tests at the drag position and returns the row's item only when it is a directory;
        /// container is still set for a non-folder row and is null when no row is hit.
        /// </summary>
        private FileItem FolderUnderDrag(DragEventArgs e, out ListBoxItem container)
        {
            container = null;
            ListBox list = ActiveList;
            var d = list.InputHitTest(e.GetPosition(list)) as DependencyObject;
            while (d != null && !(d is ListBoxItem)) d = VisualTreeHelper.GetParent(d);
            container = d as ListBoxItem;
            if (container == null) return null;
            var fi = container.DataContext as FileItem;
            return fi != null && fi.IsDir ? fi : null;
        }

        /// <summary>
        /// Matches by Id, not by reference, so different FileItem instances with the same Id count
        /// as the same item.
        /// </summary>
        private static bool ContainsItem(List<FileItem> items, FileItem target)
        {
            if (items == null || target == null) return false;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] != null && items[i].Id == target.Id) return true;
            }
            return false;
        }

        private static bool DragContains(List<FileItem> items, string id)
        {
            // An empty or null Id never matches.
            if (items == null || string.IsNullOrEmpty(id)) return false;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] != null && items[i].Id == id) return true;
            }
            return false;
        }
        /// <summary>
        /// Skips the work when the same text is already showing; the text goes into the first
        /// TextBlock of font size 12 or more found under DropHint.
        /// </summary>
        private void ShowDropOverlay(string text)
        {
            if (DropHint == null) return;
            if (_dropOverlayText == text && DropHint.Visibility == Visibility.Visible) return;
            try
            {
                var tb = FindHintTextBlock(DropHint);
                if (tb != null) tb.Text = text;
                DropHint.Visibility = Visibility.Visible;
                _dropOverlayText = text;
            }
            catch { }
        }
        /// <summary>
        /// Restores the default upload hint text, hides the overlay and clears _dropTargetId; it
        /// returns early when the overlay is already hidden with no text set.
        /// </summary>
        private void HideDropOverlay()
        {
            if (DropHint == null) return;
            if (DropHint.Visibility == Visibility.Collapsed && _dropOverlayText == null) return;
            try
            {
                var tb = FindHintTextBlock(DropHint);
                if (tb != null) tb.Text = Lang.T("Drop.Hint", "拖到这里上传");
                DropHint.Visibility = Visibility.Collapsed;
                _dropOverlayText = null;
                _dropTargetId = null;
            }
            catch { }
        }
        /// <summary>
        /// Depth-first, pre-order search; TextBlocks smaller than 12 are passed over and their
        /// children searched instead.
        /// </summary>
        private static TextBlock FindHintTextBlock(DependencyObject root)
        {
            if (root == null) return null;
            var tb = root as TextBlock;
            if (tb != null && tb.FontSize >= 12) return tb;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var r = FindHintTextBlock(child);
                if (r != null) return r;
            }
            return null;
        }
        private void List_DragOver(object sender, DragEventArgs e)
        {
            // External file drops are accepted as Copy only in a folder listing, and DropHint is
            // toggled directly to match.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = _listingType == "folder" ? DragDropEffects.Copy : DragDropEffects.None;
                if (DropHint != null) DropHint.Visibility = e.Effects == DragDropEffects.Copy ? Visibility.Visible : Visibility.Collapsed;
                e.Handled = true;
                return;
            }
            e.Handled = true;
            HideDropOverlay();
            if (!e.Data.GetDataPresent(MoveDragFormat) || _listingType != "folder")
            {
                e.Effects = DragDropEffects.None;
                HideDropOverlay();
                SetStatus("");
                return;
            }
            var dragged = e.Data.GetData(MoveDragFormat) as List<FileItem>;
            ListBoxItem container;
            FileItem folder = FolderUnderDrag(e, out container);
            // A move is allowed only onto a folder that is not itself being dragged: dragging
            // folders A and B over A gives None, over folder C gives Move and shows C's name. If
            // the payload cannot be read as a list, any folder is accepted.
            bool ok = folder != null && (dragged == null || !DragContains(dragged, folder.Id));
            e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
            if (ok)
            {
                SetStatus(Lang.T("M.DropToMove", "松开移动到：") + folder.Name);
            }
            else
            {
                HideDropOverlay();
                SetStatus("");
            }
        }
        private void List_DragLeave(object sender, DragEventArgs e)
        {
            // For external file drags the overlay is left as it is; for other drags the hint and
            // status are cleared.
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            HideDropOverlay();
            SetStatus("");
        }
        private async void List_Drop(object sender, DragEventArgs e)
        {
            bool moveDrop = e.Data.GetDataPresent(MoveDragFormat);
            // Outside a folder listing the drop is swallowed without action.
            if (_listingType != "folder") { e.Handled = true; return; }
            e.Handled = true;
            HideDropOverlay();
            if (moveDrop)
            {
                var items = e.Data.GetData(MoveDragFormat) as List<FileItem>;
                ListBoxItem container;
                // The target folder is resolved again at the drop point, and nothing moves unless
                // both the folder and the item list are present.
                FileItem folder = FolderUnderDrag(e, out container);
                if (folder == null || items == null) return;
                await MoveItemsTo(items, folder.Id);
                return;
            }
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (paths == null || paths.Length == 0) return;
            // External files are uploaded into the folder currently shown.
            UploadPaths(paths, _currentFolder);
        }
        /// <summary>
        /// Ends a press. A click on a blank area that never became a marquee clears both
        /// selections, while a finished marquee only hides its rectangle and keeps the selection.
        /// This handler must not read e, because List_PreviewMouseMove passes null.
        /// </summary>
        private void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _pressed = false;
            ReleaseMarqueeCapture();
            if (!_marqueeing)
            {
                if (_pressWasBlank)
                {
                    FileListView.SelectedItems.Clear();
                    TileList.SelectedItems.Clear();
                    UpdateSelectAllButton();
                }

                _pressWasBlank = false;
                return;
            }
            _marqueeing = false;
            _pressWasBlank = false;
            if (_marqueeRect != null) _marqueeRect.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Text that cannot be parsed yields DateTime.MinValue instead of throwing; parsing follows
        /// the current culture.
        /// </summary>
        private static DateTime ParseTime(string s)
        {
            DateTime d;
            return DateTime.TryParse(s, out d) ? d : DateTime.MinValue;
        }
        /// <summary>
        /// Reads the comma list in Cfg.ColumnWidths and applies it only when its count equals the
        /// column count; entries that fail to parse or are under 40 keep the column's current
        /// width, e.g. "30,220,90" on three columns applies 220 and 90.
        /// </summary>
        private void ApplyColumnWidths()
        {
            try
            {
                var gv = FileListView.View as GridView;
                if (gv == null) return;
                string cw = Cfg.ColumnWidths;
                if (string.IsNullOrEmpty(cw)) return;
                var parts = cw.Split(',');
                if (parts.Length != gv.Columns.Count) return;
                for (int i = 0; i < parts.Length; i++)
                {
                    double w;
                    if (!double.TryParse(parts[i], out w)) continue;
                    if (w < 40) continue;
                    gv.Columns[i].Width = w;
                }
            }
            catch (Exception ex) { Log.Write("apply column widths failed: " + ex.Message); }
        }
        /// <summary>
        /// Stores actual widths rounded to whole numbers, joined by commas, which is the format
        /// ApplyColumnWidths reads back.
        /// </summary>
        private void SaveColumnWidths()
        {
            try
            {
                var gv = FileListView.View as GridView;
                if (gv == null) return;
                var parts = new List<string>();
                foreach (var c in gv.Columns) parts.Add(Math.Round(c.ActualWidth).ToString());
                Cfg.ColumnWidths = string.Join(",", parts.ToArray());
            }
            catch (Exception ex) { Log.Write("save column widths failed: " + ex.Message); }
        }
        private void SortButton_Click(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe == null) return;
            // The menu is anchored below the button and its check marks refreshed before it opens.
            if (fe.ContextMenu != null)
            {
                fe.ContextMenu.PlacementTarget = fe;
                fe.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                UpdateSortMenu();
                fe.ContextMenu.IsOpen = true;
            }
        }

        private void SortMenu_Opened(object sender, RoutedEventArgs e)
        {
            UpdateSortMenu();
        }
        /// <summary>
        /// Menu tags have the form "key:asc" or "key:desc"; any second part other than "asc" means
        /// descending, and only the item matching both key and direction is checked.
        /// </summary>
        private void UpdateSortMenu()
        {
            if (SortMenu == null) return;
            foreach (var item in SortMenu.Items)
            {
                var mi = item as MenuItem;
                if (mi == null) continue;
                var tag = mi.Tag as string;
                if (tag == null || tag.Length == 0) continue;
                var parts = tag.Split(':');
                bool isSel = parts.Length == 2 && parts[0] == _sortKey && (parts[1] == "asc") == _sortAsc;
                mi.IsChecked = isSel;
            }
            UpdateSortButton();
        }
        private void UpdateSortButton()
        {
            if (SortButton == null) return;
            string key = _sortKey;
            // An empty key, like any unknown key, is labelled as a name sort.
            if (key.Length == 0) key = "name";
            string name;
            switch (key) { case "size": name = Lang.T("Sort.Size", "文件体积"); break; case "time": name = Lang.T("Sort.UploadDate", "上传日期"); break; case "downloads": name = Lang.T("Sort.Downloads", "下载数"); break; case "type": name = Lang.T("Col.Type", "类型"); break; default: name = Lang.T("Sort.Name", "文件名"); break; }
            SortButton.Content = Lang.T("Sort.Title", "排序");
            SortButton.ToolTip = Lang.T("Sort.Title", "排序") + "：" + name + (_sortAsc ? " ↑" : " ↓");
        }

        private void MenuSort_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi == null || mi.Tag == null) return;
            string tag = mi.Tag as string;
            // Tags that do not split into exactly two parts are ignored; "size:desc" sets key
            // "size", descending.
            string[] parts = tag.Split(':');
            if (parts.Length != 2) return;
            _sortKey = parts[0];
            _sortAsc = parts[1] == "asc";
            Cfg.SortKey = _sortKey;
            Cfg.SortAsc = _sortAsc;
            _page = 1;
            UpdateSortMenu();
            UpdateSortIndicators();
            // Sorting restarts at page 1 and is persisted in Cfg before the listing is re-sorted.
            if (_listingType == "folder" || _listingType == "myshare") UpdateClientPaging(); else ApplyFilter();
        }

        private void InitSortMemory()
        {
            // Restores the saved sort from Cfg and reflects it in the column headers and the sort
            // button, without re-sorting any data.
            _sortKey = Cfg.SortKey;
            _sortAsc = Cfg.SortAsc;
            UpdateSortIndicators();
            UpdateSortButton();
        }
        private int CompareItems(FileItem a, FileItem b)
        {
            if (_listingType != "myshare")
            {
                // Folders come before files in every listing but "myshare", and since this returns
                // before the direction is applied, they stay first in descending order too.
                if (a.IsDir != b.IsDir) return a.IsDir ? -1 : 1;
            }
            int r;
            switch (_sortKey)
            {
                case "size": r = a.Size.CompareTo(b.Size); break;
                case "time": r = a.Time.CompareTo(b.Time); break;
                case "downloads": r = a.Downloads.CompareTo(b.Downloads); break;
                case "type": r = string.Compare(a.TypeText, b.TypeText, StringComparison.CurrentCulture); break;
                default: r = string.Compare(a.Name, b.Name, StringComparison.CurrentCulture); break;
            }
            // Ties are broken by name before the direction is applied: two 10-byte files "b" and
            // "a" sort "a" first ascending and "b" first descending.
            if (r == 0) r = string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
            return _sortAsc ? r : -r;
        }
        private void Header_Click(object sender, RoutedEventArgs e)
        {
            var d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is GridViewColumnHeader)) d = VisualTreeHelper.GetParent(d);
            var h = d as GridViewColumnHeader;
            if (h == null || h.Column == null) return;
            GridView gv = FileListView.View as GridView;
            if (gv == null) return;
            // Column indices 1 to 5 map to sort keys; column 0 and any others do nothing.
            int idx = gv.Columns.IndexOf(h.Column);
            string key;
            switch (idx)
            {
                case 1: key = "name"; break;
                case 2: key = "size"; break;
                case 3: key = "time"; break;
                case 4: key = "downloads"; break;
                case 5: key = "type"; break;
                default: key = ""; break;
            }
            if (key.Length == 0) return;
            // Clicking the column already sorted flips its direction, and clicking a new column
            // starts it ascending.
            if (_sortKey == key) _sortAsc = !_sortAsc; else { _sortKey = key; _sortAsc = true; }
            Cfg.SortKey = _sortKey;
            Cfg.SortAsc = _sortAsc;
            _page = 1;
            UpdateSortIndicators();
            UpdateSortMenu();
            if (_listingType == "folder" || _listingType == "myshare") UpdateClientPaging(); else ApplyFilter();
        }
        private void UpdateSortIndicators()
        {
            var gv = FileListView.View as GridView;
            // Needs at least six columns; headers 1 to 5 are rebuilt from localized base text,
            // with an arrow added on the sorted one, and column 0 is left untouched.
            if (gv == null || gv.Columns.Count < 6) return;
            string[] bases = new string[] { "", Lang.T("Col.Name", "名称"), Lang.T("Col.Size", "大小"), Lang.T("Col.UploadTime", "上传时间"), Lang.T("Col.Downloads", "下载量"), Lang.T("Col.Type", "类型") };
            string[] keys = new string[] { "", "name", "size", "time", "downloads", "type" };
            for (int i = 1; i < 6; i++)
            {
                string b = bases[i];
                if (_sortKey == keys[i]) b += _sortAsc ? " ▲" : " ▼";
                gv.Columns[i].Header = b;
            }
        }
        private void RecomputeTypeLabels()
        {
            if (_all == null) return;
            // Sorting by type compares these TypeText labels, so they are rebuilt for every item
            // from the current Lang strings.
            foreach (var f in _all) f.TypeText = f.IsDir ? Lang.T("Type.Folder", "文件夹") : TypeLabel(f.Ext);
        }
    }
}
