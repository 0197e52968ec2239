using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeZa;
using PanStub;
using Xunit;

namespace LanvaRa.Tests
{
    [Collection("server")]
    public class FileOpsTests
    {
        private readonly ServerFixture _fx;
        public FileOpsTests(ServerFixture fx) { _fx = fx; }

        /// <summary>Puts a stored file straight into the stand-in (uploads are another area).</summary>
        private string Put(string user, string name, string folder, int daysAgo = 0)
        {
            string id = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.WriteAllBytes(Path.Combine(_fx.Server.DataDir, id + ".bin"), new byte[name.Length]);
            _fx.Server.Accounts[user].Files[id] = new StoredFile { Id = id, Name = name, FolderId = folder, Size = name.Length, Created = DateTime.Now.AddDays(-daysAgo) };
            return id;
        }

        private static string NewFolder(PanApi api, string name, string parent)
        {
            var r = api.CreateFolder(name, parent, 0);
            Assert.True(r.Success, r.Message);
            return PanApi.Str(r.Data, "id");
        }

        private static List<string> Names(ApiResult r)
        {
            Assert.True(r.Success, r.Message);
            return PanApi.List(r.Data, "folders").Select(o => PanApi.Str((Dictionary<string, object>)o, "folderName"))
                .Concat(PanApi.List(r.Data, "files").Select(o => PanApi.Str((Dictionary<string, object>)o, "filename"))).ToList();
        }

        private static string Paging(ApiResult r, string key) { return PanApi.Str(PanApi.Dict(r.Data, "paging"), key); }

        [Fact]
        public void FoldersListTwoLevelsDeepAndPagesRunAcrossFoldersAndFiles()
        {
            var api = _fx.Login("ops-list");
            string a = NewFolder(api, "A", "0"), b = NewFolder(api, "B", a);
            Put("ops-list", "top.txt", "0"); Put("ops-list", "a1.txt", a); Put("ops-list", "a2.txt", a); Put("ops-list", "b1.txt", b);
            Assert.Equal(new[] { "A", "top.txt" }, Names(api.FolderListing("0")));
            Assert.Equal(new[] { "B", "a1.txt", "a2.txt" }, Names(api.FolderListing(a)));
            var deep = api.FolderListing(b);
            Assert.Equal(new[] { "b1.txt" }, Names(deep));
            var entry = (Dictionary<string, object>)PanApi.List(deep.Data, "files")[0];
            Assert.Equal(b, PanApi.Str(entry, "folderId"));
            Assert.Equal("txt", PanApi.Str(entry, "extension"));
            Assert.Equal("6", PanApi.Str(entry, "fileSize"));

            NewFolder(api, "B2", a);
            var p1 = api.Listing("folder", 1, 2, a);
            Assert.Equal(new[] { "B", "B2" }, Names(p1));
            Assert.Equal("2", Paging(p1, "total_pages"));
            var p2 = api.Listing("folder", 2, 2, a);
            Assert.Equal(new[] { "a1.txt", "a2.txt" }, Names(p2));
            Assert.Equal("2", Paging(p2, "current_page"));
            Put("ops-list", "a3.txt", a);
            Assert.Equal("3", Paging(api.Listing("folder", 1, 2, a), "total_pages"));
            Assert.Equal(new[] { "a3.txt" }, Names(api.Listing("folder", 3, 2, a)));
            Assert.False(api.FolderListing("nope").Success);
        }

        [Fact]
        public void RecentIsNewestFirstAndSearchFindsOnlyMatchingNames()
        {
            var api = _fx.Login("ops-find");
            string d = NewFolder(api, "Reports 2024", "0"), gone = NewFolder(api, "old", "0");
            Put("ops-find", "report-q1.pdf", d, 3); Put("ops-find", "photo.jpg", "0", 1); Put("ops-find", "REPORT-q2.pdf", "0", 2);
            Put("ops-find", "report-old.pdf", gone, 0);
            Assert.True(api.BulkTrash(null, new List<string> { gone }).Success);
            Assert.Equal(new[] { "photo.jpg", "REPORT-q2.pdf", "report-q1.pdf" }, Names(api.Listing("recent", 1, 10, null)));
            var page = api.Listing("recent", 2, 2, null);
            Assert.Equal(new[] { "report-q1.pdf" }, Names(page));
            Assert.Equal("2", Paging(page, "total_pages"));
            Assert.Equal(new[] { "Reports 2024", "REPORT-q2.pdf", "report-q1.pdf" }, Names(api.Listing("search", 1, 10, null, "report")));
            Assert.Empty(Names(api.Listing("search", 1, 10, null, "zzz")));
        }

