/*
 * Drives the folder and file calls of PanApi against the shared server: listing and paging, recent
 * and search, folder creation, rename, move with name clashes, copy, trash and shares. Files are
 * written by Put straight into the server's account data and data folder, while folders are made
 * through the API. Names flattens a listing into folder names followed by file names, the order
 * every assertion compares. Each test logs in its own fresh account, so items made by one test
 * never show in another's listings.
 */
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
            // A new GUID fragment per call, so two files with the same name, such as the two a.txt
            // files, still get distinct ids.
            string id = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The stored content is name.Length zero bytes, so Size matches the bytes on disk;
            // "b1.txt" gives 6, which the fileSize check below relies on.
            File.WriteAllBytes(Path.Combine(_fx.Server.DataDir, id + ".bin"), new byte[name.Length]);
            // Created is backdated by daysAgo, which gives the recent listing a known order.
            _fx.Server.Accounts[user].Files[id] = new StoredFile { Id = id, Name = name, FolderId = folder, Size = name.Length, Created = DateTime.Now.AddDays(-daysAgo) };
            return id;
        }

        private static string NewFolder(PanApi api, string name, string parent)
        {
            // A refusal fails the test at once, so callers always get back a usable folder id.
            var r = api.CreateFolder(name, parent, 0);
            Assert.True(r.Success, r.Message);
            return PanApi.Str(r.Data, "id");
        }

        private static List<string> Names(ApiResult r)
        {
            Assert.True(r.Success, r.Message);
            // Folders come before files, matching how the server's listing is compared throughout
            // these tests.
            return PanApi.List(r.Data, "folders").Select(o => PanApi.Str((Dictionary<string, object>)o, "folderName"))
                .Concat(PanApi.List(r.Data, "files").Select(o => PanApi.Str((Dictionary<string, object>)o, "filename"))).ToList();
        }

        private static string Paging(ApiResult r, string key) { return PanApi.Str(PanApi.Dict(r.Data, "paging"), key); }

        [Fact]
        public void FoldersListTwoLevelsDeepAndPagesRunAcrossFoldersAndFiles()
        {
            var api = _fx.Login("ops-list");
            // A sits in the root and B inside A, giving two levels.
            string a = NewFolder(api, "A", "0"), b = NewFolder(api, "B", a);
            Put("ops-list", "top.txt", "0"); Put("ops-list", "a1.txt", a); Put("ops-list", "a2.txt", a); Put("ops-list", "b1.txt", b);
            // A listing holds only direct children: B and the files inside A do not show in the
            // root.
            Assert.Equal(new[] { "A", "top.txt" }, Names(api.FolderListing("0")));
            Assert.Equal(new[] { "B", "a1.txt", "a2.txt" }, Names(api.FolderListing(a)));
            var deep = api.FolderListing(b);
            Assert.Equal(new[] { "b1.txt" }, Names(deep));
            var entry = (Dictionary<string, object>)PanApi.List(deep.Data, "files")[0];
            Assert.Equal(b, PanApi.Str(entry, "folderId"));
            Assert.Equal("txt", PanApi.Str(entry, "extension"));
            // fileSize is read back as the string "6" because "b1.txt" has six characters.
            Assert.Equal("6", PanApi.Str(entry, "fileSize"));

            // A page of 2 over 5 items runs over the folders first, then the files.
            NewFolder(api, "B2", a);
            Put("ops-list", "a3.txt", a);
            // A now holds B, B2, a1, a2 and a3, five items; with two per page, page 2 holds the
            // third and fourth items, a1 and a2, and five items make 3 pages.
            var p2 = api.Listing("folder", 2, 2, a);
            Assert.Equal(new[] { "a1.txt", "a2.txt" }, Names(p2));
            Assert.Equal("3", Paging(p2, "total_pages"));
        }

        [Fact]
        public void RecentIsNewestFirstAndSearchFindsOnlyMatchingNames()
        {
            var api = _fx.Login("ops-find");
            string d = NewFolder(api, "Reports 2024", "0");
            Put("ops-find", "report-q1.pdf", d, 3); Put("ops-find", "photo.jpg", "0", 1); Put("ops-find", "REPORT-q2.pdf", "0", 2);
            // Backdated by 1, 2 and 3 days, the files come newest first; the folder does not
            // appear in recent.
            Assert.Equal(new[] { "photo.jpg", "REPORT-q2.pdf", "report-q1.pdf" }, Names(api.Listing("recent", 1, 10, null)));
            // The search matches regardless of case, so "Reports 2024" and both pdfs are found and
            // photo.jpg is not, with the folder listed first.
            Assert.Equal(new[] { "Reports 2024", "REPORT-q2.pdf", "report-q1.pdf" }, Names(api.Listing("search", 1, 10, null, "report")));
        }

        [Fact]
        public void NewFolderAppearsInItsParentAndAnEmptyNameIsRefused()
        {
            var api = _fx.Login("ops-new");
            string docs = NewFolder(api, "Docs", "0");
            NewFolder(api, "Sub", docs);
            NewFolder(api, "Other", "0");
            // Sub is inside Docs, so the root lists only Docs and Other.
            Assert.Equal(new[] { "Docs", "Other" }, Names(api.FolderListing("0")));
            Assert.Equal(new[] { "Sub" }, Names(api.FolderListing(docs)));
            // A name of only spaces is refused, and the message mentions "name".
            var empty = api.CreateFolder("  ", "0", 0);
            Assert.False(empty.Success);
            Assert.Contains("name", empty.Message);
        }

        [Fact]
        public void RenameChangesFileAndFolderNames()
        {
            var api = _fx.Login("ops-ren");
            string dir = NewFolder(api, "old dir", "0"), f = Put("ops-ren", "old.txt", "0");
            // The rename may change the extension too; the new names are read back through
            // FileInfo and FolderInfo.
            Assert.True(api.RenameFile(f, "new.md").Success);
            Assert.True(api.RenameFolder(dir, "new dir").Success);
            Assert.Equal("new.md", PanApi.Str(api.FileInfo(f).Data, "filename"));
            Assert.Equal("new dir", PanApi.Str(api.FolderInfo(dir).Data, "folderName"));
        }

        [Fact]
        public void MoveTakesFilesAndFoldersRefusesAFolderIntoItselfAndReportsNameClashes()
        {
            var api = _fx.Login("ops-mv");
            string dest = NewFolder(api, "dest", "0"), box = NewFolder(api, "box", "0"), inner = NewFolder(api, "inner", box);
            string f1 = Put("ops-mv", "a.txt", "0"), f2 = Put("ops-mv", "b.txt", "0");
            // Two root files and the folder box, which holds inner, move into dest in one call.
            var r = api.BulkMove(new List<string> { f1, f2 }, new List<string> { box }, dest);
            Assert.True(r.Success, r.Message);
            Assert.Empty(PanApi.List(r.Data, "conflicts"));
            // Only dest remains in the root once everything has moved.
            Assert.Equal(new[] { "dest" }, Names(api.FolderListing("0")));
            Assert.Equal(new[] { "box", "a.txt", "b.txt" }, Names(api.FolderListing(dest)));
            // The moved folder's parentId now points at dest.
            Assert.Equal(dest, PanApi.Str(api.FolderInfo(box).Data, "parentId"));

            // Moving box into its own child inner is refused.
            Assert.False(api.BulkMove(null, new List<string> { box }, inner).Success);

            // A same-named file in the target: reported first, left by SKIP, replaced by COVER.
            string twin = Put("ops-mv", "a.txt", "0"), other = Put("ops-mv", "c.txt", "0");
            r = api.BulkMove(new List<string> { twin, other }, null, dest);
            // twin clashes with f1, already named a.txt in dest, and is the only id reported;
            // c.txt has no clash and moves, which is why the root still shows twin's a.txt.
            Assert.Equal(new object[] { twin }, PanApi.List(r.Data, "conflicts"));
            Assert.Equal(new[] { "dest", "a.txt" }, Names(api.FolderListing("0")));
            Assert.True(api.BulkMove(new List<string> { twin }, null, dest, "SKIP").Success);
            // With SKIP the original f1 stays the a.txt in dest.
            Assert.Equal(f1, PanApi.Str((Dictionary<string, object>)PanApi.List(api.FolderListing(dest).Data, "files")[0], "id"));
            // With COVER twin takes the place of f1, so dest still has one a.txt and c.txt now
            // appears as well.
            Assert.True(api.BulkMove(new List<string> { twin }, null, dest, "COVER").Success);
            Assert.Equal(new[] { "box", "a.txt", "b.txt", "c.txt" }, Names(api.FolderListing(dest)));
            // The replaced file is not gone for good: f1 is now the first file in the trash.
            Assert.Equal(f1, PanApi.Str(First(api.Listing("trash", 1, 10, null), "files"), "id"));
        }

        private static Dictionary<string, object> First(ApiResult r, string key) { return (Dictionary<string, object>)PanApi.List(r.Data, key)[0]; }

        [Fact]
        public void CopyMakesANewFileInTheTarget()
        {
            var api = _fx.Login("ops-cp");
            string src = NewFolder(api, "src", "0"), dest = NewFolder(api, "dest", "0");
            string f1 = Put("ops-cp", "one.txt", src);
            // The copy gets an id of its own while the source file stays in src.
            var c = api.CopyFile(f1, dest);
            Assert.True(c.Success, c.Message);
            Assert.NotEqual(f1, PanApi.Str(c.Data, "id"));
            Assert.Equal(new[] { "one.txt" }, Names(api.FolderListing(dest)));
            Assert.Equal(new[] { "one.txt" }, Names(api.FolderListing(src)));
        }

        [Fact]
        public void TrashHidesItemsThenRestorePurgeAndEmptyTrashActOnThem()
        {
            var api = _fx.Login("ops-bin");
            string dir = NewFolder(api, "dir", "0"), keep = NewFolder(api, "keep", "0");
            Put("ops-bin", "in-dir.txt", dir);
            string f1 = Put("ops-bin", "f1.txt", keep), f2 = Put("ops-bin", "f2.txt", "0");
            // Two files and a folder holding in-dir.txt go to the trash in one call.
            Assert.True(api.BulkTrash(new List<string> { f1, f2 }, new List<string> { dir }).Success);
            Assert.Equal(new[] { "keep" }, Names(api.FolderListing("0")));
            Assert.Empty(Names(api.FolderListing(keep)));
            var bin = api.Listing("trash", 1, 10, null);
            // The trash lists the folder and the two files but not in-dir.txt on its own; the
            // order is sorted here because it is not asserted.
            Assert.Equal(new[] { "dir", "f1.txt", "f2.txt" }, Names(bin).OrderBy(n => n, StringComparer.Ordinal));
            // A trashed folder's status reads "trash".
            Assert.Equal("trash", PanApi.Str(First(bin, "folders"), "status"));

            // Restore puts f1 back into its old folder keep.
            Assert.True(api.BulkRestore(new List<string> { f1 }, null).Success);
            Assert.Equal(new[] { "f1.txt" }, Names(api.FolderListing(keep)));
            // Deleting the already trashed f2 removes it from the trash, leaving only dir.
            Assert.True(api.BulkDelete(new List<string> { f2 }, null).Success);
            Assert.Equal(new[] { "dir" }, Names(api.Listing("trash", 1, 10, null)));

            // Emptying the trash clears the remaining folder as well.
            Assert.True(api.RecycleBinEmpty().Success);
            Assert.Empty(Names(api.Listing("trash", 1, 10, null)));
        }

        [Fact]
        public void ASharedSelectionShowsInMySharesWithItsLinkUntilCancelled()
        {
            var api = _fx.Login("ops-share");
            string dir = NewFolder(api, "pics", "0"), f = Put("ops-share", "a.jpg", "0");
            // One file and one folder are shared together and get a single share id and link.
            var s1 = api.ShareItems(new List<string> { f }, new List<string> { dir });
            Assert.True(s1.Success, s1.Message);
            string id1 = PanApi.Str(s1.Data, "share_id"), url1 = PanApi.Str(s1.Data, "sharing_url");
            // The sharing link is built on the server's own BaseUrl.
            Assert.StartsWith(_fx.Server.BaseUrl + "/", url1);
            // Sharing the same file again makes a second, separate share.
            string id2 = PanApi.Str(api.ShareItems(new List<string> { f }, null).Data, "share_id");

            var mine = PanApi.List(api.MyShare().Data, "shares").Cast<Dictionary<string, object>>().ToList();
            // MyShare's order is not relied on, so the ids are compared sorted.
            Assert.Equal(new[] { id1, id2 }, mine.Select(d => PanApi.Str(d, "share_id")).OrderBy(x => x));
            var first = mine.Single(d => PanApi.Str(d, "share_id") == id1);
            Assert.Equal(url1, PanApi.Str(first, "sharing_url"));
            // Each share lists the file ids and folder ids it was made from.
            Assert.Equal(new object[] { f }, PanApi.List(first, "file_ids"));
            Assert.Equal(new object[] { dir }, PanApi.List(first, "folder_ids"));

            // Cancelling the first share leaves only the second one in MyShare.
            Assert.True(api.ShareDelete(id1).Success);
            Assert.Equal(new[] { id2 }, PanApi.List(api.MyShare().Data, "shares").Select(o => PanApi.Str((Dictionary<string, object>)o, "share_id")));
        }
    }
}
