/*
 * Keeps an on-disk record of partly finished uploads, so a later upload of the same local file can
 * take up its earlier tracker and progress instead of starting over. Every public method takes the
 * Gate lock and reloads the whole JSON store. Methods that change it write the whole list back, so
 * nothing is cached in memory between calls. Find picks a resumable record, Touch replaces or adds
 * one as an upload advances, and Remove drops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace MeldeZa.Wpf
{
    /// <summary>
    /// 上传进度续传。
    /// 每个文件上传过程中把 (path -> tracker + done) 存起来：
    /// 下次同一个 path 且文件大小一致时，就能拿之前的 tracker
    /// 继续进度查询，**不会重开一轮上传**。
    ///
    /// 存储：%APPDATA%\MeldeZa\uploads.json
    /// {
    ///   "items": [
    ///     { "path": "...", "folder_id": "...", "total": 12345,
    ///       "tracker": "...", "done": 0, "file_ticks": 6373738...,
    ///       "updated": "2026-05-01 12:00:00" }
    ///   ]
    /// }
    /// </summary>
    internal static class UploadSessions
    {
        /// <summary>
        /// Per-user store under the roaming application data folder; Save creates the MeldeZa
        /// directory on first write, so a missing directory simply reads as no records.
        /// </summary>
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MeldeZa", "uploads.json");

        /// <summary>
        /// Serialises the load-modify-save sequences within this process; it does not coordinate
        /// with other processes using the same file.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Any read or parse error is logged and treated as an empty store; non-object items are
        /// skipped, and missing fields become "" or 0 through S and L.
        /// </summary>
        private static List<UploadSession> Load()
        {
            try
            {
                if (!File.Exists(StorePath)) return new List<UploadSession>();
                var ser = new JavaScriptSerializer();
                var root = ser.DeserializeObject(File.ReadAllText(StorePath)) as Dictionary<string, object>;
                if (root == null || !root.ContainsKey("items")) return new List<UploadSession>();
                var arr = root["items"] as object[];
                var list = new List<UploadSession>();
                if (arr != null)
                {
                    foreach (var o in arr)
                    {
                        var d = o as Dictionary<string, object>;
                        if (d == null) continue;
                        list.Add(new UploadSession
                        {
                            Path = S(d, "path"),
                            FolderId = S(d, "folder_id"),
                            Total = L(d, "total"),
                            Tracker = S(d, "tracker"),
                            Done = L(d, "done"),
                            FileTicks = L(d, "file_ticks"),
                            Updated = S(d, "updated"),
                        });
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Write("load uploads failed: " + ex.Message);
                return new List<UploadSession>();
            }
        }

        /// <summary>
        /// Replaces the whole file; errors are logged, not thrown, so a failed save loses only this
        /// update.
        /// </summary>
        private static void Save(List<UploadSession> list)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                var arr = new object[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    var s = list[i];
                    arr[i] = new Dictionary<string, object>
                    {
                        { "path", s.Path }, { "folder_id", s.FolderId },
                        { "total", s.Total }, { "tracker", s.Tracker },
                        { "done", s.Done }, { "file_ticks", s.FileTicks },
                        { "updated", s.Updated }
                    };
                }
                var root = new Dictionary<string, object> { { "items", arr } };
                File.WriteAllText(StorePath, new JavaScriptSerializer().Serialize(root));
            }
            catch (Exception ex)
            {
                Log.Write("save uploads failed: " + ex.Message);
            }
        }

        /// <summary>
        /// 找与本次上传匹配的续传记录：path 与 total 相同、已传一部分且有 tracker。
        /// folderId 与 file_ticks 也一致时直接返回；否则返回已传最多的那条（部分匹配）。
        /// </summary>
        public static UploadSession Find(string path, string folderId, long total, long ticks)
        {
            lock (Gate)
            {
                UploadSession partial = null;
                foreach (var s in Load())
                {
                    // Path is compared ignoring case and total exactly, so a record for a file
                    // whose size changed never matches.
                    if (s.Path == null || !s.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) continue;
                    if (s.Total != total) continue;
                    // 防止把还没开始传的 session（done=0）也认作可续：
                    // 续传只续真正传到一半的（发起上传时 PXP 崩了的残留）
                    if (s.Done <= 0 || s.Done >= total) continue;
                    if (string.IsNullOrEmpty(s.Tracker)) continue; // 没 tracker 没法 progress 查询
                    // Same folder (null and empty count as equal) plus same ticks returns at once.
                    // Otherwise the record with the most done is kept; e.g. done 300 and 700 of
                    // 1000 give the 700 one.
                    if ((s.FolderId ?? "") == (folderId ?? "") && s.FileTicks == ticks) return s;
                    if (partial == null || s.Done > partial.Done) partial = s;
                }
                // folder_id 不一致但大小匹配 —— 续传可能跨路径成功。
                if (partial != null)
                {
                    Log.Write("upload session partial match: " + System.IO.Path.GetFileName(path)
                        + " folderId=" + partial.FolderId + "/" + folderId
                        + " done=" + partial.Done + "/" + total);
                }
                // Null when no record passes the filters.
                return partial;
            }
        }

        /// <summary>更新/新建一条续传记录。</summary>
        public static void Touch(string path, string folderId, long total, long ticks, string tracker, long done)
        {
            lock (Gate)
            {
                var list = Load();
                // One record per (path, folder) pair: the old one is dropped and the new one
                // appended, so the list stays ordered by last update.
                list.RemoveAll(s => s.Path != null && s.Path.Equals(path, StringComparison.OrdinalIgnoreCase)
                                 && (s.FolderId ?? "") == (folderId ?? ""));
                list.Add(new UploadSession
                {
                    Path = path, FolderId = folderId, Total = total,
                    Tracker = tracker, Done = done, FileTicks = ticks,
                    Updated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                });
                // Keeps the 50 most recently touched records by removing from the front; e.g. 53
                // records lose the first 3.
                if (list.Count > 50) list.RemoveRange(0, list.Count - 50);
                Save(list);
            }
        }

        /// <summary>清除记录（避免下次又去续过期的）。</summary>
        public static void Remove(string path, string folderId)
        {
            lock (Gate)
            {
                var list = Load();
                int removed = list.RemoveAll(s => s.Path != null && s.Path.Equals(path, StringComparison.OrdinalIgnoreCase)
                                           && (s.FolderId ?? "") == (folderId ?? ""));
                // The file is rewritten only when a record matched.
                if (removed > 0) Save(list);
            }
        }

        /// <summary>当前保存的续传记录条数。</summary>
        public static int PendingCount()
        {
            // Counts every stored record, including ones Find would reject, such as done = 0.
            lock (Gate) return Load().Count;
        }

        /// <summary>
        /// Missing or null values become an empty string, never null.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        { return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : ""; }
        private static long L(Dictionary<string, object> d, string k)
        {
            long x;
            // Values are parsed from their string form; a missing key, null or non-integer text
            // gives 0.
            return d.ContainsKey(k) && long.TryParse(Convert.ToString(d[k]), out x) ? x : 0L;
        }
    }
}
