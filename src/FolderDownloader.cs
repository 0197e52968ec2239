/*
 * Copies a remote folder tree to local disk in two passes. Collect walks the listings recursively
 * through PanApi and builds a flat list of cleaned relative paths paired with file ids. Download
 * then fetches a URL for each entry and streams it to a file under the destination root. Safe
 * cleans each path segment and Unique adds numbered suffixes, so no two entries map to the same
 * local file. Everything runs synchronously on the calling thread, and the first failure throws
 * and stops the remaining files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace MeldeZa.Wpf
{
    /// <summary>
    /// 文件夹下载（客户端逐文件下载：先递归清点文件列表，再逐个文件下载到本地）。
    /// </summary>
    internal static class FolderDownloader
    {
        /// <summary>
        /// 下载 folderId 文件夹内所有文件到 destRoot 下（保留相对路径）。
        /// progress(currentRelPath, doneCount, totalCount)。返回成功下载的文件数。
        /// </summary>
        public static int Download(PanApi api, string folderId, string destRoot, Action<string, int, int> progress)
        {
            // 1) 递归清点：[ (相对路径, fileId), ... ]
            var files = new List<KeyValuePair<string, string>>();
            // The root enters at depth 0 with an empty prefix, so every collected key is relative
            // to destRoot and uses '/' between segments.
            Collect(api, folderId, "", files, 0);
            // A listing whose entries are all in trash counts as empty too.
            if (files.Count == 0) throw new Exception("该文件夹是空的");

            int done = 0;
            // Normalised root with exactly one trailing separator, used only for the containment
            // check; e.g. C:\dl becomes C:\dl\, so a key resolving into C:\dl2\x fails the prefix
            // test.
            string rootFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(destRoot) ? "." : destRoot)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            using (var http = new HttpClient())
            {
                // One client serves all files, and this limit applies to each request.
                http.Timeout = TimeSpan.FromMinutes(60);
                foreach (var kv in files)
                {
                    // destPath is where the file is actually written and is built from destRoot as
                    // given; destFull below serves only the check.
                    string destPath = System.IO.Path.Combine(destRoot, kv.Key.Replace('/', System.IO.Path.DirectorySeparatorChar));
                    string destFull = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootFull, kv.Key.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                    // Rejects any key whose resolved path leaves the root; the comparison ignores
                    // case.
                    if (!destFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("文件路径超出下载目录：" + kv.Key);
                    string dir = System.IO.Path.GetDirectoryName(destPath);
                    // Creates every missing parent folder of the file.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    string url = api.GetDownloadUrl(kv.Value);
                    // Only headers are awaited, so the body is streamed to disk instead of being
                    // buffered in memory; GetResult blocks to keep the method synchronous.
                    using (var resp = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                    {
                        // A non-success status throws and ends the loop; files already written
                        // stay on disk.
                        resp.EnsureSuccessStatusCode();
                        using (var src = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            src.CopyTo(dst);
                    }
                    done++;
                    // After the third of ten files, for example, this reports (key, 3, 10).
                    if (progress != null) progress(kv.Key, done, files.Count);
                }
            }
            // A full pass returns files.Count, since a failing file throws instead of being
            // skipped.
            return done;
        }

        // 递归收集文件（最多 20 层）
        private static void Collect(PanApi api, string folderId, string rel, List<KeyValuePair<string, string>> files, int depth)
        {
            // The root is depth 0, so folders more than 20 levels below it are silently left out.
            if (depth > 20) return;
            ApiResult r = api.FolderListing(folderId);
            // A failed listing at any level aborts the whole download before any file is fetched.
            if (!r.Success) throw new Exception("列目录失败：" + r.Message);
            var data = r.Data;
            var folders = data == null ? null : PanApi.List(data, "folders");
            var fileList = data == null ? null : PanApi.List(data, "files");
            if (folders != null)
                foreach (var f in folders)
                {
                    var od = f as Dictionary<string, object>;
                    if (od == null) continue;
                    // A trashed folder is skipped along with everything inside it.
                    if (PanApi.Str(od, "status") == "trash") continue;
                    // Folder segments are cleaned but not made unique, so sibling folders with the
                    // same cleaned name share one prefix; Unique below keeps their files apart.
                    Collect(api, PanApi.Str(od, "id"), rel + Safe(PanApi.Str(od, "folderName")) + "/", files, depth + 1);
                }
            if (fileList != null)
                foreach (var f in fileList)
                {
                    var od = f as Dictionary<string, object>;
                    if (od == null) continue;
                    if (PanApi.Str(od, "status") == "trash") continue;
                    // Unique checks the keys collected so far, ignoring case, so the first file
                    // keeps its name and later ones get " (1)", " (2)".
                    files.Add(new KeyValuePair<string, string>(Unique(rel + Safe(PanApi.Str(od, "filename")), k => files.Exists(x => string.Equals(x.Key, k, StringComparison.OrdinalIgnoreCase))), PanApi.Str(od, "id")));
                }
        }

        // 同名（或清理后同名）的文件依次加 " (1)"、" (2)"…，后一个不会覆盖前一个
        internal static string Unique(string rel, Predicate<string> taken)
        {
            // Stem and extension come from the original name, so suffixes don't stack: a taken
            // "a/b.txt" yields "a/b (1).txt", then "a/b (2).txt"; with no extension the suffix
            // goes at the end.
            string ext = System.IO.Path.GetExtension(rel), stem = rel.Substring(0, rel.Length - ext.Length);
            for (int i = 1; taken(rel); i++) rel = stem + " (" + i + ")" + ext;
            return rel;
        }

        // 把名字里的非法文件名字符替换成 _，保证相对路径里没怪东西
        internal static string Safe(string name)
        {
            // Null or empty names become "unnamed".
            if (string.IsNullOrEmpty(name)) return "unnamed";
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            foreach (char ch in invalid) name = name.Replace(ch, '_');
            // Trimming comes after replacement, so a name of only spaces comes back empty.
            name = name.Trim();
            // "." and ".." would mean the current or parent folder inside a path, so they become
            // "_" and "__".
            if (name == "." || name == "..") return name.Replace('.', '_');
            return name;
        }
    }
}
