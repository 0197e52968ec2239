/*
 * Tests uploads and downloads end to end against the shared server: SegmentedDownloader's
 * multi-connection download and its resume from .part files, chunked upload resumed from an
 * UploadTicket recorded in UploadSessions, FolderUploader and FolderDownloader over a small tree,
 * server-side URL upload, and the upload rate limit. Local files hold seeded random bytes, so the
 * same call gives the same content. ServerTree and LocalTree reduce either side to the same sorted
 * "dir/" and "dir/name:size" strings, so two trees can be compared for equality.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using MeldeZa;
using MeldeZa.Wpf;
using Xunit;

namespace LanvaRa.Tests
{
    [Collection("server")]
    public class TransferTests
    {
        private readonly ServerFixture _fx;
        public TransferTests(ServerFixture fx) { _fx = fx; }

        private static string TempDir()
        {
            // Made under Home, so the fixture's cleanup removes it along with everything else.
            string d = Path.Combine(ServerFixture.Home, "t-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        private static string WriteFile(string path, int size, int seed)
        {
            var b = new byte[size];
            // A fixed seed gives the same bytes on every run.
            new Random(seed).NextBytes(b);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, b);
            return path;
        }

        private static string Put(PanApi api, string path, string folderId)
        {
            // Plain upload: no chunk size, callbacks or resume ticket.
            var r = api.Upload(path, folderId, 0, null, null, null, null);
            Assert.True(r.Success, r.Message);
            return PanApi.Str(r.Data, "id");
        }

        private static byte[] Fetch(PanApi api, string fileId)
        {
            // Fetches the whole stored file over plain HttpClient, as the reference to compare
            // results against.
            using (var http = new HttpClient()) return http.GetByteArrayAsync(api.GetDownloadUrl(fileId)).Result;
        }

        /// <summary>"dir/" for folders and "dir/name:size" for files, sorted.</summary>
        private static List<string> ServerTree(PanApi api, string id, string rel = "")
        {
            var d = api.FolderListing(id).Data;
            var list = new List<string>();
            foreach (Dictionary<string, object> f in PanApi.List(d, "folders"))
            {
                string sub = rel + PanApi.Str(f, "folderName") + "/";
                list.Add(sub);
                // A folder's own entry is added before its contents, with the path carried down as
                // the prefix.
                list.AddRange(ServerTree(api, PanApi.Str(f, "id"), sub));
            }
            foreach (Dictionary<string, object> f in PanApi.List(d, "files"))
                list.Add(rel + PanApi.Str(f, "filename") + ":" + PanApi.Str(f, "fileSize"));
            // Ordinal sorting makes the result independent of the server's listing order.
            return list.OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        private static List<string> LocalTree(string dir, string rel = "")
        {
            var list = new List<string>();
            foreach (string sub in Directory.GetDirectories(dir))
            {
                list.Add(rel + Path.GetFileName(sub) + "/");
                list.AddRange(LocalTree(sub, rel + Path.GetFileName(sub) + "/"));
            }
            // File length is written like the server's fileSize string, so the two trees compare
            // equal.
            foreach (string f in Directory.GetFiles(dir)) list.Add(rel + Path.GetFileName(f) + ":" + new FileInfo(f).Length);
            return list.OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        /// <summary>root/A/{a.txt, B/{b.txt, C/c.bin}, E/}</summary>
        private static string MakeTree()
        {
            string root = TempDir();
            WriteFile(Path.Combine(root, "A", "a.txt"), 1000, 1);
            WriteFile(Path.Combine(root, "A", "B", "b.txt"), 2000, 2);
            WriteFile(Path.Combine(root, "A", "B", "C", "c.bin"), 3000, 3);
            // E stays empty, so the trees match only if an empty folder is created on the server
            // too.
            Directory.CreateDirectory(Path.Combine(root, "A", "E"));
            return root;
        }

        [Fact]
        public void SegmentedDownloadEqualsStoredBytesAndACutOffOneResumesFromItsParts()
        {
            var api = _fx.Login("seg");
            string dir = TempDir();
            // 4,500,000 bytes, large enough to split across four connections.
            byte[] data = File.ReadAllBytes(WriteFile(Path.Combine(dir, "src.bin"), 4500000, 7));
            string url = api.GetDownloadUrl(Put(api, Path.Combine(dir, "src.bin"), "0"));

            string whole = Path.Combine(dir, "a.bin");
            Assert.True(SegmentedDownloader.Download(url, whole, new SegmentedDownloader.Options { Connections = 4 }));
            Assert.Equal(data, File.ReadAllBytes(whole));
            // A finished download leaves no .part files behind.
            Assert.Empty(Directory.GetFiles(dir, "a.bin.part*"));

            // Slowed down so that the cut lands part way.
            string cut = Path.Combine(dir, "b.bin");
            long seen = 0;
            Assert.False(SegmentedDownloader.Download(url, cut, new SegmentedDownloader.Options
            { Connections = 4, BytesPerSecond = 2 << 20, Progress = (d, t) => seen = d, IsCancelled = () => seen > 1 << 20 }));
            // The parts are kept, and together they hold less than the whole file.
            Assert.True(Directory.GetFiles(dir, "b.bin.part*").Sum(p => new FileInfo(p).Length) < data.Length);
            // A byte changed in a kept part shows up in the result: the part was reused, not fetched again.
            byte[] p0 = File.ReadAllBytes(cut + ".part0");
            p0[0] ^= 0xFF;
            File.WriteAllBytes(cut + ".part0", p0);
            // The resume is run again with the same target path, so it finds the .part files left
            // by the cut.
            Assert.True(SegmentedDownloader.Download(url, cut, new SegmentedDownloader.Options { Connections = 4 }));
            byte[] got = File.ReadAllBytes(cut);
            Assert.Equal((byte)(data[0] ^ 0xFF), got[0]);
            // With the flipped byte put back, the rest must match the source exactly.
            got[0] = data[0];
            Assert.Equal(data, got);
            Assert.Empty(Directory.GetFiles(dir, "b.bin.part*"));
        }

        [Fact]
        public void ChunkedUploadStoppedAfterSomePiecesResumesFromTheSavedTicketAndAnUnknownTrackerThrows()
        {
            var api = _fx.Login("chunk");
            string path = WriteFile(Path.Combine(TempDir(), "c.bin"), 300000, 4);
            // Path, folder, size and last write time together identify the saved upload session.
            long total = new FileInfo(path).Length, ticks = new FileInfo(path).LastWriteTimeUtc.Ticks;
            var tk = new PanApi.UploadTicket { Tracker = Guid.NewGuid().ToString() };
            // Each completed chunk is recorded in UploadSessions with the tracker and the bytes
            // done.
            Action<long> touch = d => UploadSessions.Touch(path, "0", total, ticks, tk.Tracker, d);
            Assert.Throws<OperationCanceledException>(() =>
                api.Upload(path, "0", 65536, null, () => tk.Offset >= 131072, tk, touch));

            UploadSession prev = UploadSessions.Find(path, "0", total, ticks);
            // The saved session records exactly the two finished chunks.
            Assert.Equal(131072, prev.Done);
            long first = -1;
            // The resume ticket carries the saved tracker and offset.
            var resume = new PanApi.UploadTicket { Tracker = prev.Tracker, Offset = prev.Done };
            var r = api.Upload(path, "0", 65536, (d, t) => { if (first < 0) first = d; }, null, resume, touch);
            Assert.True(r.Success, r.Message);
            // The first progress report already lies past 131072, so the upload went on instead of
            // starting over.
            Assert.True(first > prev.Done, "went on from " + first);
            Assert.Equal(File.ReadAllBytes(path), Fetch(api, PanApi.Str(r.Data, "id")));
            // The root holds one whole file, not a second copy from the resumed run.
            Assert.Equal(new[] { "c.bin:300000" }, ServerTree(api, "0"));

            // The finished tracker is gone on the server: resuming under it throws instead of failing quietly.
            Assert.ThrowsAny<InvalidOperationException>(() => api.Upload(path, "0", 65536, null, null,
                new PanApi.UploadTicket { Tracker = prev.Tracker, Offset = prev.Done }, null));
        }

        [Fact]
        public void FolderTreeUploadsIntoTheSameTreeAndASecondRunReusesTheFolders()
        {
            var api = _fx.Login("fup");
            string root = MakeTree();
            // BuildTree creates the server folders and returns pairs of local file and target
            // folder id, which are then uploaded one by one.
            var jobs = FolderUploader.BuildTree(api, new[] { Path.Combine(root, "A") }, "0", null);
            foreach (var kv in jobs) Put(api, kv.Key, kv.Value);
            // LocalTree(root) includes "A/", so the server root must mirror the whole tree, empty
            // E included.
            Assert.Equal(LocalTree(root), ServerTree(api, "0"));

            var again = FolderUploader.BuildTree(api, new[] { Path.Combine(root, "A") }, "0", null);
            // A second run returns the same folder ids in the same order, so existing folders are
            // reused instead of duplicated.
            Assert.Equal(jobs.Select(j => j.Value), again.Select(j => j.Value));
            Assert.Equal(LocalTree(root), ServerTree(api, "0"));
        }

        [Fact]
        public void ServerFolderTreeDownloadsToTheSameLocalTree()
        {
            var api = _fx.Login("fdown");
            string root = MakeTree(), src = Path.Combine(root, "A");
            Directory.Delete(Path.Combine(src, "E"));
            foreach (var kv in FolderUploader.BuildTree(api, new[] { src }, "0", null)) Put(api, kv.Key, kv.Value);
            var a = (Dictionary<string, object>)PanApi.List(api.FolderListing("0").Data, "folders")[0];

            string dest = TempDir();
            // The count returned is the number of files written: a.txt, b.txt and c.bin; A's
            // contents land directly in dest.
            Assert.Equal(3, FolderDownloader.Download(api, PanApi.Str(a, "id"), dest, null));
            Assert.Equal(LocalTree(src), LocalTree(dest));
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(dest + f.Substring(src.Length)));

            // A second file of the same name in A lands beside the first instead of over it.
            string dup = Put(api, WriteFile(Path.Combine(TempDir(), "a.txt"), 500, 9), PanApi.Str(a, "id"));
            string again = TempDir();
            // The extra file raises the count to 4.
            Assert.Equal(4, FolderDownloader.Download(api, PanApi.Str(a, "id"), again, null));
            Assert.Equal(File.ReadAllBytes(Path.Combine(src, "a.txt")), File.ReadAllBytes(Path.Combine(again, "a.txt")));
            // The file already on disk keeps the plain name and the newcomer is written as "a
            // (1).txt".
            Assert.Equal(Fetch(api, dup), File.ReadAllBytes(Path.Combine(again, "a (1).txt")));
        }

        [Fact]
        public void UrlUploadOfALoopbackFileEndsInTheFolderWithItsSize()
        {
            var api = _fx.Login("url");
            // The source URL is a download link from the same loopback server.
            string url = api.GetDownloadUrl(Put(api, WriteFile(Path.Combine(TempDir(), "src.bin"), 50000, 5), "0"));
            string folder = PanApi.Str(api.CreateFolder("inbox", "0", 0).Data, "id");
            string id = PanApi.Str(api.UrlUploadAdd(url, folder).Data, "scheduled_item_id");
            Dictionary<string, object> st = null;
            string state = "";
            // Polls every 100 ms, at most 100 times (about ten seconds), while the status is empty
            // or still "downloading".
            for (int i = 0; i < 100 && (state == "" || state == "downloading"); i++)
            {
                Thread.Sleep(100);
                st = api.UrlUploadStatus(id).Data;
                state = PanApi.Str(st, "status");
            }
            Assert.Equal("finished", state);
            // The reported size and the folder listing both show all 50000 bytes.
            Assert.Equal("50000", PanApi.Str(PanApi.Dict(st, "downloaded_file"), "size"));
            Assert.Equal(new[] { "src.bin:50000" }, ServerTree(api, folder));
        }

        [Fact]
        public void UploadLimitHoldsAnUploadToTheSetRate()
        {
            var api = _fx.Login("limit");
            string path = WriteFile(Path.Combine(TempDir(), "l.bin"), 256 * 1024, 6);
            var sw = Stopwatch.StartNew();
            // The limit is static on PanApi, so the finally block resets it before any other
            // upload runs.
            PanApi.UploadLimitKB = 128;
            try { Put(api, path, "0"); }
            finally { PanApi.UploadLimitKB = 0; }
            var limited = sw.Elapsed;
            // The unlimited upload runs second, so that no first-call warm-up is counted in it.
            sw.Restart();
            Put(api, path, "0");
            var free = sw.Elapsed;
            // At most one second's worth passes at once; the other 128 KB take a second at 128 KB/s.
            Assert.True(limited.TotalSeconds > 0.9 && limited > free + free, "limited " + limited + ", free " + free);
        }
    }
}
