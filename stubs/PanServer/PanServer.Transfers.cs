// STAND-IN for the storage server's transfer side (see PanServer.cs): direct download links that
// answer Range requests, whole and chunked uploads (chunks kept under the client's tracker, so an
// interrupted upload resumes from the offset held here), and URL uploads that this stand-in really
// fetches over HTTP into the account's folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace PanStub
{
    public partial class PanServer
    {
        private class UploadSlot { public Account Acc; public string TempPath; public long Received; }
        private class UrlJob { public Account Acc; public string Url, FolderId, Status = "downloading", Error = ""; public long TotalSize; public StoredFile File; }

        private readonly Dictionary<string, UploadSlot> _uploads = new Dictionary<string, UploadSlot>();
        private readonly Dictionary<string, KeyValuePair<Account, string>> _links = new Dictionary<string, KeyValuePair<Account, string>>();
        private readonly Dictionary<string, UrlJob> _urlJobs = new Dictionary<string, UrlJob>();

        partial void RegisterTransferOps()
        {
            Op("file_download_url", (acc, a) =>
            {
                StoredFile f;
                if (!acc.Files.TryGetValue(Arg(a, "file_id"), out f)) throw new ApiError("File not found.", 404);
                f.Downloads++;
                string key = Guid.NewGuid().ToString("N");
                _links[key] = new KeyValuePair<Account, string>(acc, f.Id);
                return new Dictionary<string, object> { { "download_url", BaseUrl + "/dl/" + key + "/" + Uri.EscapeDataString(f.Name) } };
            });

            Op("upload_progress", (acc, a) =>
            {
                UploadSlot u;
                if (!_uploads.TryGetValue(Arg(a, "tracker"), out u) || u.Acc != acc) throw new ApiError("Upload session not found or expired.", 404);
                return new Dictionary<string, object> { { "tracker", Arg(a, "tracker") }, { "offset", u.Received } };
            });

            Op("url_upload_add", (acc, a) =>
            {
                string url = Arg(a, "url");
                if (!url.StartsWith("http://") && !url.StartsWith("https://")) throw new ApiError("Invalid URL.");
                var job = new UrlJob { Acc = acc, Url = url, FolderId = TargetFolder(acc, Arg(a, "folder_id")) };
                string id = NewId();
                _urlJobs[id] = job;
                new Thread(() => Fetch(job)) { IsBackground = true }.Start();
                return new Dictionary<string, object> { { "scheduled_item_id", id } };
            });

            Op("url_upload_status", (acc, a) =>
            {
                UrlJob job;
                if (!_urlJobs.TryGetValue(Arg(a, "scheduled_item_id"), out job) || job.Acc != acc) throw new ApiError("Scheduled item not found.", 404);
                var d = new Dictionary<string, object> { { "status", job.Status }, { "total_size", job.TotalSize }, { "error", job.Error } };
                if (job.File != null) d["downloaded_file"] = new Dictionary<string, object> { { "id", job.File.Id }, { "name", job.File.Name }, { "size", job.File.Size } };
                return d;
            });

            Route("/dl/", ServeDownload);
            Route("/upload", ReceiveUpload);
        }

        private string TargetFolder(Account acc, string id)
        {
            if (id == "" || id == Root) return Root;
            if (!acc.Folders.ContainsKey(id)) throw new ApiError("Folder not found.", 404);
            return id;
        }

        /// <summary>Moves the received bytes into the store as a new file of the folder (under Gate).</summary>
        private StoredFile Store(Account acc, string folderId, string name, string tempPath)
        {
            var f = new StoredFile { Id = NewId(), Name = name, FolderId = folderId, Size = new FileInfo(tempPath).Length };
            File.Move(tempPath, FilePath(f.Id));
            acc.Files[f.Id] = f;
            return f;
        }

        /// <summary>GET /dl/{key}/{name}: the file's bytes, or the asked "bytes=a-b" / "bytes=a-" range as 206.</summary>
        private void ServeDownload(HttpListenerContext ctx)
        {
            string[] seg = ctx.Request.Url.AbsolutePath.Split('/');
            KeyValuePair<Account, string> link;
            StoredFile f = null;
            lock (Gate)
                if (seg.Length > 2 && _links.TryGetValue(seg[2], out link)) link.Key.Files.TryGetValue(link.Value, out f);
            if (f == null) { ctx.Response.StatusCode = 404; return; }
            using (var fs = File.OpenRead(FilePath(f.Id)))
            {
                long len = fs.Length, from = 0, to = len - 1;
                string range = ctx.Request.Headers["Range"];
                ctx.Response.AddHeader("Accept-Ranges", "bytes");
                if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes="))
                {
                    string[] ab = range.Substring(6).Split(',')[0].Split('-');
                    from = long.Parse(ab[0], CultureInfo.InvariantCulture);
                    if (ab[1].Trim().Length > 0) to = Math.Min(to, long.Parse(ab[1], CultureInfo.InvariantCulture));
                    if (from > to) { ctx.Response.StatusCode = 416; ctx.Response.AddHeader("Content-Range", "bytes */" + len); return; }
                    ctx.Response.StatusCode = 206;
                    ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + len);
                }
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength64 = to - from + 1;
                fs.Seek(from, SeekOrigin.Begin);
                byte[] buf = new byte[64 * 1024];
                for (long left = to - from + 1; left > 0; )
                {
                    int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (n <= 0) break;
                    ctx.Response.OutputStream.Write(buf, 0, n);
                    left -= n;
                }
            }
        }

        /// <summary>
        /// PUT /upload?access_token&amp;folder_id&amp;filename with the bytes as body. Without a tracker the
        /// body is the whole file. With tracker&amp;offset&amp;total it is the piece at offset: offset 0 opens
        /// the tracker, a later piece must continue exactly where the tracker stands, and the piece
        /// that reaches total stores the file.
        /// </summary>
        private void ReceiveUpload(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string tracker = q["tracker"] ?? "", name = q["filename"] ?? "";
            long offset, total;
            long.TryParse(q["offset"], out offset);
            long.TryParse(q["total"], out total);
            try
            {
                Account acc;
                string folderId;
                UploadSlot slot = null;
                lock (Gate)
                {
                    acc = AccountOf(q["access_token"]);
                    if (acc == null) throw new ApiError("Invalid or expired access_token.", 401);
                    folderId = TargetFolder(acc, q["folder_id"] ?? "");
                    if (name.Length == 0) throw new ApiError("Please provide a file name.");
                    if (tracker.Length > 0 && offset == 0)
                        _uploads[tracker] = slot = new UploadSlot { Acc = acc, TempPath = Path.Combine(DataDir, "up-" + NewId() + ".tmp") };
                    else if (tracker.Length > 0)
                    {
                        if (!_uploads.TryGetValue(tracker, out slot) || slot.Acc != acc) throw new ApiError("Upload session not found or expired.", 404);
                        if (slot.Received != offset) throw new ApiError("Offset " + offset + " does not match the " + slot.Received + " bytes received.", 409);
                    }
                }
                string temp = slot != null ? slot.TempPath : Path.Combine(DataDir, "up-" + Guid.NewGuid().ToString("N") + ".tmp");
                long got;
                // Bytes past the tracker's offset are from a piece that broke off: they are dropped.
                // Such a piece may still hold the file until its handler sees the break; the next
                // piece waits for it.
                lock (slot ?? new object())
                using (var fs = new FileStream(temp, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    fs.SetLength(offset);
                    fs.Seek(offset, SeekOrigin.Begin);
                    ctx.Request.InputStream.CopyTo(fs);
                    got = fs.Length;
                }
                if (got - offset != ctx.Request.ContentLength64) throw new ApiError("The body broke off.");
                object data;
                lock (Gate)
                {
                    if (slot != null) slot.Received = got;
                    if (slot != null && got < total) data = new Dictionary<string, object> { { "tracker", tracker }, { "offset", got } };
                    else
                    {
                        if (slot != null) _uploads.Remove(tracker);
                        data = FileEntry(Store(acc, folderId, name, temp));
                    }
                }
                Reply(ctx, 200, "success", "OK", data);
            }
            catch (ApiError e) { Reply(ctx, e.Status, "error", e.Message, null); }
        }

        /// <summary>Fetches a URL upload for real into the job's folder.</summary>
        private void Fetch(UrlJob job)
        {
            string temp = Path.Combine(DataDir, "url-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
                using (var resp = http.GetAsync(job.Url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    resp.EnsureSuccessStatusCode();
                    job.TotalSize = resp.Content.Headers.ContentLength ?? 0;
                    using (var src = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var dst = File.Create(temp))
                        src.CopyTo(dst);
                }
                string name = Uri.UnescapeDataString(Path.GetFileName(new Uri(job.Url).AbsolutePath));
                lock (Gate)
                {
                    job.File = Store(job.Acc, job.FolderId, name.Length > 0 ? name : "download", temp);
                    job.Status = "finished";
                }
            }
            catch (Exception ex)
            {
                lock (Gate) { job.Status = "failed"; job.Error = ex.Message; }
                try { File.Delete(temp); } catch { }
            }
        }
    }
}
