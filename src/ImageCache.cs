/*
 * Size-capped file caches under the roaming application data folder, one subfolder per DiskCache.
 * Each entry's name joins the item id, the ticks of its timestamp and an extension. ImageCache and
 * ThumbCache each wrap one static DiskCache with its own folder and cap, and every Put trims the
 * folder back under that cap.
 */
using System;
using System.IO;
using System.Linq;

namespace MeldeZa.Wpf
{
    /// <summary>
    /// 磁盘缓存：%APPDATA%\MeldeZa\&lt;目录&gt;\&lt;id&gt;_&lt;时间刻度&gt;.&lt;扩展名&gt;。
    /// 文件时间变了就是另一份缓存；超过上限时先删最旧的。
    /// </summary>
    internal class DiskCache
    {
        private readonly string _sub;
        private readonly long _capBytes;
        private readonly object _gate = new object();

        public DiskCache(string sub, int capMB)
        {
            _sub = sub;
            _capBytes = capMB * 1024L * 1024L;
        }

        private string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeZa", _sub); }
        }

        // 扩展名与 FileItem.Ext 同形：小写、不带点
        private string FileOf(string id, DateTime time, string ext)
        {
            // A changed timestamp gives a different name, so an updated item misses the cache and
            // is stored again; the stale file remains until Trim removes it.
            return Path.Combine(Dir, id + "_" + time.Ticks + "." + ext);
        }

        /// <summary>命中返回绝对路径，否则 null。</summary>
        public string TryGet(string id, DateTime time, string ext)
        {
            string f = FileOf(id, time, ext);
            return File.Exists(f) ? f : null;
        }

        public string Put(string id, DateTime time, string ext, byte[] data)
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Dir);
                string f = FileOf(id, time, ext);
                // The new file counts toward the total. A single file larger than the cap is the
                // last one Trim deletes, so the returned path may no longer exist.
                File.WriteAllBytes(f, data);
                Trim();
                return f;
            }
        }

        private FileInfo[] Files()
        {
            return Directory.Exists(Dir) ? new DirectoryInfo(Dir).GetFiles() : new FileInfo[0];
        }

        public long Size() { return Files().Sum(f => f.Length); }

        public int Count() { return Files().Length; }

        /// <summary>删光，返回删掉的个数。</summary>
        public int Clear()
        {
            int n = 0;
            lock (_gate)
                foreach (var f in Files())
                    try { f.Delete(); n++; } catch { }
            return n;
        }

        /// <summary>超过上限时从最旧的删起。</summary>
        public void Trim()
        {
            lock (_gate)
            {
                // Files are deleted oldest write first until the total fits; with a 300 MB cap and
                // 310 MB stored, old files go until 300 MB or less remains.
                long total = Size();
                foreach (var f in Files().OrderBy(x => x.LastWriteTimeUtc))
                {
                    if (total <= _capBytes) break;
                    // A file that cannot be deleted keeps its size in the total, and the loop
                    // moves on to newer files.
                    try { f.Delete(); total -= f.Length; } catch { }
                }
            }
        }
    }

    /// <summary>图片与 PDF 预览的原文件缓存，上限 500 MB。</summary>
    internal static class ImageCache
    {
        private static readonly DiskCache C = new DiskCache("imagecache", 500);

        public static string TryGet(string id, DateTime time, string ext) { return C.TryGet(id, time, ext); }
        public static string Put(string id, DateTime time, string ext, byte[] data) { return C.Put(id, time, ext, data); }
        public static long Size() { return C.Size(); }
        public static int Count() { return C.Count(); }
        public static int Clear() { return C.Clear(); }
        public static void Trim() { C.Trim(); }
    }

    /// <summary>列表缩略图缓存，上限 300 MB。</summary>
    internal static class ThumbCache
    {
        private static readonly DiskCache C = new DiskCache("thumbcache", 300);

        public static string TryGet(string id, DateTime time) { return C.TryGet(id, time, "jpg"); }
        public static string Put(string id, DateTime time, byte[] data) { return C.Put(id, time, "jpg", data); }
        public static long Size() { return C.Size(); }
        public static int Count() { return C.Count(); }
        public static int Clear() { return C.Clear(); }
        public static void Trim() { C.Trim(); }
    }
}
