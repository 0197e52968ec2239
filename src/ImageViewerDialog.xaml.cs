/*
 * Shows pictures from a list of file items one at a time, with fit, actual-size and zoom modes,
 * drag panning, previous/next navigation and saving. LoadCurrent first checks an in-memory table
 * of decoded bitmaps keyed by item id. On a miss, Fetch runs on a worker thread and reads the
 * bytes from the disk image cache or downloads them through the api's download URL; the
 * continuation returns to the dispatcher and decodes them with ShowImage. _bitmap holds the
 * picture on screen, and every view, zoom and save handler reads it, while _fit and _zoom record
 * the active mode. ShowLocal shows a file from disk without touching the item list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace MeldeZa.Wpf
{
    public partial class ImageViewerDialog : Window
    {
        private readonly PanApi _api;
        /// <summary>
        /// Items the dialog pages through; never null after construction, but may be empty.
        /// </summary>
        private readonly List<FileItem> _items;
        /// <summary>
        /// Kept within 0..Count-1 by the constructor and the prev/next handlers, and 0 for an empty
        /// list.
        /// </summary>
        private int _index;
        /// <summary>
        /// The picture on screen, or null while loading or after a failure; zoom, pan, fit and save
        /// do nothing while it is null.
        /// </summary>
        private BitmapSource _bitmap;
        /// <summary>
        /// Decoded bitmaps by item id, so returning to an item skips fetching and decoding. Every
        /// access takes a lock on it, and ShowImage empties it once it holds more than 12 entries.
        /// </summary>
        private readonly Dictionary<string, BitmapSource> _decoded = new Dictionary<string, BitmapSource>();

        /// <summary>
        /// Scale applied through ScaleT, clamped to 0.05..8 by wheel and keyboard zoom.
        /// </summary>
        private double _zoom = 1.0;
        /// <summary>
        /// True while the picture is scaled to the viewport; only in this mode does a resize
        /// trigger a refit.
        /// </summary>
        private bool _fit = true;
        private bool _dragging;
        /// <summary>
        /// Pointer position and scroll offsets captured at mouse down; panning moves by the
        /// difference from them.
        /// </summary>
        private Point _dragStart;
        private double _moveStartX, _moveStartY;

        public ImageViewerDialog(PanApi api, List<FileItem> items, int index)
        {
            InitializeComponent();
            _api = api;
            _items = items ?? new List<FileItem>();
            // Clamps the start index: 5 with 3 items becomes 2, -1 becomes 0, and an empty list
            // gives Max(0, -1) = 0.
            _index = Math.Max(0, Math.Min(index, _items.Count - 1));
            try
            {
                var wa = SystemParameters.WorkArea;
                // Takes 85% of the work area, clamped to 560..1600 by 420..1000, then centres it;
                // a 1920×1040 work area gives 1600×884.
                Width = Math.Max(560.0, Math.Min(1600.0, wa.Width * 0.85));
                Height = Math.Max(420.0, Math.Min(1000.0, wa.Height * 0.85));
                Left = wa.Left + (wa.Width - Width) / 2.0;
                Top = wa.Top + (wa.Height - Height) / 2.0;
            }
            catch { }
            // The first load waits for Loaded, by which time the window has been laid out, because
            // ApplyFit sizes the picture from the scroll viewport.
            Loaded += (s, e) => { ThemeManager.ForceDarkTitleBar(this); UpdateNav(); LoadCurrent(); };
        }

        private void UpdateNav()
        {
            // With zero or one item both buttons are hidden; otherwise they stay visible and are
            // disabled and dimmed at either end of the list.
            bool single = _items.Count <= 1;
            PrevButton.Visibility = single ? Visibility.Collapsed : Visibility.Visible;
            NextButton.Visibility = single ? Visibility.Collapsed : Visibility.Visible;
            PrevButton.IsEnabled = _index > 0;
            NextButton.IsEnabled = _index < _items.Count - 1;
            PrevButton.Opacity = PrevButton.IsEnabled ? 1.0 : 0.35;
            NextButton.Opacity = NextButton.IsEnabled ? 1.0 : 0.35;
        }

        private void LoadCurrent()
        {
            if (_items.Count == 0) return;
            FileItem item = _items[_index];
            NameText.Text = item.Name;
            InfoText.Text = item.SizeText;
            Title = item.Name + "  ·  " + Lang.T("Img.Title", "查看图片");
            // Clearing the old picture and _bitmap first leaves zoom, pan and save inert until the
            // new picture arrives.
            Preview.Source = null;
            _bitmap = null;
            ErrorText.Visibility = Visibility.Collapsed;
            BusyPanel.Visibility = Visibility.Visible;
            BusyText.Text = Lang.T("Img.Loading", "正在加载图片…");

            string key = item.Id;
            BitmapSource cached;
            lock (_decoded)
                _decoded.TryGetValue(key, out cached);
            // A decoded hit is shown at once and refitted without waiting for the worker thread.
            if (cached != null)
            {
                Preview.Source = cached;
                _bitmap = cached;
                BusyPanel.Visibility = Visibility.Collapsed;
                InfoText.Text = string.Format("{0}  ·  {1}×{2}", item.SizeText, cached.PixelWidth, cached.PixelHeight);
                _fit = true;
                ApplyFit();
                System.Threading.Tasks.Task.Run(() => Fetch(item));
                return;
            }
            // On a miss, the bytes are fetched off the UI thread and decoded back on the
            // dispatcher.
            System.Threading.Tasks.Task.Run(() => Fetch(item)).ContinueWith(t =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // If the user has moved to another item while this fetch ran, the result is
                    // dropped so it cannot replace the picture now shown.
                    if (_index >= _items.Count || _items[_index] != item) return;
                    // A null result means Fetch gave up without throwing, so t.Exception is null
                    // and only the message prefix is shown; the || keeps t.Result from being read
                    // on a faulted task.
                    if (t.IsFaulted || t.Result == null)
                    {
                        BusyPanel.Visibility = Visibility.Collapsed;
                        ErrorText.Text = Lang.T("Img.Failed", "图片加载失败：")
                                          + (t.Exception != null ? t.Exception.GetBaseException().Message : "");
                        ErrorText.Visibility = Visibility.Visible;
                        return;
                    }
                    ShowImage(t.Result);
                }));
            });
        }

        /// <summary>
        /// Runs on a worker thread and returns the image bytes or null; every failure inside is
        /// logged and turned into null.
        /// </summary>
        private byte[] Fetch(FileItem item)
        {
            if (item == null) return null;
            try
            {
                // Looks up the disk cache by id, time and extension; a read failure is logged and
                // falls through to downloading.
                string cached = ImageCache.TryGet(item.Id, item.Time, item.Ext);
                if (!string.IsNullOrEmpty(cached))
                {
                    Log.Write("image cache hit: " + item.Name);
                    return File.ReadAllBytes(cached);
                }
            }
            catch (Exception cex)
            {
                Log.Write("image cache read failed: " + cex.Message);
            }
            try
            {
                if (_api == null) return null;
                string url = _api.GetDownloadUrl(item.Id);
                if (string.IsNullOrEmpty(url)) return null;
                // Blocking waits are used here since the method already runs off the UI thread;
                // the request is limited to 60 seconds.
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(60);
                    // ResponseHeadersRead returns once the headers arrive; the body is then copied
                    // into memory in full.
                    using (var response = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode) return null;
                        using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            byte[] data = ms.ToArray();
                            // Stores the bytes in the disk cache under the same key before
                            // returning them.
                            ImageCache.Put(item.Id, item.Time, item.Ext, data);
                            Log.Write("image downloaded and cached: " + item.Name + " (" + data.Length + " bytes)");
                            return data;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("image preview failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Called on the UI thread after the caller has checked that _index still points at the
        /// item these bytes belong to.
        /// </summary>
        private void ShowImage(byte[] bytes)
        {
            try
            {
                using (var ms = new MemoryStream(bytes))
                {
                    var src = new BitmapImage();
                    src.BeginInit();
                    // OnLoad decodes all pixels during EndInit, so the memory stream can be
                    // disposed when the using block ends; Freeze makes the bitmap read-only.
                    src.CacheOption = BitmapCacheOption.OnLoad;
                    src.StreamSource = ms;
                    src.EndInit();
                    src.Freeze();
                    _bitmap = src;
                }
                lock (_decoded)
                {
                    if (_items.Count > _index) _decoded[_items[_index].Id] = _bitmap;
                    // The bound is applied after adding, so the 13th distinct item empties the
                    // whole table, its own entry included, and later visits decode again.
                    if (_decoded.Count > 12) _decoded.Clear();
                }
                Preview.Source = _bitmap;
                BusyPanel.Visibility = Visibility.Collapsed;
                // Shows size text with pixel dimensions, for example "1.2 MB  ·  4000×3000".
                InfoText.Text = string.Format("{0}  ·  {1}×{2}", _items[_index].SizeText, _bitmap.PixelWidth, _bitmap.PixelHeight);
                _fit = true;
                ApplyFit();
            }
            catch (Exception ex)
            {
                // A decode failure shows a message in the dialog instead of propagating.
                BusyPanel.Visibility = Visibility.Collapsed;
                ErrorText.Text = Lang.T("Img.DecodeFailed", "无法显示该图片（格式不支持）");
                ErrorText.Visibility = Visibility.Visible;
                Log.Write("image decode failed: " + ex.Message);
            }
        }

        private void View_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only fit mode follows resizes, so a zoomed or actual-size view keeps its scale.
            if (_fit && _bitmap != null) ApplyFit();
        }

        /// <summary>
        /// Requires an absolute path, since the Uri is built with UriKind.Absolute; any failure is
        /// only logged, leaving the busy panel as it was.
        /// </summary>
        public void ShowLocal(string path)
        {
            try
            {
                var src = new BitmapImage();
                src.BeginInit();
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.UriSource = new Uri(path, UriKind.Absolute);
                src.EndInit();
                src.Freeze();
                _bitmap = src;
                Preview.Source = src;
                BusyPanel.Visibility = Visibility.Collapsed;
                NameText.Text = System.IO.Path.GetFileName(path);
                InfoText.Text = string.Format("{0}×{1}", src.PixelWidth, src.PixelHeight);
                _fit = true;
                // The fit is queued at Loaded priority so it runs after layout has given the
                // viewport a size.
                Dispatcher.BeginInvoke(new Action(ApplyFit), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                Log.Write("show local image failed: " + ex.Message);
            }
        }

        private void ApplyFit()
        {
            if (_bitmap == null) return;
            _fit = true;
            _zoom = 1.0;
            ScaleT.ScaleX = 1.0;
            ScaleT.ScaleY = 1.0;
            Preview.Stretch = System.Windows.Media.Stretch.Uniform;
            // Limits the picture to the viewport less a 24-pixel margin, at least 64. A 1000×700
            // viewport allows 976×676, so a 4000×3000 picture is scaled by min(0.244, 0.225) to
            // about 901×676.
            Preview.MaxWidth = Math.Max(64.0, Scroll.ViewportWidth - 24.0);
            Preview.MaxHeight = Math.Max(64.0, Scroll.ViewportHeight - 24.0);
            // NaN restores automatic sizing, so the Max limits alone decide the size.
            Preview.Width = double.NaN;
            Preview.Height = double.NaN;
            Scroll.ScrollToHorizontalOffset(0);
            Scroll.ScrollToVerticalOffset(0);
        }

        private void ApplyActual()
        {
            if (_bitmap == null) return;
            // Actual size turns off fit and resets the transform and _zoom, so the next wheel step
            // starts from 1.
            _fit = false;
            _zoom = 1.0;
            ScaleT.ScaleX = 1.0;
            ScaleT.ScaleY = 1.0;
            Preview.Stretch = System.Windows.Media.Stretch.None;
            Preview.MaxWidth = double.PositiveInfinity;
            Preview.MaxHeight = double.PositiveInfinity;
            Preview.Width = _bitmap.PixelWidth;
            Preview.Height = _bitmap.PixelHeight;
            Scroll.ScrollToHorizontalOffset(0);
            Scroll.ScrollToVerticalOffset(0);
        }

        private void View_Wheel(object sender, MouseWheelEventArgs e)
        {
            if (_bitmap == null) return;
            // Each notch multiplies by 1.15 or divides by it; two notches up from 1.0 give 1.3225.
            double factor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;
            _zoom = Math.Max(0.05, Math.Min(8.0, _zoom * factor));
            _fit = false;
            // The element is set to the bitmap's pixel size and the transform alone applies the
            // zoom, replacing any fit limits.
            Preview.Stretch = System.Windows.Media.Stretch.Fill;
            Preview.MaxWidth = double.PositiveInfinity;
            Preview.MaxHeight = double.PositiveInfinity;
            Preview.Width = _bitmap.PixelWidth;
            Preview.Height = _bitmap.PixelHeight;
            ScaleT.ScaleX = _zoom;
            ScaleT.ScaleY = _zoom;
            // Marking the wheel event handled keeps it for zooming rather than also scrolling the
            // view.
            e.Handled = true;
        }

        private void View_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_bitmap == null) return;
            _dragging = true;
            // Positions are taken relative to Scroll, which does not move with its content, so the
            // difference is pure pointer movement.
            _dragStart = e.GetPosition(Scroll);
            _moveStartX = Scroll.HorizontalOffset;
            _moveStartY = Scroll.VerticalOffset;
            // Capture keeps move and up events arriving while the pointer is outside the viewport.
            Scroll.CaptureMouse();
            Scroll.Cursor = Cursors.SizeAll;
        }

        private void View_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            Point p = e.GetPosition(Scroll);
            // The content follows the pointer: dragging 50 pixels to the right lowers the
            // horizontal offset by 50.
            Scroll.ScrollToHorizontalOffset(_moveStartX - (p.X - _dragStart.X));
            Scroll.ScrollToVerticalOffset(_moveStartY - (p.Y - _dragStart.Y));
        }

        private void View_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releases capture and resets the cursor whether or not a drag was in progress.
            _dragging = false;
            Scroll.ReleaseMouseCapture();
            Scroll.Cursor = Cursors.Arrow;
        }

        private void Fit_Click(object sender, RoutedEventArgs e)
        {
            _fit = true;
            ApplyFit();
        }

        private void Actual_Click(object sender, RoutedEventArgs e)
        {
            ApplyActual();
        }

        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            if (_index <= 0) return;
            _index--;
            UpdateNav();
            LoadCurrent();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (_index >= _items.Count - 1) return;
            _index++;
            UpdateNav();
            LoadCurrent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_bitmap == null) return;
            // A picture from ShowLocal may have no item behind it; NameText then holds its name.
            string name = _index < _items.Count ? _items[_index].Name : NameText.Text;
            var dialog = new SaveFileDialog
            {
                // WebP cannot be written here, so a .webp picture is offered as .png.
                FileName = Path.GetExtension(name).ToLowerInvariant() == ".webp" ? Path.ChangeExtension(name, ".png") : name,
                Filter = "图片文件|*.jpg;*.jpeg;*.png;*.gif;*.bmp|所有文件|*.*"
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                BitmapEncoder encoder;
                // The encoder is chosen from the extension the user typed. Anything other than
                // png, bmp or gif is written as JPEG at quality 92, with .jpg added to the name
                // unless it already ends in .jpg or .jpeg.
                string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                if (ext == ".png") encoder = new PngBitmapEncoder();
                else if (ext == ".bmp") encoder = new BmpBitmapEncoder();
                else if (ext == ".gif") encoder = new GifBitmapEncoder();
                else
                {
                    encoder = new JpegBitmapEncoder { QualityLevel = 92 };
                    // A name typed without an extension, such as "photo", is saved as "photo.jpg";
                    // "photo.tiff" becomes "photo.tiff.jpg".
                    if (ext != ".jpg" && ext != ".jpeg") dialog.FileName += ".jpg";
                }
                // Encodes the bitmap at its pixel size, independent of the current zoom.
                encoder.Frames.Add(BitmapFrame.Create(_bitmap));
                using (var file = File.Create(dialog.FileName))
                    encoder.Save(file);
                // Reports the final path, including any .jpg added above.
                MessageBox.Show(Lang.T("Img.Saved", "已保存到：") + dialog.FileName,
                    Lang.T("Img.Title", "查看图片"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.T("Img.SaveFailed", "保存失败：") + ex.Message, Lang.T("Img.Title", "查看图片"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the tunnelling preview event, so the keys act before any focused control
            // sees them. The arrows reuse the prev/next handlers, which ignore their arguments;
            // both plus and minus keys zoom by 1.2, and 0 refits.
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            else if (e.Key == Key.Left) { Prev_Click(null, null); e.Handled = true; }
            else if (e.Key == Key.Right) { Next_Click(null, null); e.Handled = true; }
            else if (e.Key == Key.OemPlus || e.Key == Key.Add) { ZoomBy(1.2); e.Handled = true; }
            else if (e.Key == Key.OemMinus || e.Key == Key.Subtract) { ZoomBy(1.0 / 1.2); e.Handled = true; }
            else if (e.Key == Key.D0) { _fit = true; ApplyFit(); e.Handled = true; }
        }

        /// <summary>
        /// Changes only the scale and _zoom, keeping the current Stretch and size limits, so
        /// zooming from fit mode scales the fitted size rather than the pixel size.
        /// </summary>
        private void ZoomBy(double factor)
        {
            if (_bitmap == null) return;
            _zoom = Math.Max(0.05, Math.Min(8.0, _zoom * factor));
            _fit = false;
            ScaleT.ScaleX = _zoom;
            ScaleT.ScaleY = _zoom;
        }
    }
}
