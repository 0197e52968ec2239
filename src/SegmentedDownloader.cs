using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeZa.Wpf
{
    // =======================================================================
    // Multi-segment (multi-connection) downloader to speed up server↔client
    // traffic. Uses HTTP range requests when the server supports them (falls
    // back to a single stream otherwise). Pure .NET, no extra assemblies.
    // =======================================================================
    internal static class SegmentedDownloader
    {
        private const int MinSegmentSize = 2 * 1024 * 1024; // 2MB
        private const int BufferSize = 128 * 1024;          // 128KB
        private const int MaxRetry = 3;

        public class Options
        {
            public int Connections = 8;
            public Action<long, long> Progress;          // (done, total)
            public Func<bool> IsCancelled;
            public Action<string> Status;
            public bool Background;                      // lower priority
            public long BytesPerSecond;                  // bandwidth limit, 0 = unlimited
        }

        /// <summary>
        /// Download url to dest (overwriting). Supports segments + resume.
        /// Existing .part files are reused so a partial file can be resumed.
        /// </summary>
        public static bool Download(string url, string dest, Options opt)
        {
            if (opt == null) opt = new Options();
            string dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            long total = -1;
            bool rangeOk = Probe(url, out total);
            long existing = ExistingSize(dest);
            // A destination file whose size already equals the server-reported length counts as
            // finished, so no request is made. A size of 0 or an unknown total never takes this
            // shortcut.
            if (existing > 0 && total > 0 && existing == total) return true; // already done

            int n = opt.Connections;
            if (n < 1) n = 1;
            // Segmenting needs range support, a known length and at least 4MB. Otherwise the work
            // falls back to one stream; a Connections value below 1 is also treated as 1.
            if (!rangeOk || total <= 0 || total < 4 * 1024 * 1024) n = 1; // not segmentable / too small

            if (n <= 1)
                return SingleStream(url, dest, total, opt);

            return MultiSegment(url, dest, total, n, opt);
        }

        // Ask the server whether it supports byte ranges; return total length.
        private static bool Probe(string url, out long total)
        {
            total = -1;
            try
            {
                using (var http = new System.Net.Http.HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(30);
                    var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                    // A request for only byte 0 is a cheap probe. A 206 reply proves ranges work,
                    // and the full size comes from the "/total" part of Content-Range rather than
                    // from Content-Length, which here would be 1.
                    req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
                    using (var resp = http.SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                    {
                        if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent) return false;
                        var cr = resp.Content.Headers.ContentRange;
                        if (cr != null && cr.Length.HasValue) total = cr.Length.Value;
                        else if (resp.Content.Headers.ContentLength.HasValue) total = resp.Content.Headers.ContentLength.Value;
                        // A 206 reply without any usable length still reports no range support,
                        // which forces a single stream.
                        return total > 0;
                    }
                }
            }
            catch (Exception ex) { Log.Write("range probe failed: " + ex.Message); return false; }
        }

        private static long ExistingSize(string path)
        {
            try { return File.Exists(path) ? new FileInfo(path).Length : 0; } catch { return 0; }
        }

        // ---- single stream fallback ---------------------------------------
        private static bool SingleStream(string url, string dest, long total, Options opt)
        {
            long startAt = ExistingSize(dest);
            // When the local file is already at or beyond the known total, it is treated as
            // complete and nothing is fetched.
            if (total > 0 && startAt >= total) return true;

            try
            {
                if (opt.Status != null) opt.Status("下载中");
                using (var http = new System.Net.Http.HttpClient())
                {
                    http.Timeout = TimeSpan.FromHours(6);
                    var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                    // The range asks for everything from the current file size onward, so the
                    // stream continues the partial file.
                    if (startAt > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(startAt, null);
                    using (var resp = http.SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                    {
                        resp.EnsureSuccessStatusCode();
                        // A 2xx reply other than 206 carries the whole body. Resetting startAt
                        // makes the FileStream below use Create, truncating the old bytes instead
                        // of appending a second full copy.
                        if (startAt > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                        {
                            // server ignored the range -> start over
                            startAt = 0;
                        }
                        // Without a probed total, the length is the remaining body plus what is
                        // already on disk. For example, 3,000,000 bytes on disk plus a
                        // Content-Length of 7,000,000 gives 10,000,000. If the length header is
                        // missing, the result is startAt - 1.
                        if (total <= 0) total = (resp.Content.Headers.ContentLength ?? -1) + startAt;
                        using (var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (var fs = new FileStream(dest, startAt > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buf = new byte[BufferSize];
                            int read;
                            long done = startAt;
                            var limiter = opt.BytesPerSecond > 0 ? new RateLimiter(opt.BytesPerSecond) : null;
                            while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                            {
                                // A cancel returns false with the partial file kept, so the next
                                // call can resume from its size.
                                if (opt.IsCancelled != null && opt.IsCancelled()) return false;
                                fs.Write(buf, 0, read);
                                done += read;
                                if (limiter != null) limiter.Consume(read);
                                if (opt.Progress != null) opt.Progress(done, total);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex) { Log.Write("single download failed: " + ex.Message); throw; }
        }

        // ---- multi-segment download + merge -------------------------------
        private class Part
        {
            public int Index;
            public long From;   // inclusive byte offset in the file
            public long To;     // inclusive
            public long Done;   // bytes already completed (per segment)
            public string PartPath;
            public RateLimiter Limiter;
        }

        private static bool MultiSegment(string url, string dest, long total, int connections, Options opt)
        {
            // Integer division puts the remainder into the last segment. For example, total
            // 10,000,001 with 8 connections gives segSize 1,250,000, and part 7 runs from
            // 8,750,000 to 10,000,000.
            long segSize = total / connections;
            // One limiter is shared by all parts, so BytesPerSecond caps the combined rate rather
            // than the rate of each connection.
            var limiter = opt.BytesPerSecond > 0 ? new RateLimiter(opt.BytesPerSecond) : null;

            var parts = new List<Part>(connections);
            for (int i = 0; i < connections; i++)
            {
                long from = i * segSize;
                long to = (i == connections - 1) ? total - 1 : from + segSize - 1;
                // Part file names depend only on dest and the index. Resuming therefore requires
                // the same connection count, because the byte ranges are recomputed from it.
                var p = new Part { Index = i, From = from, To = to, PartPath = dest + ".part" + i, Limiter = limiter };
                parts.Add(p);
            }

            // pick up existing segment progress (resume)
            foreach (var p in parts)
            {
                long existing = ExistingSize(p.PartPath);
                if (existing > 0)
                {
                    // Existing part bytes are capped at the segment length, so an oversized part
                    // file cannot push Done past the segment.
                    p.Done = Math.Min(existing, p.To - p.From + 1);
                }
            }

            if (opt.Status != null) opt.Status("下载中（" + connections + " 段）");

            // background thread reports combined progress
            System.Threading.ManualResetEventSlim stop = new System.Threading.ManualResetEventSlim(false);
            // Done is updated by worker threads, so progress is summed here with Interlocked.Read
            // every 300ms instead of being reported on each write.
            var reporter = new Thread(delegate()
            {
                while (!stop.Wait(300))
                {
                    long done = 0;
                    foreach (var p in parts) done += Interlocked.Read(ref p.Done);
                    if (opt.Progress != null) opt.Progress(done, total);
                    // Cancellation is observed here too, and the loop stops early. Workers check
                    // IsCancelled separately on their own.
                    if (opt.IsCancelled != null && opt.IsCancelled()) { stop.Set(); break; }
                }
                // final report
                long d2 = 0;
                foreach (var p in parts) d2 += Interlocked.Read(ref p.Done);
                if (opt.Progress != null) opt.Progress(d2, total);
            });
            reporter.IsBackground = true;
            reporter.Start();

            bool success = true;
            var errors = new List<string>();
            try
            {
                // Each part gets its own thread slot, so all segments can download at once.
                Parallel.ForEach(parts, new ParallelOptions { MaxDegreeOfParallelism = connections }, delegate(Part p)
                {
                    try
                    {
                        DownloadPart(url, p, opt);
                    }
                    catch (Exception ex)
                    {
                        // Workers only ever write false, so concurrent writes cannot turn a
                        // failure back into success.
                        success = false;
                        lock (errors) errors.Add("第 " + (p.Index + 1) + " 段：" + ex.Message);
                        Log.Write("segment " + p.Index + " failed: " + ex);
                    }
                });
            }
            finally
            {
                stop.Set();
                // The join is bounded so that a progress callback that blocks cannot hold up the
                // merge.
                reporter.Join(1500);
            }

            // Cancellation is checked before the error check. A cancelled run returns false and
            // keeps its part files for resuming.
            if (opt.IsCancelled != null && opt.IsCancelled()) return false;
            if (!success) throw new Exception(string.Join("；", errors.ToArray()));

            // merge segments in order into dest
            if (opt.Status != null) opt.Status("合并分段...");
            try
            {
                // Parts are appended in index order, which is byte order, and Create overwrites
                // any existing dest. Part files are deleted only after the whole merge has
                // succeeded.
                using (var outFs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    foreach (var p in parts)
                    {
                        using (var inFs = File.OpenRead(p.PartPath))
                        {
                            byte[] buf = new byte[BufferSize];
                            int read;
                            while ((read = inFs.Read(buf, 0, buf.Length)) > 0) outFs.Write(buf, 0, read);
                        }
                    }
                }
                foreach (var p in parts)
                {
                    try { File.Delete(p.PartPath); } catch { }
                }
                return true;
            }
            catch (Exception ex) { Log.Write("merge failed: " + ex.Message); throw; }
        }

        // Download one segment via its own HTTP request, resuming from the
        // bytes already present in p.PartPath.
        private static void DownloadPart(string url, Part p, Options opt)
        {
            long wantLen = p.To - p.From + 1;
            // A segment already complete from an earlier run makes no request at all.
            if (Interlocked.Read(ref p.Done) >= wantLen) return;

            for (int attempt = 1; attempt <= MaxRetry; attempt++)
            {
                if (opt.IsCancelled != null && opt.IsCancelled()) return;
                long already = Interlocked.Read(ref p.Done);
                // The start offset is recomputed from Done on every attempt. A retry therefore
                // continues after the bytes already appended instead of repeating them.
                long start = p.From + already;

                try
                {
                    using (var http = new System.Net.Http.HttpClient())
                    {
                        http.Timeout = TimeSpan.FromHours(6);
                        var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(start, p.To);
                        using (var resp = http.SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                        {
                            // Anything other than 206 would be the whole file and would corrupt
                            // this segment's file, so it is treated as a failure and retried.
                            if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                                throw new Exception("服务器未返回 206（不支持分段）");
                            using (var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                            using (var fs = new FileStream(p.PartPath, FileMode.Append, FileAccess.Write, FileShare.Read))
                            {
                                byte[] buf = new byte[BufferSize];
                                int read;
                                while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                                {
                                    // Returning here leaves Done short. MultiSegment then sees the
                                    // cancel and returns false before any completeness check.
                                    if (opt.IsCancelled != null && opt.IsCancelled()) return;
                                    fs.Write(buf, 0, read);
                                    Interlocked.Add(ref p.Done, read);
                                    if (p.Limiter != null) p.Limiter.Consume(read);
                                }
                            }
                        }
                    }
                    // verify this segment finished
                    if (Interlocked.Read(ref p.Done) >= wantLen) return;
                    // A stream that ended early counts as a failed attempt, so the retry resumes
                    // from the new Done.
                    throw new Exception("分段未下载完整");
                }
                catch (Exception ex)
                {
                    // The last attempt rethrows to the ForEach handler. Earlier attempts back off
                    // 500ms and then 1000ms.
                    if (attempt >= MaxRetry) throw;
                    Log.Write("segment " + p.Index + " retry " + attempt + ": " + ex.Message);
                    Thread.Sleep(500 * attempt);
                    continue;
                }
            }
        }

        // Remove leftover segment files from a failed/cancelled attempt.
        public static void Cleanup(bool deleteParts, string dest, int connections)
        {
            if (!deleteParts) return;
            // At least part0 is checked even for a connection count of 0 or less.
            for (int i = 0; i < Math.Max(1, connections); i++)
            {
                try { if (File.Exists(dest + ".part" + i)) File.Delete(dest + ".part" + i); } catch { }
            }
        }

        private class RateLimiter
        {
            private readonly long _rate;          // bytes/second, 0 = unlimited
            private long _allowance;
            private DateTime _last = DateTime.Now;
            private readonly object _gate = new object();
            public RateLimiter(long bytesPerSecond)
            {
                _rate = bytesPerSecond;
                // The bucket starts at a quarter of a second's worth, with a floor of 64KB, so the
                // first reads pass without waiting.
                _allowance = Math.Max(65536, bytesPerSecond / 4);
            }
            public void Consume(int bytes)
            {
                if (_rate <= 0) return;
                long waitMs = 0;
                lock (_gate)
                {
                    DateTime now = DateTime.Now;
                    double passed = (now - _last).TotalSeconds;
                    _last = now;
                    // The bucket refills by elapsed time times the rate. It is capped at one
                    // second's worth (minimum 64KB), so idle time cannot build an unlimited burst.
                    _allowance = _allowance + (long)(passed * _rate);
                    long maxBurst = Math.Max(65536, _rate);
                    if (_allowance > maxBurst) _allowance = maxBurst;
                    _allowance -= bytes;
                    if (_allowance < 0)
                    {
                        // Debt is turned into a wait. For example, at 1MB/s a 128KB read with an
                        // empty bucket gives 131072 * 1000 / 1048576 = 125ms. The debt stays and the
                        // time slept pays it off at the next call, so that time is not counted twice.
                        waitMs = (long)(-_allowance * 1000.0 / _rate);
                    }
                }
                // The sleep happens outside the lock so other parts can still account their bytes.
                // Each wait is capped at one second.
                if (waitMs > 0) Thread.Sleep((int)Math.Min(waitMs, 1000));
            }
        }
    }
}
