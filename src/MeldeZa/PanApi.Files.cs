using System.Collections.Generic;

namespace MeldeZa
{
    /// <summary>
    /// 列表、文件/文件夹操作与分享。根目录 id 为 "0"。
    /// 列表项：folders[]{id, folderName, parentId, status, date_added}，
    /// files[]{id, filename, fileSize, extension, folderId, status, downloads, date_added}；
    /// status 为 "active" 或 "trash"。
    /// </summary>
    public partial class PanApi
    {
        // ---- 列表 ----

        /// <summary>
        /// 分页列表。type：folder（folderId 下的文件夹与文件）、recent（最近上传）、
        /// search（名称含 term 的文件夹与文件）、trash（回收站）。
        /// 应答 folders、files 与 paging{total_pages, current_page, total}；size ≤ 0 表示不分页。
        /// </summary>
        public ApiResult Listing(string type, int page, int size, string folderId, string term = null)
        {
            return Call("listing", "type", type ?? "", "page", page, "per_page", size,
                "folder_id", folderId ?? "", "term", term ?? "");
        }

        /// <summary>整个文件夹（不分页）：folders、files。</summary>
        public ApiResult FolderListing(string folderId)
        {
            return Listing("folder", 1, 0, folderId);
        }

        /// <summary>我的分享：shares[]{share_id, sharing_url, file_ids, folder_ids, date_created, has_password}。</summary>
        public ApiResult MyShare()
        {
            return Call("share_list");
        }

        /// <summary>单个文件：与列表里的 files 项同形（filename、fileSize …）。</summary>
        public ApiResult FileInfo(string fileId)
        {
            return Call("file_info", "file_id", fileId ?? "");
        }

        /// <summary>单个文件夹：与列表里的 folders 项同形（folderName、parentId …）。</summary>
        public ApiResult FolderInfo(string folderId)
        {
            return Call("folder_info", "folder_id", folderId ?? "");
        }

        // ---- 新建 / 重命名 / 移动 / 复制 ----

        /// <summary>在 parentId 下新建文件夹，应答为新文件夹（id …）。flag 各调用方都传 0，服务器不用它。</summary>
        public ApiResult CreateFolder(string name, string parentId, int flag)
        {
            return Call("folder_create", "folder_name", name ?? "", "parent_id", parentId ?? "");
        }

        public ApiResult RenameFile(string fileId, string name)
        {
            return Call("file_rename", "file_id", fileId ?? "", "new_name", name ?? "");
        }

        public ApiResult RenameFolder(string folderId, string name)
        {
            return Call("folder_rename", "folder_id", folderId ?? "", "new_name", name ?? "");
        }

        /// <summary>
        /// 把文件与文件夹移到 dest。mode 为 "" 时，目标里已有同名的项不动，其 id 列在应答的 conflicts 里；
        /// "SKIP" 跳过它们，"COVER" 把目标里的同名项移入回收站后再移入。
        /// </summary>
        public ApiResult BulkMove(List<string> files, List<string> folders, string dest, string mode = "")
        {
            return Call("move", "file_ids", files ?? new List<string>(), "folder_ids", folders ?? new List<string>(),
                "new_parent_id", dest ?? "", "mode", mode ?? "");
        }

        /// <summary>把一个文件复制到 destFolderId，应答为新文件（id …）。文件夹树由客户端逐层复制。</summary>
        public ApiResult CopyFile(string fileId, string destFolderId)
        {
            return Call("file_copy", "file_id", fileId ?? "", "new_parent_id", destFolderId ?? "");
        }

        // ---- 回收站 ----

        public ApiResult BulkTrash(List<string> files, List<string> folders)
        {
            return Call("trash", "file_ids", files ?? new List<string>(), "folder_ids", folders ?? new List<string>());
        }

        /// <summary>从回收站恢复到原来的文件夹；原文件夹已不在时恢复到根目录。</summary>
        public ApiResult BulkRestore(List<string> files, List<string> folders)
        {
            return Call("restore", "file_ids", files ?? new List<string>(), "folder_ids", folders ?? new List<string>());
        }

        /// <summary>彻底删除（文件夹连同其中的一切）。</summary>
        public ApiResult BulkDelete(List<string> files, List<string> folders)
        {
            return Call("purge", "file_ids", files ?? new List<string>(), "folder_ids", folders ?? new List<string>());
        }

        /// <summary>清空回收站。</summary>
        public ApiResult RecycleBinEmpty()
        {
            return Call("trash_empty");
        }

        // ---- 分享 ----

        /// <summary>分享这些文件与文件夹，应答 share_id、sharing_url。</summary>
        public ApiResult ShareItems(List<string> files, List<string> folders)
        {
            return Call("share_create", "file_ids", files ?? new List<string>(), "folder_ids", folders ?? new List<string>());
        }

        /// <summary>取消分享，链接随即失效。</summary>
        public ApiResult ShareDelete(string shareId)
        {
            return Call("share_delete", "share_id", shareId ?? "");
        }
    }
}
