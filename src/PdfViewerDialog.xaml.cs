/*
 * Shows a PDF inside a WPF window, one page at a time, with zoom, drag-to-pan, paging and an
 * external-open fallback. When the window has loaded, LoadBytes takes the bytes from a local path,
 * from ImageCache or by downloading the PanApi URL. LoadPdf then loads them into a WinRT
 * PdfDocument, and RenderPage turns the current page into a frozen BitmapImage. WinRT async calls
 * are bridged through AsTask overloads found by reflection and then blocked on. _page, _zoom and
 * _fit are shared by the paging, zoom and fit handlers, and rendering a page always returns to fit
 * mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace MeldeZa.Wpf
{
    public partial class PdfViewerDialog : Window
    {
        private static Type _extType;
        private readonly PanApi _api;
        private readonly FileItem _item;
        private readonly string _localPath;
        private byte[] _bytes;
        private PdfDocument _doc;
        private int _page = 0;
        private double _zoom = 1.0;
        private bool _fit = true;
        private bool _dragging;
        private Point _dragStart;
        private double _startX, _startY;
        /// <summary>
        /// Set for the whole of RenderPage, so that a call made while a render is running returns
        /// at once instead of nesting.
        /// </summary>
        private bool _rendering;

        /// <summary>
        /// Loads System.Runtime.WindowsRuntime on first use and caches its extension type, throwing
        /// if that type is missing.
        /// </summary>
        private static Type ExtType
        {
            get
            {
                if (_extType == null)
                {
                    Assembly asm = Assembly.Load("System.Runtime.WindowsRuntime");
                    _extType = asm.GetType("System.WindowsRuntimeSystemExtensions");
                    if (_extType == null) throw new InvalidOperationException("WindowsRuntime extensions not available");
                }
                return _extType;
            }
        }

        /// <summary>
        /// Finds the non-generic AsTask overload whose single parameter is an IAsyncAction, calls
        /// it statically and blocks until the action ends.
        /// </summary>
        private static void WaitAction(object op)
        {
            MethodInfo m = ExtType.GetMethods().First(x => x.Name == "AsTask" && !x.IsGenericMethod && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType.Name == "IAsyncAction");
            Task t = (Task)m.Invoke(null, new object[] { op });
            t.Wait();
        }

        /// <summary>
        /// Uses the generic AsTask overload for IAsyncOperation and closes it over T, so T must be
        /// the operation's result type or the invoke or the cast fails.
        /// </summary>
        private static T WaitResult<T>(object op)
        {
            MethodInfo m = ExtType.GetMethods().First(x => x.Name == "AsTask" && x.IsGenericMethod && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType.Name.StartsWith("IAsyncOperation"));
            MethodInfo g = m.MakeGenericMethod(typeof(T));
            Task<T> t = (Task<T>)g.Invoke(null, new object[] { op });
            t.Wait();
            return t.Result;
        }

        // localPath 非空时：直接从本地文件打开；为空时：走云端下载。
        public PdfViewerDialog(PanApi api, FileItem item, string localPath = null)
        {
            _localPath = localPath;
            InitializeComponent();
            _api = api;
            _item = item;
            // Sizing is best effort and any failure keeps the XAML defaults. On a 1920-wide work
            // area, 1920*0.92=1766.4 is capped at 1500, so Left = wa.Left+210.
            try
            {
                Rect wa = SystemParameters.WorkArea;
                this.Width = Math.Max(640, Math.Min(1500, wa.Width * 0.92));
                this.Height = Math.Max(460, Math.Min(1050, wa.Height * 0.92));
                this.Left = wa.Left + (wa.Width - this.Width) / 2;
                this.Top = wa.Top + (wa.Height - this.Height) / 2;
            }
            catch { }
            NameText.Text = item.Name;
            FitButton.Content = Lang.T("Pdf.Fit", "适应");
            ExternalButton.Content = Lang.T("Pdf.External", "外部打开");
            CloseButton.Content = Lang.T("Pdf.Close", "关闭");
            // By Loaded the Owner has a real size, so FitToOwner replaces the work-area size set
            // above before the PDF is loaded.
            this.Loaded += delegate
            {
                try { ThemeManager.ForceDarkTitleBar(this); } catch { }
                FitToOwner();
                BusyPanel.Visibility = Visibility.Visible;
                ErrorText.Visibility = Visibility.Collapsed;
                LoadPdf();
            };
        }

        private void LoadPdf()
        {
            try
            {
                // LoadBytes runs on a pool thread while this thread blocks for the result. Null or
                // empty means every source failed.
                _bytes = Task.Run(() => LoadBytes(_item)).GetAwaiter().GetResult();
                if (_bytes == null || _bytes.Length == 0)
                {
                    ShowError(Lang.T("Pdf.LoadFailed", "无法读取该 PDF 文件"));
                    return;
                }
                // 把整个文件载入一个内存流（作用域内持有），避免异步 WinRT 调用跨方法后把流释放了。
                var ms = new InMemoryRandomAccessStream();
                // StoreAsync commits the written bytes and FlushAsync flushes them. DetachStream
                // keeps ms open when the writer is disposed.
                using (var writer = new DataWriter(ms.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(_bytes);
                    WaitResult<uint>(writer.StoreAsync());
                    WaitResult<bool>(writer.FlushAsync());
                    writer.DetachStream();
                }
                // Writing left the position at the end, so it is rewound before the document reads
                // the stream.
                ms.Seek(0);
                this._doc = WaitResult<PdfDocument>(PdfDocument.LoadFromStreamAsync(ms));
                if (this._doc == null || this._doc.PageCount == 0)
                {
                    ShowError(Lang.T("Pdf.Empty", "该 PDF 没有页面"));
                    return;
                }
                this._page = 0;
                RenderPage();
            }
            catch (Exception e)
            {
                Log.Write("pdf load failed: " + e);
                ShowError(Lang.T("Pdf.Unsupported", "当前系统不支持 PDF 预览，可点「用外部程序打开」") + "\n" + e.Message);
            }
        }

        /// <summary>
        /// Sources are tried in order: the local path, the cache, then the download. A failed local
        /// read returns null with no fallback, and a cache failure falls through to the download.
        /// </summary>
        private byte[] LoadBytes(FileItem item)
        {
            // 本地文件：直接读
            if (!string.IsNullOrEmpty(_localPath))
            {
                try { return File.ReadAllBytes(_localPath); }
                catch { return null; }
            }
            // 先查本地缓存（避免重复下载）
            try
            {
                string cached = ImageCache.TryGet(item.Id, item.Time, "pdf");
                if (!string.IsNullOrEmpty(cached))
                {
                    Log.Write("pdf cache hit: " + item.Name);
                    return File.ReadAllBytes(cached);
                }
            }
            catch { }

            try
            {
                if (_api == null) return null;
                string url = _api.GetDownloadUrl(item.Id);
                if (string.IsNullOrEmpty(url)) return null;
                // Only non-empty downloads go into the cache under id, time and "pdf". Any
                // exception is logged and gives null.
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(120);
                    var bytes = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                    if (bytes != null && bytes.Length > 0)
                        ImageCache.Put(item.Id, item.Time, "pdf", bytes);
                    return bytes;
                }
            }
            catch (Exception e)
            {
                Log.Write("pdf download failed: " + e.Message);
                return null;
            }
        }

        private void RenderPage()
        {
            if (_doc == null || _rendering) return;
            _rendering = true;
            try
            {
                BusyPanel.Visibility = Visibility.Visible;
                PageImage.Source = null;
                // _page is zero-based and kept in range by LoadPdf and GoPage before the uint
                // cast.
                var page = _doc.GetPage((uint)_page);
                // Width is twice the page width, clamped to 600..4000 pixels. A 612-wide page
                // gives 1224, a 250-wide page gives 500, raised to 600, and a 3000-wide page gives
                // 4000.
                int wantedPixels = (int)Math.Min(4000, Math.Max(600, page.Size.Width * 2.0));
                var options = new PdfPageRenderOptions();
                options.DestinationWidth = (uint)wantedPixels;
                var ras = new InMemoryRandomAccessStream();
                WaitAction(page.RenderToStreamAsync(ras, options));
                page.Dispose();
                ras.Seek(0);
                var reader = new DataReader(ras.GetInputStreamAt(0));
                // Loads the whole rendered stream so that ReadBytes can copy every encoded byte
                // into data.
                WaitResult<uint>(reader.LoadAsync((uint)ras.Size));
                byte[] data = new byte[ras.Size];
                reader.ReadBytes(data);
                reader.Dispose();
                ras.Dispose();
                var bmp = new BitmapImage();
                using (var ms = new MemoryStream(data))
                {
                    bmp.BeginInit();
                    // OnLoad decodes during EndInit, so the MemoryStream can be disposed when the
                    // using block ends. Freeze then makes the bitmap read-only.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                bmp.Freeze();
                PageImage.Source = bmp;
                PageText.Text = (_page + 1) + " / " + _doc.PageCount;
                PrevPageButton.IsEnabled = _page > 0;
                NextPageButton.IsEnabled = _page < (int)_doc.PageCount - 1;
                BusyPanel.Visibility = Visibility.Collapsed;
                ErrorText.Visibility = Visibility.Collapsed;
                // Every newly rendered page goes back to fit mode and drops any manual zoom.
                _fit = true;
                ApplyFit();
                // The first ApplyFit can return early while layout sizes are still zero. This
                // second one runs after layout at Loaded priority.
                this.Dispatcher.BeginInvoke(new Action(ApplyFit), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception e)
            {
                Log.Write("pdf render failed: " + e.Message);
                ShowError(Lang.T("Pdf.RenderFailed", "页面渲染失败") + "\n" + e.Message);
            }
            finally { _rendering = false; }
        }

        private void ShowError(string text)
        {
            BusyPanel.Visibility = Visibility.Collapsed;
            ErrorText.Text = text;
            ErrorText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Scales the image to fit inside ViewHost with a 24-pixel margin. For a 1224x1584 image
        /// and an 800x900 host, min(776/1224, 876/1584) gives 0.553.
        /// </summary>
        private void ApplyFit()
        {
            if (PageImage.Source == null) return;
            double iw = PageImage.Source.Width;
            double ih = PageImage.Source.Height;
            double vw = ViewHost.ActualWidth - 24;
            double vh = ViewHost.ActualHeight - 24;
            // Before layout, ActualWidth or ActualHeight can be 0, and the previous zoom is then
            // kept.
            if (iw <= 0 || ih <= 0 || vw <= 0 || vh <= 0) return;
            _zoom = Math.Min(vw / iw, vh / ih);
            if (_zoom <= 0) _zoom = 1.0;
            ScaleT.ScaleX = _zoom;
            ScaleT.ScaleY = _zoom;
        }

        /// <summary>
        /// Refits on resize only while in fit mode. Any manual zoom turns _fit off.
        /// </summary>
        private void View_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_fit) ApplyFit();
        }

        private void View_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the event is left unhandled, so the wheel goes on to other handlers.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            _fit = false;
            // Each notch multiplies or divides by 1.12, so two notches up from 1.0 give 1.2544.
            // The result is then clamped to 0.2..6.0.
            _zoom *= e.Delta > 0 ? 1.12 : 1 / 1.12;
            _zoom = Math.Max(0.2, Math.Min(6.0, _zoom));
            ScaleT.ScaleX = _zoom;
            ScaleT.ScaleY = _zoom;
            e.Handled = true;
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            _fit = false;
            // Steps by 1.2 up to 6.0, so 5.5 becomes 6.0 instead of 6.6.
            _zoom = Math.Min(6.0, _zoom * 1.2);
            ScaleT.ScaleX = _zoom;
            ScaleT.ScaleY = _zoom;
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            _fit = false;
            // Steps down by 1.2 to no less than 0.2.
            _zoom = Math.Max(0.2, _zoom / 1.2);
            ScaleT.ScaleX = _zoom;
            ScaleT.ScaleY = _zoom;
        }

        private void Fit_Click(object sender, RoutedEventArgs e)
        {
            _fit = true;
            ApplyFit();
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e) { GoPage(-1); }

        private void NextPage_Click(object sender, RoutedEventArgs e) { GoPage(1); }

        private void GoPage(int delta)
        {
            if (_doc == null) return;
            int np = _page + delta;
            // Steps outside the pages are ignored. On the first page, delta -1 gives -1 and
            // nothing renders.
            if (np < 0 || np >= (int)_doc.PageCount) return;
            _page = np;
            RenderPage();
        }

        /// <summary>
        /// Preview keys arrive before focused controls can take them. The zoom handlers accept null
        /// arguments because they never read them.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { Close(); return; }
            if (e.Key == Key.Left || e.Key == Key.PageUp) { GoPage(-1); e.Handled = true; }
            else if (e.Key == Key.Right || e.Key == Key.PageDown || e.Key == Key.Space) { GoPage(1); e.Handled = true; }
            else if (e.Key == Key.Add || e.Key == Key.OemPlus) { ZoomIn_Click(null, null); e.Handled = true; }
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus) { ZoomOut_Click(null, null); e.Handled = true; }
        }

        /// <summary>
        /// Needs PageImage's RenderTransform to be a TranslateTransform. Capturing the mouse keeps
        /// moves and the release coming in after the pointer leaves ViewHost.
        /// </summary>
        private void View_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (PageImage.Source == null) return;
            _dragging = true;
            _dragStart = e.GetPosition(ViewHost);
            var t = (TranslateTransform)PageImage.RenderTransform;
            _startX = t.X;
            _startY = t.Y;
            ViewHost.CaptureMouse();
        }

        private void View_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            Point p = e.GetPosition(ViewHost);
            var t = (TranslateTransform)PageImage.RenderTransform;
            // The offset is the offset at press time plus the pointer's movement, so a start X of
            // 10 and a drag 30 pixels right give 40.
            t.X = _startX + (p.X - _dragStart.X);
            t.Y = _startY + (p.Y - _dragStart.Y);
        }

        private void View_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _dragging = false;
            ViewHost.ReleaseMouseCapture();
        }

        /// <summary>
        /// Writes the loaded bytes to a MeldeZa folder under the temp path, overwriting any file of
        /// the same name, and hands the path to Process.Start. Does nothing if no bytes were
        /// loaded, and failures are only logged.
        /// </summary>
        private void External_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_bytes == null || _bytes.Length == 0) return;
                string dir = Path.Combine(Path.GetTempPath(), "MeldeZa");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, SafeName(_item.Name));
                File.WriteAllBytes(file, _bytes);
                System.Diagnostics.Process.Start(file);
            }
            catch (Exception ex)
            {
                Log.Write("pdf external open failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces invalid file-name characters with '_' and adds ".pdf" unless the name already
        /// ends with it in any letter case. "a/b" becomes "a_b.pdf", while "Report.PDF" is kept as
        /// it is.
        /// </summary>
        private static string SafeName(string name)
        {
            string n = string.IsNullOrEmpty(name) ? "document.pdf" : name;
            foreach (char c in Path.GetInvalidFileNameChars())
                n = n.Replace(c, '_');
            if (!n.ToLowerInvariant().EndsWith(".pdf"))
                n += ".pdf";
            return n;
        }

        /// <summary>按 Owner 的大小设置窗口尺寸，并居中于 Owner，使弹窗看起来像是主窗口的子窗口。</summary>
        private void FitToOwner()
        {
            try
            {
                if (Owner == null) { UseDefaultSize(); return; }
                // An 1200x800 owner gives 1128x752 at Owner.Left+36, Owner.Top+24.
                double w = Math.Min(1400, Math.Max(560, Owner.ActualWidth * 0.94));
                double h = Math.Min(1000, Math.Max(400, Owner.ActualHeight * 0.94));
                this.Width = w;
                this.Height = h;
                // Max(0, …) keeps a dialog wider than its owner, such as 560 wide against a
                // 500-wide owner, on the owner's left edge instead of left of it.
                Left = Owner.Left + Math.Max(0, (Owner.ActualWidth - w) / 2.0);
                Top = Owner.Top + Math.Max(0, (Owner.ActualHeight - h) / 2.0);
            }
            catch { }
        }

        /// <summary>
        /// Used when there is no owner. Left and Top stay as the constructor centred them for the
        /// work-area size.
        /// </summary>
        private void UseDefaultSize()
        {
            this.Width = 900;
            this.Height = 700;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
