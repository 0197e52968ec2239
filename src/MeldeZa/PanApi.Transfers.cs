using System;
using System.IO;
using System.Net;
using System.Text;
using MeldeZa.Wpf;

namespace MeldeZa
{
    public partial class PanApi
    {
        /// <summary>续传凭据：tracker 是服务器上这轮分片上传的进度 id，Offset 是从哪个字节接着传。</summary>
        public class UploadTicket
        {
            public string Tracker { get; set; }
            public long Offset { get; set; }
        }

        /// <summary>套餐上传等级（由账户信息填入），上传 URL 要用。</summary>
        public static int UploadUrlLevel { get; set; }

        /// <summary>直链：不带令牌也能下载、支持 Range，失败为 ""。</summary>
        public string GetDownloadUrl(string fileId)
        {
            var r = Call("file_download_url", "file_id", fileId ?? "");
            return r.Success ? Str(r.Data, "download_url") : "";
        }

        /// <summary>服务器直接抓取 url 存进 folderId；data.scheduled_item_id 用来查进度。</summary>
        public ApiResult UrlUploadAdd(string url, string folderId)
        {
            return Call("url_upload_add", "url", url ?? "", "folder_id", folderId ?? "0");
        }

        /// <summary>抓取进度：data.status（downloading / finished / failed）、total_size、downloaded_file{id, name, size}。</summary>
        public ApiResult UrlUploadStatus(string scheduledItemId)
        {
            return Call("url_upload_status", "scheduled_item_id", scheduledItemId ?? "");
        }

        /// <summary>
        /// 上传文件。chunk 为 0 时整个文件一次发出；否则按 chunk 字节分片，从 ticket.Offset 起在同一个
        /// tracker 下续传（ticket 为空时新开一轮），每片被服务器接收后回调 onChunkDone(已传字节)。
        /// progress 报的是整个文件的绝对字节数。取消时抛 OperationCanceledException；
        /// 服务器不认这个 tracker（过期等）时抛异常，由调用方从 0 重传。
        /// </summary>
        public ApiResult Upload(string path, string folderId, long chunk, Action<long, long> progress,
            Func<bool> isCancelled, UploadTicket ticket, Action<long> onChunkDone)
        {
            long total = new FileInfo(path).Length;
            // With chunk 0 or less the whole file goes out in one request without a tracker, so
            // ticket and onChunkDone are not used.
            if (chunk <= 0) return SendPiece(path, folderId, null, 0, total, total, progress, isCancelled);
            // A ticket created here lives only inside this call, so a caller can resume only with
            // a ticket it passed in itself.
            if (ticket == null) ticket = new UploadTicket { Tracker = Guid.NewGuid().ToString() };
            long offset = 0;
            // A positive Offset only triggers the query; the position actually used is the one the
            // server reports, not ticket.Offset.
            if (ticket.Offset > 0)
            {
                // 续传：拿 tracker 向服务器查它已收到多少，从那里接着传
                var p = Call("upload_progress", "tracker", ticket.Tracker);
                if (!p.Success) throw new InvalidOperationException("续传被拒绝：" + p.Message);
                // If the reply has no parsable offset, TryParse leaves 0 and the upload restarts
                // from the first byte under the same tracker.
                long.TryParse(Str(p.Data, "offset"), out offset);
            }
            ApiResult r;
            // A do loop, so an empty file still sends one zero-length piece.
            do
            {
                // The last piece carries the remainder; a 10 MB file with 4 MB chunks sends 4, 4
                // and 2 MB.
                long len = Math.Min(chunk, total - offset);
                r = SendPiece(path, folderId, ticket.Tracker, offset, len, total, progress, isCancelled);
                if (!r.Success) return r;
                offset += len;
                // The ticket advances only after the server accepted the piece, so a failed piece
                // is sent again on resume.
                ticket.Offset = offset;
                if (onChunkDone != null) onChunkDone(offset);
            } while (offset < total);
            return r;
        }

        /// <summary>把文件的 [offset, offset+len) 作为请求体 PUT 到上传地址；每 64 KB 过一次限速。</summary>
        private ApiResult SendPiece(string path, string folderId, string tracker, long offset, long len, long total,
            Action<long, long> progress, Func<bool> isCancelled)
        {
            // The token travels in the query string because the request body is the raw file
            // bytes; offset and total are added only for chunked uploads.
            string url = ApiConfig.Server + "/upload?level=" + UploadUrlLevel
                + "&access_token=" + Uri.EscapeDataString(AccessToken ?? "") + "&account_id=" + Uri.EscapeDataString(AccountId ?? "")
                + "&folder_id=" + Uri.EscapeDataString(folderId ?? "0") + "&filename=" + Uri.EscapeDataString(Path.GetFileName(path))
                + (tracker == null ? "" : "&tracker=" + Uri.EscapeDataString(tracker) + "&offset=" + offset + "&total=" + total);
            var r = new ApiResult();
            bool cancelled = false;
            var req = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                req.Method = "PUT";
                req.ContentType = "application/octet-stream";
                // With write buffering off the body streams straight from disk, so exactly len
                // bytes must be written or the request fails.
                req.ContentLength = len;
                req.AllowWriteStreamBuffering = false;
                req.Timeout = _timeoutMs;
                req.ReadWriteTimeout = _timeoutMs;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var s = req.GetRequestStream())
                {
                    fs.Seek(offset, SeekOrigin.Begin);
                    byte[] buf = new byte[64 * 1024];
                    long sent = 0;
                    while (sent < len)
                    {
                        // Cancellation is checked before each 64 KB block; the request is aborted
                        // before throwing so the partial piece is not completed.
                        if (isCancelled != null && isCancelled()) { cancelled = true; req.Abort(); throw new OperationCanceledException(); }
                        int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, len - sent));
                        // A read that ends before len bytes means the file got shorter after its
                        // length was taken.
                        if (n <= 0) throw new IOException("文件在上传中被改动：" + path);
                        UploadThrottle.Consume(n);
                        s.Write(buf, 0, n);
                        sent += n;
                        // Progress is absolute within the file: offset plus the bytes sent in this
                        // piece.
                        if (progress != null) progress(offset + sent, total);
                    }
                }
                ReadReply(req, r);
            }
            catch (Exception ex)
            {
                // 中止请求后关闭请求流还会再抛一次，这时仍按取消处理
                if (cancelled) throw new OperationCanceledException();
                // On failure Raw holds the exception message rather than a server reply.
                r.Raw = ex.Message;
            }
            if (!r.Success) Log("upload failed: " + r.Message);
            return r;
        }
    }
}