        [Fact]
        public void NewFolderAppearsInItsParentAndEmptyOrTakenNamesAreRefused()
        {
            var api = _fx.Login("ops-new");
            string docs = NewFolder(api, "Docs", "0");
            NewFolder(api, "Sub", docs);
            NewFolder(api, "Other", "0");
            Assert.Equal(new[] { "Docs", "Other" }, Names(api.FolderListing("0")));
            Assert.Equal(new[] { "Sub" }, Names(api.FolderListing(docs)));
            var empty = api.CreateFolder("  ", "0", 0);
            Assert.False(empty.Success);
            Assert.Contains("name", empty.Message);
            Assert.False(api.CreateFolder("Docs", "0", 0).Success);
            Assert.False(api.CreateFolder("X", "missing", 0).Success);
        }

        [Fact]
        public void RenameChangesFileAndFolderNamesAndRefusesEmptyOrTakenOnes()
        {
            var api = _fx.Login("ops-ren");
            string dir = NewFolder(api, "old dir", "0"), f = Put("ops-ren", "old.txt", "0");
            NewFolder(api, "taken", "0");
            Assert.True(api.RenameFile(f, "new.md").Success);
            Assert.True(api.RenameFolder(dir, "new dir").Success);
            Assert.Equal("new.md", PanApi.Str(api.FileInfo(f).Data, "filename"));
            Assert.Equal("md", PanApi.Str(api.FileInfo(f).Data, "extension"));
            Assert.Equal("new dir", PanApi.Str(api.FolderInfo(dir).Data, "folderName"));
            Assert.False(api.RenameFile(f, "").Success);
            Assert.False(api.RenameFolder(dir, "taken").Success);
            Assert.Equal(new[] { "new dir", "taken", "new.md" }, Names(api.FolderListing("0")));
        }

        [Fact]
        public void MoveTakesFilesAndFoldersRefusesAFolderIntoItselfAndReportsNameClashes()
        {
            var api = _fx.Login("ops-mv");
            string dest = NewFolder(api, "dest", "0"), box = NewFolder(api, "box", "0"), inner = NewFolder(api, "inner", box);
            string f1 = Put("ops-mv", "a.txt", "0"), f2 = Put("ops-mv", "b.txt", "0");
            var r = api.BulkMove(new List<string> { f1, f2 }, new List<string> { box }, dest);
            Assert.True(r.Success, r.Message);
            Assert.Empty(PanApi.List(r.Data, "conflicts"));
            Assert.Equal(new[] { "dest" }, Names(api.FolderListing("0")));
            Assert.Equal(new[] { "box", "a.txt", "b.txt" }, Names(api.FolderListing(dest)));
            Assert.Equal(dest, PanApi.Str(api.FolderInfo(box).Data, "parentId"));

            Assert.False(api.BulkMove(null, new List<string> { box }, box).Success);
            Assert.False(api.BulkMove(null, new List<string> { box }, inner).Success);
            Assert.Equal(dest, PanApi.Str(api.FolderInfo(box).Data, "parentId"));

            // A same-named file in the target: reported first, left by SKIP, replaced by COVER.
            string twin = Put("ops-mv", "a.txt", "0"), other = Put("ops-mv", "c.txt", "0");
            r = api.BulkMove(new List<string> { twin, other }, null, dest);
            Assert.Equal(new object[] { twin }, PanApi.List(r.Data, "conflicts"));
            Assert.Equal(new[] { "dest", "a.txt" }, Names(api.FolderListing("0")));
            Assert.True(api.BulkMove(new List<string> { twin }, null, dest, "SKIP").Success);
            Assert.Equal(f1, PanApi.Str((Dictionary<string, object>)PanApi.List(api.FolderListing(dest).Data, "files")[0], "id"));
            Assert.True(api.BulkMove(new List<string> { twin }, null, dest, "COVER").Success);
            Assert.Equal(new[] { "box", "a.txt", "b.txt", "c.txt" }, Names(api.FolderListing(dest)));
            Assert.Equal(f1, PanApi.Str(First(api.Listing("trash", 1, 10, null), "files"), "id"));
        }

        private static Dictionary<string, object> First(ApiResult r, string key) { return (Dictionary<string, object>)PanApi.List(r.Data, key)[0]; }

