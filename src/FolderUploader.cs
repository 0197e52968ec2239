/*
 * Prepares a folder upload by mirroring local directories as remote folders. It pairs each local
 * file with the id of the remote folder it should go into, and the files themselves are uploaded
 * by whoever consumes the returned list. BuildTree handles each selected path, AddDirectory
 * recurses through subdirectories, and EnsureFolder reuses or creates the matching remote folder.
 * Remote folders are therefore created during the scan itself.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MeldeZa.Wpf
{
    /// <summary>
    /// 文件夹上传：选中的文件夹连同其子结构上传到当前目录。
    /// 选了 A（内含 B、c.txt），上传后当前目录会出现 A，其中有 B 和 c.txt。
    /// </summary>
    internal static class FolderUploader
    {
        /// <summary>枚举 paths 下所有要上传的文件及其目标目录的 parentId（已保留相对结构）。</summary>
        public static List<KeyValuePair<string, string>> BuildTree(PanApi api, string[] paths, string targetFolderId, Action<string> progress)
        {
            // Each entry is (local file path, remote parent folder id).
            var jobs = new List<KeyValuePair<string, string>>();
            foreach (string p in paths)
            {
                // A failure in one selected path is logged and the scan moves to the next path;
                // jobs that path already added are kept.
                try
                {
                    // Top-level files go straight into targetFolderId; paths that are neither a
                    // directory nor a file are ignored.
                    if (Directory.Exists(p)) AddDirectory(api, p, targetFolderId, jobs, progress, 0);
                    else if (File.Exists(p)) jobs.Add(new KeyValuePair<string, string>(p, targetFolderId));
                }
                catch (Exception ex) { Log.Write("folder upload scan failed: " + ex); }
            }
            return jobs;
        }

        private static void AddDirectory(PanApi api, string dir, string parentId,
            List<KeyValuePair<string, string>> jobs, Action<string> progress, int depth)
        {
            // Directories more than 20 levels below a selected one are left out, together with
            // their files.
            if (depth > 20) return;
            // Trailing separators are trimmed first so C:\A\ yields "A"; a drive root has no name
            // and is skipped.
            string name = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(name)) return;
            if (progress != null) progress("正在创建文件夹：" + name);

            // 在 parentId 下查 / 创建同名 folder，作为本目录文件的真正父
            string myFolderId = EnsureFolder(api, parentId, name);

            // A folder's own files are listed before its subfolders' files.
            foreach (string f in Directory.GetFiles(dir))
                jobs.Add(new KeyValuePair<string, string>(f, myFolderId));
            foreach (string sub in Directory.GetDirectories(dir))
                AddDirectory(api, sub, myFolderId, jobs, progress, depth + 1);
        }

        /// <summary>在 parentId 下确保存在名为 name 的子文件夹（已存在或新建都返回其 id）。</summary>
        private static string EnsureFolder(PanApi api, string parentId, string name)
        {
            // 1. 先列 parentId 里所有 folder，按名查
            try
            {
                // Matching is by name only, ignoring case and skipping trashed folders, so
                // uploading A twice fills the same remote A.
                ApiResult lr = api.FolderListing(parentId);
                if (lr.Success && lr.Data != null)
                {
                    var folders = PanApi.List(lr.Data, "folders");
                    if (folders != null)
                    {
                        foreach (var f in folders)
                        {
                            var od = f as Dictionary<string, object>;
                            if (od == null) continue;
                            if (PanApi.Str(od, "status") == "trash") continue;     // 已删除同名文件夹不能复用
                            if (string.Equals(PanApi.Str(od, "folderName"), name, StringComparison.OrdinalIgnoreCase))
                                return PanApi.Str(od, "id");
                        }
                    }
                }
            }
            catch { /* 列失败就走创建 */ }

            // 2. 没找到就新建
            ApiResult cr = api.CreateFolder(name, parentId, 0);
            // If creation fails, this level is flattened: its files and subfolders go straight
            // into parentId.
            if (!cr.Success || cr.Data == null) return parentId;     // 建失败兜底：直接传到 parentId 里（可能会有重名）
            string id = PanApi.Str(cr.Data, "id");
            // A successful reply without an id is handled the same way.
            return string.IsNullOrEmpty(id) ? parentId : id;
        }
    }
}
