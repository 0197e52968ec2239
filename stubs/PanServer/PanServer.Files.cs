// STAND-IN (part of the storage server's stand-in, see PanServer.cs): listings, folder and file
// operations, the trash and shares, done for real over each account's stored tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PanStub
{
    public partial class PanServer
    {
        partial void RegisterFileOps()
        {
            Op("listing", (acc, a) =>
            {
                string type = Arg(a, "type");
                var folders = new List<Folder>();
                var files = new List<StoredFile>();
                if (type == "folder")
                {
                    string id = Arg(a, "folder_id");
                    if (!Alive(acc, id)) throw new ApiError("Folder not found.");
                    folders = acc.Folders.Values.Where(f => f.ParentId == id && !f.Trashed).OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
                    files = acc.Files.Values.Where(f => f.FolderId == id && !f.Trashed).OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
                }
                else if (type == "recent")
                    files = acc.Files.Values.Where(f => FileAlive(acc, f)).OrderByDescending(f => f.Created).ToList();
                else if (type == "search")
                {
                    string term = Arg(a, "term");
                    if (term.Length == 0) throw new ApiError("Please provide a search term.");
                    Func<string, bool> hit = n => n.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                    folders = acc.Folders.Values.Where(f => Alive(acc, f.Id) && hit(f.Name)).OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
                    files = acc.Files.Values.Where(f => FileAlive(acc, f) && hit(f.Name)).OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
                }
                else if (type == "trash")
                {
                    folders = acc.Folders.Values.Where(f => f.Trashed).OrderByDescending(f => f.Created).ToList();
                    files = acc.Files.Values.Where(f => f.Trashed).OrderByDescending(f => f.Created).ToList();
                }
                else throw new ApiError("Unknown listing type: " + type);

                // One page runs over the folders first, then the files.
                int size = Num(a, "per_page"), total = folders.Count + files.Count;
                int pages = size <= 0 ? 1 : Math.Max(1, (total + size - 1) / size);
                int page = Math.Min(Math.Max(1, Num(a, "page")), pages);
                int skip = size <= 0 ? 0 : (page - 1) * size, take = size <= 0 ? total : size;
                var pageFolders = folders.Skip(skip).Take(take).Select(f => FolderEntry(acc, f)).ToList();
                return new Dictionary<string, object>
                {
                    { "folders", pageFolders },
                    { "files", files.Skip(Math.Max(0, skip - folders.Count)).Take(take - pageFolders.Count).Select(FileEntry).ToList() },
                    { "paging", new Dictionary<string, object> { { "total_pages", pages }, { "current_page", page }, { "total", total } } }
                };
            });

            Op("file_info", (acc, a) => FileEntry(FileOf(acc, Arg(a, "file_id"))));
            Op("folder_info", (acc, a) => FolderEntry(acc, FolderOf(acc, Arg(a, "folder_id"))));

            Op("folder_create", (acc, a) =>
            {
                string name = Arg(a, "folder_name").Trim(), parent = Arg(a, "parent_id");
                if (name.Length == 0) throw new ApiError("Please provide a folder name.");
                if (!Alive(acc, parent)) throw new ApiError("Parent folder not found.");
                if (SameName(acc, parent, name, null, true) != null) throw new ApiError("A folder with that name already exists.");
                var f = new Folder { Id = NewId(), Name = name, ParentId = parent };
                acc.Folders[f.Id] = f;
                return FolderEntry(acc, f);
            });

            Op("file_rename", (acc, a) =>
            {
                var f = FileOf(acc, Arg(a, "file_id"));
                f.Name = NewName(a);
                return FileEntry(f);
            });

            Op("folder_rename", (acc, a) =>
            {
                var f = FolderOf(acc, Arg(a, "folder_id"));
                string name = NewName(a);
                if (SameName(acc, f.ParentId, name, f.Id, true) != null) throw new ApiError("A folder with that name already exists.");
                f.Name = name;
                return FolderEntry(acc, f);
            });

            Op("move", (acc, a) =>
            {
                string dest = Arg(a, "new_parent_id"), mode = Arg(a, "mode");
                if (!Alive(acc, dest)) throw new ApiError("Destination folder not found.");
                var files = Ids(a, "file_ids").Select(id => FileOf(acc, id)).ToList();
                var folders = Ids(a, "folder_ids").Select(id => FolderOf(acc, id)).ToList();
                foreach (var f in folders)
                    if (Within(acc, dest, f.Id)) throw new ApiError("A folder can't be moved into itself.");
                var conflicts = new List<object>();
                foreach (var f in files)
                    if (Place(acc, f.Name, f.Id, dest, false, mode, conflicts)) f.FolderId = dest;
                foreach (var f in folders)
                    if (Place(acc, f.Name, f.Id, dest, true, mode, conflicts)) f.ParentId = dest;
                return new Dictionary<string, object> { { "conflicts", conflicts } };
            });

            Op("file_copy", (acc, a) =>
            {
                var src = FileOf(acc, Arg(a, "file_id"));
                string dest = Arg(a, "new_parent_id");
                if (!Alive(acc, dest)) throw new ApiError("Destination folder not found.");
                var f = new StoredFile { Id = NewId(), Name = src.Name, FolderId = dest, Size = src.Size };
                if (File.Exists(FilePath(src.Id))) File.Copy(FilePath(src.Id), FilePath(f.Id));
                acc.Files[f.Id] = f;
                return FileEntry(f);
            });

            Op("trash", (acc, a) =>
            {
                foreach (var f in Ids(a, "file_ids").Select(id => FileOf(acc, id)).ToList()) f.Trashed = true;
                foreach (var f in Ids(a, "folder_ids").Select(id => FolderOf(acc, id)).ToList()) f.Trashed = true;
                return null;
            });

            Op("restore", (acc, a) =>
            {
                // An item whose folder is gone (or itself in the trash) comes back in the root.
                foreach (var f in Ids(a, "file_ids").Select(id => Get(acc.Files, id, "File")).ToList())
                {
                    f.Trashed = false;
                    if (!Alive(acc, f.FolderId)) f.FolderId = Root;
                }
                foreach (var f in Ids(a, "folder_ids").Select(id => Get(acc.Folders, id, "Folder")).ToList())
                {
                    f.Trashed = false;
                    if (!Alive(acc, f.ParentId)) f.ParentId = Root;
                }
                return null;
            });

            Op("purge", (acc, a) =>
            {
                var files = Ids(a, "file_ids").Select(id => Get(acc.Files, id, "File")).ToList();
                var folders = Ids(a, "folder_ids").Select(id => Get(acc.Folders, id, "Folder")).ToList();
                foreach (var f in files) PurgeFile(acc, f);
                foreach (var f in folders) PurgeFolder(acc, f);
                return null;
            });

            Op("trash_empty", (acc, a) =>
            {
                foreach (var f in acc.Files.Values.Where(f => f.Trashed).ToList()) PurgeFile(acc, f);
                foreach (var f in acc.Folders.Values.Where(f => f.Trashed).ToList()) PurgeFolder(acc, f);
                return null;
            });

            Op("share_create", (acc, a) =>
            {
                var s = new Share { Id = NewId() };
                s.FileIds = Ids(a, "file_ids").Select(id => FileOf(acc, id).Id).ToList();
                s.FolderIds = Ids(a, "folder_ids").Select(id => FolderOf(acc, id).Id).ToList();
                if (s.FileIds.Count + s.FolderIds.Count == 0) throw new ApiError("Please select something to share.");
                s.Url = BaseUrl + "/s/" + Guid.NewGuid().ToString("N").Substring(0, 12);
                acc.Shares.Add(s);
                return ShareEntry(s);
            });

            Op("share_list", (acc, a) => new Dictionary<string, object>
            {
                { "shares", acc.Shares.OrderByDescending(s => s.Created).Select(ShareEntry).ToList() }
            });

            Op("share_delete", (acc, a) =>
            {
                if (acc.Shares.RemoveAll(s => s.Id == Arg(a, "share_id")) == 0) throw new ApiError("Share not found.");
                return null;
            });
        }

        // ---- the tree ----

        /// <summary>The root, or a folder that is neither in the trash nor inside one.</summary>
        private static bool Alive(Account acc, string folderId)
        {
            for (int depth = 0; folderId != Root; depth++)
            {
                Folder f;
                if (depth > 1000 || !acc.Folders.TryGetValue(folderId ?? "", out f) || f.Trashed) return false;
                folderId = f.ParentId;
            }
            return true;
        }

        private static bool FileAlive(Account acc, StoredFile f) { return !f.Trashed && Alive(acc, f.FolderId); }

        /// <summary>True when folderId is ancestorId or lies below it.</summary>
        private static bool Within(Account acc, string folderId, string ancestorId)
        {
            Folder f;
            for (int depth = 0; folderId != null && depth < 1000; depth++)
            {
                if (folderId == ancestorId) return true;
                folderId = acc.Folders.TryGetValue(folderId, out f) ? f.ParentId : null;
            }
            return false;
        }

        private static T Get<T>(Dictionary<string, T> items, string id, string what)
        {
            T v;
            if (!items.TryGetValue(id, out v)) throw new ApiError(what + " not found: " + id);
            return v;
        }

        /// <summary>A file that is not in the trash and whose folder is alive.</summary>
        private static StoredFile FileOf(Account acc, string id)
        {
            var f = Get(acc.Files, id, "File");
            if (!FileAlive(acc, f)) throw new ApiError("File not found: " + id);
            return f;
        }

        private static Folder FolderOf(Account acc, string id)
        {
            var f = Get(acc.Folders, id, "Folder");
            if (!Alive(acc, id)) throw new ApiError("Folder not found: " + id);
            return f;
        }

        /// <summary>The id of a live item of the same kind and name in the folder, other than except.</summary>
        private static string SameName(Account acc, string parent, string name, string except, bool folder)
        {
            return folder
                ? acc.Folders.Values.Where(f => f.ParentId == parent && !f.Trashed && f.Id != except && f.Name == name).Select(f => f.Id).FirstOrDefault()
                : acc.Files.Values.Where(f => f.FolderId == parent && !f.Trashed && f.Id != except && f.Name == name).Select(f => f.Id).FirstOrDefault();
        }

        /// <summary>Whether an item may go into dest; a name already there is reported, skipped or trashed by mode.</summary>
        private static bool Place(Account acc, string name, string id, string dest, bool folder, string mode, List<object> conflicts)
        {
            string other = SameName(acc, dest, name, id, folder);
            if (other == null) return true;
            if (mode == "COVER")
            {
                if (folder) acc.Folders[other].Trashed = true; else acc.Files[other].Trashed = true;
                return true;
            }
            if (mode != "SKIP") conflicts.Add(id);
            return false;
        }

        private static string NewName(Dictionary<string, object> a)
        {
            string name = Arg(a, "new_name").Trim();
            if (name.Length == 0) throw new ApiError("Please provide a new name.");
            return name;
        }

        private void PurgeFile(Account acc, StoredFile f)
        {
            acc.Files.Remove(f.Id);
            if (File.Exists(FilePath(f.Id))) File.Delete(FilePath(f.Id));
        }

        private void PurgeFolder(Account acc, Folder f)
        {
            foreach (var c in acc.Files.Values.Where(x => x.FolderId == f.Id).ToList()) PurgeFile(acc, c);
            foreach (var c in acc.Folders.Values.Where(x => x.ParentId == f.Id).ToList()) PurgeFolder(acc, c);
            acc.Folders.Remove(f.Id);
        }

        // ---- replies ----

        private static string When(DateTime t) { return t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        private static Dictionary<string, object> FolderEntry(Account acc, Folder f)
        {
            return new Dictionary<string, object>
            {
                { "id", f.Id }, { "folderName", f.Name }, { "parentId", f.ParentId },
                { "status", f.Trashed ? "trash" : "active" }, { "date_added", When(f.Created) },
                { "total_downloads", Downloads(acc, f.Id).ToString(CultureInfo.InvariantCulture) }
            };
        }

        /// <summary>The downloads of every file stored under a folder, its subfolders included.</summary>
        private static long Downloads(Account acc, string folderId)
        {
            return acc.Files.Values.Where(x => x.FolderId == folderId).Sum(x => x.Downloads)
                + acc.Folders.Values.Where(x => x.ParentId == folderId).Sum(x => Downloads(acc, x.Id));
        }

        private static Dictionary<string, object> FileEntry(StoredFile f)
        {
            return new Dictionary<string, object>
            {
                { "id", f.Id }, { "filename", f.Name }, { "fileSize", f.Size.ToString(CultureInfo.InvariantCulture) },
                { "extension", Path.GetExtension(f.Name ?? "").TrimStart('.').ToLowerInvariant() }, { "folderId", f.FolderId },
                { "status", f.Trashed ? "trash" : "active" }, { "downloads", f.Downloads.ToString(CultureInfo.InvariantCulture) },
                { "date_added", When(f.Created) }
            };
        }

        private static Dictionary<string, object> ShareEntry(Share s)
        {
            return new Dictionary<string, object>
            {
                { "share_id", s.Id }, { "sharing_url", s.Url }, { "file_ids", s.FileIds }, { "folder_ids", s.FolderIds },
                { "date_created", When(s.Created) }, { "has_password", false }
            };
        }

        // ---- arguments ----

        private static int Num(Dictionary<string, object> a, string key)
        {
            int n;
            return int.TryParse(Arg(a, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        private static List<string> Ids(Dictionary<string, object> a, string key)
        {
            object v;
            var list = new List<string>();
            if (a.TryGetValue(key, out v) && v is IEnumerable && !(v is string))
                foreach (var o in (IEnumerable)v) list.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
            return list;
        }
    }
}