        [Fact]
        public void CopyMakesNewFilesAndAFolderTreeCopiesThroughCreateListAndCopy()
        {
            var api = _fx.Login("ops-cp");
            string src = NewFolder(api, "src", "0"), sub = NewFolder(api, "sub", src), dest = NewFolder(api, "dest", "0");
            string f1 = Put("ops-cp", "one.txt", src), f2 = Put("ops-cp", "two.txt", sub);
            var c = api.CopyFile(f1, dest);
            Assert.True(c.Success, c.Message);
            Assert.NotEqual(f1, PanApi.Str(c.Data, "id"));
            Assert.True(api.CopyFile(f2, dest).Success);
            Assert.Equal(new[] { "one.txt", "two.txt" }, Names(api.FolderListing(dest)));
            Assert.Equal("7", PanApi.Str(api.FileInfo(PanApi.Str(c.Data, "id")).Data, "fileSize"));
            Assert.True(File.Exists(Path.Combine(_fx.Server.DataDir, PanApi.Str(c.Data, "id") + ".bin")));
            Assert.False(api.CopyFile(f1, "missing").Success);

            // The calls CopyFolderTree makes, level by level: create the folder, list the source,
            // copy each file, then each subfolder.
            Func<string, string, string, int> tree = null;
            tree = (from, parent, name) =>
            {
                string to = NewFolder(api, name, parent);
                var l = api.FolderListing(from);
                int n = PanApi.List(l.Data, "files").Count(o => api.CopyFile(PanApi.Str((Dictionary<string, object>)o, "id"), to).Success);
                foreach (Dictionary<string, object> d in PanApi.List(l.Data, "folders")) n += tree(PanApi.Str(d, "id"), to, PanApi.Str(d, "folderName"));
                return n;
            };
            Assert.Equal(2, tree(src, dest, "copy"));
            string copy = PanApi.Str(First(api.FolderListing(dest), "folders"), "id");
            Assert.Equal(new[] { "sub", "one.txt" }, Names(api.FolderListing(copy)));
            Assert.Equal(new[] { "two.txt" }, Names(api.FolderListing(PanApi.Str(First(api.FolderListing(copy), "folders"), "id"))));
            Assert.Equal(new[] { "sub", "one.txt" }, Names(api.FolderListing(src)));
        }

        [Fact]
        public void TrashHidesItemsThenRestorePurgeAndEmptyTrashActOnThem()
        {
            var api = _fx.Login("ops-bin");
            string dir = NewFolder(api, "dir", "0"), keep = NewFolder(api, "keep", "0");
            string inDir = Put("ops-bin", "in-dir.txt", dir), f1 = Put("ops-bin", "f1.txt", keep), f2 = Put("ops-bin", "f2.txt", "0");
            Assert.True(api.BulkTrash(new List<string> { f1, f2 }, new List<string> { dir }).Success);
            Assert.Equal(new[] { "keep" }, Names(api.FolderListing("0")));
            Assert.Empty(Names(api.FolderListing(keep)));
            var bin = api.Listing("trash", 1, 10, null);
            Assert.Equal(new[] { "dir", "f1.txt", "f2.txt" }, Names(bin).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("trash", PanApi.Str(First(bin, "folders"), "status"));
            Assert.False(api.FolderListing(dir).Success);

            Assert.True(api.BulkRestore(new List<string> { f1 }, null).Success);
            Assert.Equal(new[] { "f1.txt" }, Names(api.FolderListing(keep)));
            Assert.True(api.BulkDelete(new List<string> { f2 }, null).Success);
            Assert.False(File.Exists(Path.Combine(_fx.Server.DataDir, f2 + ".bin")));
            Assert.Equal(new[] { "dir" }, Names(api.Listing("trash", 1, 10, null)));

            Assert.True(api.RecycleBinEmpty().Success);
            Assert.Empty(Names(api.Listing("trash", 1, 10, null)));
            Assert.False(_fx.Server.Accounts["ops-bin"].Files.ContainsKey(inDir));
            Assert.Equal(new[] { "keep" }, Names(api.FolderListing("0")));
        }

        [Fact]
        public void ASharedSelectionShowsInMySharesWithItsLinkUntilCancelled()
        {
            var api = _fx.Login("ops-share");
            string dir = NewFolder(api, "pics", "0"), f = Put("ops-share", "a.jpg", "0");
            var s1 = api.ShareItems(new List<string> { f }, new List<string> { dir });
            Assert.True(s1.Success, s1.Message);
            string id1 = PanApi.Str(s1.Data, "share_id"), url1 = PanApi.Str(s1.Data, "sharing_url");
            Assert.StartsWith(_fx.Server.BaseUrl + "/", url1);
            string id2 = PanApi.Str(api.ShareItems(new List<string> { f }, null).Data, "share_id");
            Assert.False(api.ShareItems(null, null).Success);

            var mine = PanApi.List(api.MyShare().Data, "shares").Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { id1, id2 }, mine.Select(d => PanApi.Str(d, "share_id")).OrderBy(x => x));
            var first = mine.Single(d => PanApi.Str(d, "share_id") == id1);
            Assert.Equal(url1, PanApi.Str(first, "sharing_url"));
            Assert.Equal(new object[] { f }, PanApi.List(first, "file_ids"));
            Assert.Equal(new object[] { dir }, PanApi.List(first, "folder_ids"));
            Assert.Equal("false", PanApi.Str(first, "has_password"));

            Assert.True(api.ShareDelete(id1).Success);
            Assert.Equal(new[] { id2 }, PanApi.List(api.MyShare().Data, "shares").Select(o => PanApi.Str((Dictionary<string, object>)o, "share_id")));
            Assert.False(api.ShareDelete(id1).Success);
        }
    }
}
