/*
 * Shows a text file read-only in a window. The constructor rejects items that are too large. On
 * Loaded, the bytes are fetched on a worker thread, either from the local path or from the PanApi
 * download URL, and then decoded. Any failure makes LoadText return null, and the dialog then
 * shows the load-failed message instead of content. CanPreview decides from the extension alone.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace MeldeZa.Wpf
{
    // 文本预览：与 PdfViewerDialog 一样，localPath 非空读本地文件，否则经下载地址取回内容
    public partial class TextViewerDialog : Window
    {
        private static readonly string[] Exts = { "txt", "md", "log", "ini", "cfg", "conf", "json", "xml", "csv", "yml", "yaml", "srt", "ass", "nfo", "bat", "cmd", "ps1", "sh", "py", "js", "css", "html", "htm", "cs", "java", "c", "cpp", "h", "sql" };
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes. The check is strictly greater, so a file of exactly
        /// that size is still previewed.
        /// </summary>
        private const long MaxBytes = 5L * 1024 * 1024;

        private readonly PanApi _api;
        private readonly FileItem _item;
        private readonly string _localPath;

        /// <summary>扩展名带不带点都行。</summary>
        public static bool CanPreview(string ext)
        {
            // Leading dots are stripped and the text is lowercased, so ".TXT" and "txt" both
            // match. A null extension becomes an empty string, which is not in Exts.
            return Array.IndexOf(Exts, (ext ?? "").TrimStart('.').ToLowerInvariant()) >= 0;
        }

        /// <summary>过大的文件直接抛出，调用方改为下载。</summary>
        public TextViewerDialog(PanApi api, FileItem item, string localPath = null)
        {
            if (item.Size > MaxBytes) throw new InvalidOperationException("text too large to preview: " + item.Size);
            InitializeComponent();
            _api = api;
            _item = item;
            _localPath = localPath;
            Title = item.Name + "  ·  " + Lang.T("TextView.Title", "查看文本");
            NameText.Text = item.Name + "  ·  " + item.SizeText;
            Loaded += async delegate
            {
                // LoadText blocks on file or network I/O, so it runs on the thread pool. The code
                // after the await resumes on the UI thread and can touch the controls.
                string text = await Task.Run(delegate { return LoadText(); });
                BusyText.Visibility = text == null ? Visibility.Visible : Visibility.Collapsed;
                if (text == null) BusyText.Text = Lang.T("TextView.LoadFailed", "无法读取该文件");
                else ContentBox.Text = text;
            };
        }

        private string LoadText()
        {
            try
            {
                byte[] bytes;
                if (!string.IsNullOrEmpty(_localPath)) bytes = File.ReadAllBytes(_localPath);
                else
                {
                    if (_api == null) return null;
                    string url = _api.GetDownloadUrl(_item.Id);
                    if (string.IsNullOrEmpty(url)) return null;
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                        bytes = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                }
                return Decode(bytes);
            }
            catch (Exception ex)
            {
                Log.Write("text preview failed: " + ex.Message);
                return null;
            }
        }

        // 有 BOM 按 BOM；否则先按 UTF-8 严格解码，不合法再按 GBK（中文 Windows 下常见的 ANSI 文本）
        private static string Decode(byte[] b)
        {
            // UTF8Encoding(false, true) throws on invalid bytes instead of substituting them, and
            // that exception triggers the GBK fallback. The final true lets a byte-order mark
            // override UTF-8.
            using (var r = new StreamReader(new MemoryStream(b), new UTF8Encoding(false, true), true))
            {
                try { return r.ReadToEnd(); }
                catch (DecoderFallbackException) { return Encoding.GetEncoding(936).GetString(b); }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
