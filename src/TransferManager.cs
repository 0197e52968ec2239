/*
 * Keeps an observable list of transfer items for the UI and runs each upload or download as a
 * delegate taken from one of two FIFO queues, served by a pool of background workers whose size is
 * clamped to 1-5 per direction. Each Add method builds an item, inserts it at the top of Items on
 * the dispatcher thread, saves state, and enqueues its work; the same work, preceded by Reset, is
 * stored as the item's RetryAction. Workers report through Set and Progress, which change item
 * fields and marshal Notify and the completion events to the dispatcher. Pause and cancel both
 * raise the item's CancelRequested flag, which running work polls. The list is written to a JSON
 * file, and RestoreState rebuilds items from it, picking each item's retry work from the saved
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MeldeZa.Wpf
{
    /// <summary>
    /// 传输管理器：多任务并发上传/下载。
    /// 用 PanApi 取直链，交给分片下载器在后台线程下载，进度通过 Dispatcher 回传到界面。
    /// 上传、下载各有独立队列，默认并发 2 个。
    /// </summary>
    class TransferManager
    {
        /// <summary>ZIP 协议单文件上限 5 GB</summary>
        public const long ZipLimitBytes = 5L * 1024 * 1024 * 1024;

        /// <summary>
        /// Replaced only through SetApi with a non-null value; the run methods read this field when
        /// they execute, so jobs started after a swap use the new instance.
        /// </summary>
        private PanApi _api;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Holds delegates already wrapped by Counted; the queue object is also the lock that
        /// guards it and _dlWorkers.
        /// </summary>
        private readonly Queue<Action> _downQueue = new Queue<Action>();
        /// <summary>
        /// Same role for uploads, guarded together with _ulWorkers.
        /// </summary>
        private readonly Queue<Action> _upQueue = new Queue<Action>();
        /// <summary>
        /// Upper bound on download workers, kept within 1-5 by SetMaxDownloads.
        /// </summary>
        private int _maxDownloads = 2;
        private int _maxUploads = 2;
        /// <summary>
        /// Live worker counts: raised in the Pump methods and lowered in WorkerLoop, both under the
        /// matching queue's lock.
        /// </summary>
        private int _dlWorkers, _ulWorkers;
        /// <summary>
        /// Read by every worker before it dequeues; volatile so a change made on the UI thread is
        /// seen without taking a lock.
        /// </summary>
        private volatile bool _paused;
        /// <summary>
        /// Serializes the file writes in SaveState only; the Items snapshot is taken outside it.
        /// </summary>
        private readonly object _stateGate = new object();
        public bool IsPaused { get { return _paused; } }

        /// <summary>
        /// Only stops workers from taking their next queued action; work that is already running is
        /// not interrupted.
        /// </summary>
        public void SetPaused(bool paused) { _paused = paused; }
        /// <summary>
        /// A null argument is ignored, so _api keeps its previous instance.
        /// </summary>
        public void SetApi(PanApi api) { if (api != null) _api = api; }

        /// <summary>下载并发上限（1-5）。</summary>
        public void SetMaxDownloads(int n) { _maxDownloads = Math.Max(1, Math.Min(5, n)); PumpDownload(); }
        /// <summary>
        /// Example: SetMaxUploads(9) stores 5 and SetMaxUploads(0) stores 1; the pump then starts
        /// extra workers at once if uploads are queued. Lowering the limit stops no worker, and
        /// running workers keep draining the queue until it is empty.
        /// </summary>
        public void SetMaxUploads(int n) { _maxUploads = Math.Max(1, Math.Min(5, n)); PumpUpload(); }

        /// <summary>遇到压缩包时询问密码的回调。</summary>
        public Func<string, string> AskArchivePassword;

        /// <summary>非致命提示（例如文件夹过大、回退到逐个上传）——交给界面弹出来。</summary>
        public Action<string> Info;

        /// <summary>文件夹内所有文件的总大小（字节）。</summary>
        public static long FolderSize(string dir)
        {
            // Sums the lengths of all files under dir, counting every subfolder.
            long total = 0;
            try
            {
                // If the enumeration itself throws, nothing is added and the method returns 0.
                foreach (string f in System.IO.Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories))
                {
                    // A file whose length cannot be read counts as 0 bytes.
                    try { total += new System.IO.FileInfo(f).Length; }
                    catch { }
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// Bound to the UI, so every insert and removal below goes through the dispatcher.
        /// </summary>
        public ObservableCollection<TransferItem> Items { get; private set; }

        /// <summary>
        /// Time of the last successful write, used to throttle unforced saves.
        /// </summary>
        private DateTime _lastSave = DateTime.MinValue;
        /// <summary>
        /// Fixed once per process from ResolveStatePath.
        /// </summary>
        private static readonly string StatePath = ResolveStatePath();

        private static string ResolveStatePath()
        {
            // A non-empty PXP_STATE_DIR environment variable overrides the default folder under
            // the roaming application-data directory.
            string dir = Environment.GetEnvironmentVariable("PXP_STATE_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeZa");
            return System.IO.Path.Combine(dir, "transfers.json");
        }

        /// <summary>
        /// The DispatcherTimer created here runs on the dispatcher of the thread that constructs
        /// the manager.
        /// </summary>
        public TransferManager(PanApi api, Dispatcher dispatcher)
        {
            _api = api;
            _dispatcher = dispatcher;
            Items = new ObservableCollection<TransferItem>();

            // 周期性兜底保存：只要列表里有未完成/已暂停的条目就写盘。
            var save = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            // Tick handlers run on that dispatcher thread, so Items is enumerated directly here.
            save.Tick += delegate
            {
                try
                {
                    // A single unfinished or paused item is enough to trigger a forced write every
                    // 8 seconds.
                    bool need = false;
                    foreach (var it in Items)
                    {
                        if (!it.IsFinished || it.Status == "已暂停") { need = true; break; }
                    }
                    if (need) SaveState(true);
                }
                catch { }
            };
            save.Start();
        }

        /// <summary>添加下载：做成可见的任务条目并开始下载（进度条在传输页更新）</summary>
        public TransferItem AddDownload(string fileId, string name, string dest)
        {
            // Id and FileId both hold the remote file id; the item then carries everything
            // RestoreState needs for the file-download retry branch.
            var it = new TransferItem { Id = fileId, Name = name, Kind = "下载", Status = "等待中", FileId = fileId, DestPath = dest };
            // The retry closure captures the same item, id and destination, and Reset clears the
            // cancel flag and progress before the work is queued again.
            it.RetryAction = delegate { Reset(it); EnqueueDownload(it, delegate { RunDownload(it, fileId, dest); }); };
            // Inserted before SaveState so the snapshot already includes the new row.
            Insert(it);
            SaveState(true);
            // Enqueueing raises it.Running at once, so Retry sees the item as busy even before a
            // worker picks it up.
            EnqueueDownload(it, delegate { RunDownload(it, fileId, dest); });
            return it;
        }

        public TransferItem AddUpload(string path, string folderId)
        {
            // Id and LocalPath both hold the local path; FolderId is the remote target folder.
            var it = new TransferItem { Id = path, Name = System.IO.Path.GetFileName(path), Kind = "上传", Status = "等待中", LocalPath = path, FolderId = folderId };
            it.RetryAction = delegate { Reset(it); EnqueueUpload(it, delegate { RunUpload(it, path, folderId); }); };
            Insert(it);
            SaveState(true);
            EnqueueUpload(it, delegate { RunUpload(it, path, folderId); });
            return it;
        }

        /// <summary>模拟上传（演示/集成验证用，无真实请求）。</summary>
        public void AddSimulated(string name)
        {
            // Has no FileId, FolderId or LocalPath, so SaveState never stores it, and it has no
            // RetryAction, so Retry leaves it alone.
            var it = new TransferItem { Id = "demo", Name = name, Kind = "上传", Status = "等待中" };
            Insert(it);
            SaveState(true);
            EnqueueUpload(it, delegate
            {
                Set(it, "上传中");
                // 21 steps (0, 5, ..., 100) at 50 ms each take about a second; Progress is
                // bypassed, so the speed stays fixed at 512 KiB/s until Set("完成") zeroes it.
                for (long d = 0; d <= 100; d += 5) { it.Done = d; it.Total = 100; it.Speed = 512 * 1024; _dispatcher.BeginInvoke((Action)(() => it.Notify())); Thread.Sleep(50); }
                Set(it, "完成");
            });
        }

        /// <summary>添加文件夹下载（先枚举目录，再逐文件下载）。</summary>
        public TransferItem AddFolderDownload(string folderId, string folderName, string destRoot)
        {
            // Carries FolderId and DestPath but no FileId, which makes RestoreState pick the
            // folder-download branch for it.
            var it = new TransferItem { Id = folderId, Name = folderName, Kind = "下载", Status = "等待中", FolderId = folderId, DestPath = destRoot };
            it.RetryAction = delegate { Reset(it); EnqueueDownload(it, delegate { RunFolderDownload(it, folderId, destRoot); }); };
            Insert(it);
            SaveState(true);
            EnqueueDownload(it, delegate { RunFolderDownload(it, folderId, destRoot); });
            return it;
        }

        // ----- 任务级控制：取消（杀队列、清理临时分片）/ 重试 / 清除记录 / 全部控制 -----

        /// <summary>取消任务：已中断/等待中直接标“已取消”；下载/上传中则请求线程中止。</summary>
        public void Cancel(TransferItem it)
        {
            // A null item is ignored.
            if (it == null) return;
            // A waiting item still sits in its queue; when its action runs, the run method sees
            // CancelRequested and returns without transferring anything.
            if (it.Status == "已中断" || it.Status == "等待中")
            {
                // 中断/等待中没有任何工作线程在跑，只能直接置已取消，不然一直卡在“已中断”删不掉
                it.CancelRequested = true;
                // Set writes the status, forces a save and may complete the all-finished check.
                Set(it, "已取消");
                SaveState(true);
            }
            else if (!it.IsFinished)
            {
                // Only the flag is set here; the worker's own Set reports 已取消 once it notices.
                // Items that are already finished are left unchanged.
                it.CancelRequested = true;   // 工作线程会检测到并退出
            }
        }

        /// <summary>重试：重新执行原始动作（从头）；active 状态不重试。</summary>
        public void Retry(TransferItem it)
        {
            // A null item is ignored.
            if (it == null) return;
            // 已暂停/中断/已完成/失败 都允许重试（从头重新开始）；正在等待或传输中不需要
            if (it.Status != "已中断" && it.Status != "已暂停" && !it.IsFinished) return;
            // Running is 0 only when no queued or executing action for this item remains, which
            // keeps one item from running twice at the same time.
            if (it.RetryAction != null && it.Running == 0) it.RetryAction();
        }

        /// <summary>暂停匹配条目：中断其传输并标记为“已暂停”，保留部分文件（.part）以便继续。
        /// 与取消不同——暂停可以随后继续/重试，不会删除已下载的部分。</summary>
        public int PauseWhere(Func<TransferItem, bool> match)
        {
            // Copies Items on the dispatcher thread (directly when already on it, otherwise
            // through a blocking Invoke), so the loop is not disturbed by inserts or removals made
            // meanwhile.
            List<TransferItem> snapshot = _dispatcher.CheckAccess() ? new List<TransferItem>(Items)
                : _dispatcher.Invoke(new Func<List<TransferItem>>(delegate { return new List<TransferItem>(Items); }));
            // Counts the items paused, which is the return value.
            int n = 0;
            foreach (var it in snapshot)
            {
                // A null match selects every item.
                if (match != null && !match(it)) continue;
                // Items that are done or already paused are skipped.
                if (it.IsDone || it.Status == "已暂停") continue;
                // Finished items are skipped unless their status is 已中断.
                if (it.IsFinished && it.Status != "已中断") continue;   // 未完成的任何状态都能暂停
                // Pausing reuses the cancel flag to stop the worker. Set is called right away, so
                // the row reads paused before the worker exits; Set keeps "已暂停" whatever the
                // worker then reports.
                it.CancelRequested = true;
                Set(it, "已暂停");
                n++;
            }
            // One extra forced save after the batch; each Set("已暂停") has already saved on its own.
            if (n > 0) SaveState(true);
            return n;
        }

        /// <summary>重试匹配条目（已中断/失败，或因其它任务被暂停而一并标记“已暂停”的条目，
        /// 都可以统一用「重置」按钮把它们重新启动）；正在进行中的不重试。</summary>
        public int RetryWhere(Func<TransferItem, bool> match)
        {
            // Same snapshot pattern as PauseWhere.
            List<TransferItem> snapshot = _dispatcher.CheckAccess() ? new List<TransferItem>(Items)
                : _dispatcher.Invoke(new Func<List<TransferItem>>(delegate { return new List<TransferItem>(Items); }));
            int n = 0;
            foreach (var it in snapshot)
            {
                // A null match selects every item.
                if (match != null && !match(it)) continue;
                // Unlike Retry, completed items are never restarted here.
                if (it.IsDone) continue;                 // 已完成的不用再试
                // Items with no retry work, or with a queued or running action, are skipped.
                if (it.RetryAction == null || it.Running > 0) continue;
                // The status test is the same as in Retry, so only interrupted, paused or finished
                // items are restarted.
                if (it.Status != "已中断" && it.Status != "已暂停" && !it.IsFinished) continue;
                // RetryAction resets the item and queues the work again; for folder jobs the kept
                // DoneFileList lets the new run skip files already transferred.
                it.RetryAction();
                n++;
            }
            return n;
        }

        /// <summary>清除匹配的已完成条目。</summary>
        public int ClearWhere(Func<TransferItem, bool> match)
        {
            // Same snapshot pattern; removals go to the live collection through the dispatcher.
            List<TransferItem> snapshot = _dispatcher.CheckAccess() ? new List<TransferItem>(Items)
                : _dispatcher.Invoke(new Func<List<TransferItem>>(delegate { return new List<TransferItem>(Items); }));
            int n = 0;
            foreach (var it in snapshot)
            {
                if (match != null && !match(it)) continue;
                // Unfinished items are never removed here.
                if (!it.IsFinished) continue;
                // Deletes leftover segment files before the row disappears; only download items
                // are affected.
                CleanupPartials(it);
                // Invoke is synchronous, so the row is gone before the count is increased.
                _dispatcher.Invoke(new Action(delegate { Items.Remove(it); }));
                n++;
            }
            // Saved once at the end so cleared rows drop out of the state file.
            if (n > 0) SaveState(true);
            return n;
        }

        /// <summary>暂停全部尚未完成的条目（下载+上传）。</summary>
        public int PauseAll()
        {
            // Same filters as PauseWhere with no match, applied to every item.
            List<TransferItem> snapshot = _dispatcher.CheckAccess() ? new List<TransferItem>(Items)
                : _dispatcher.Invoke(new Func<List<TransferItem>>(delegate { return new List<TransferItem>(Items); }));
            int n = 0;
            foreach (var it in snapshot)
            {
                if (it.IsDone || it.Status == "已暂停") continue;
                if (it.IsFinished && it.Status != "已中断") continue;
                it.CancelRequested = true;
                Set(it, "已暂停");
                n++;
            }
            if (n > 0) SaveState(true);
            return n;
        }

        /// <summary>重试全部已中断/已暂停/失败条目。</summary>
        public int RetryAll()
        {
            // Same rules as RetryWhere with no match, applied to every item.
            List<TransferItem> snapshot = _dispatcher.CheckAccess() ? new List<TransferItem>(Items)
                : _dispatcher.Invoke(new Func<List<TransferItem>>(delegate { return new List<TransferItem>(Items); }));
            int n = 0;
            foreach (var it in snapshot)
            {
                if (it.IsDone) continue;
                if (it.RetryAction == null || it.Running > 0) continue;
                if (it.Status != "已中断" && it.Status != "已暂停" && !it.IsFinished) continue;
                it.RetryAction();
                n++;
            }
            return n;
        }

        /// <summary>删除文件所在目录里以“文件名.part”开头的分片文件。</summary>
        private static void CleanupPartials(TransferItem it)
        {
            // All errors are logged and never thrown to the caller.
            try
            {
                if (it == null) return;
                // Upload items return here, so their local files are never touched.
                if (it.Kind != "下载") return;                 // 只清下载的分片
                if (string.IsNullOrEmpty(it.DestPath)) return;
                // Example: DestPath D:\dl\a.mp4 removes files in D:\dl whose names start with
                // a.mp4.part.
                string dest = it.DestPath;
                string dir = System.IO.Path.GetDirectoryName(dest);
                string baseName = System.IO.Path.GetFileName(dest);
                // An empty directory or file name, or a directory that does not exist, means
                // nothing to delete.
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(baseName) || !System.IO.Directory.Exists(dir)) return;
                foreach (string f in System.IO.Directory.GetFiles(dir, baseName + ".part*"))
                {
                    // A file that cannot be deleted is skipped, and the loop goes on with the
                    // rest.
                    try { System.IO.File.Delete(f); } catch { }
                }
            }
            catch (Exception ex) { Log.Write("cleanup parts failed: " + ex.Message); }
        }

        /// <summary>
        /// Unlike the Clear methods, this removes an item in any state.
        /// </summary>
        public void Remove(TransferItem it)
        {
            // A null item is ignored.
            if (it == null) return;
            // Raised first so a running worker stops. A queued action for the item stays in its
            // queue, sees the flag when it runs, and only updates the status of the detached item.
            it.CancelRequested = true;      // 先通知线程退出，避免清理后又被重新启动
            CleanupPartials(it);
            // Blocks until the dispatcher has removed the row.
            _dispatcher.Invoke(new Action(delegate { Items.Remove(it); }));
            // Forced save so the removed item is not restored on the next start.
            SaveState(true);
        }

        /// <summary>批量删除任务（调用方已先取消它们），逐条按 Remove 处理；在后台线程做，界面不卡。</summary>
        public Task RemoveTransfersByItems(List<TransferItem> items)
        {
            // Items are removed one at a time on a pool thread; each Remove blocks on the
            // dispatcher only for its own removal.
            return Task.Run(delegate { foreach (var it in items) Remove(it); });
        }

        /// <summary>还有未结束（等待中 / 传输中）的任务。</summary>
        public bool HasActiveWork
        {
            // Returns true when at least one item has IsFinished false.
            get
            {
                // Same snapshot pattern as the bulk methods.
                List<TransferItem> snapshot = _dispatcher.CheckAccess() ? new List<TransferItem>(Items)
                    : _dispatcher.Invoke(new Func<List<TransferItem>>(delegate { return new List<TransferItem>(Items); }));
                foreach (var it in snapshot) if (!it.IsFinished) return true;
                return false;
            }
        }

        /// <summary>清除所有已完成（成功/失败/取消）的条目。</summary>
        public int ClearFinished()
        {
            // Behaves like ClearWhere with no filter: every finished item loses its partial files
            // and its row.
            List<TransferItem> snapshot = _dispatcher.CheckAccess() ? new List<TransferItem>(Items)
                : _dispatcher.Invoke(new Func<List<TransferItem>>(delegate { return new List<TransferItem>(Items); }));
            int n = 0;
            foreach (var it in snapshot) { if (it.IsFinished) { CleanupPartials(it); _dispatcher.Invoke(new Action(delegate { Items.Remove(it); })); n++; } }
            if (n > 0) SaveState(true);
            return n;
        }

        // ----- 任务执行 -----

        /// <summary>重置条目为“等待中”状态（进度清零）。</summary>
        private void Reset(TransferItem it)
        {
            // Cleared first so the new run is not cancelled at once by the flag left from a pause
            // or cancel.
            it.CancelRequested = false;
            it.Done = 0;
            it.Total = 0;
            it.Speed = 0;
            // Written directly rather than through Set, so no save, no Completed event and no
            // all-finished check happen here. DoneFileList is kept, which lets folder jobs skip
            // the files they already finished.
            it.Status = "等待中";
            // Restarts the speed window, so the first Progress call measures from the moment of
            // the reset.
            it.LastTick = DateTime.UtcNow;
            it.LastDone = 0;
            // Notify is queued to the UI thread, and the caller does not wait for it.
            _dispatcher.BeginInvoke((Action)(() => it.Notify()));
        }

        private void Insert(TransferItem it)
        {
            // 同步插入 UI 列表：调用本方法后 Items.Count 立即更新
            _allCompletedFired = false;
            // Invoke waits for the insert, so Items.Count already includes the new item when this
            // returns.
            _dispatcher.Invoke(new Action(delegate { Items.Insert(0, it); }));
            // Added is raised on the calling thread, not through the dispatcher.
            var h = Added; if (h != null) h(it);
        }

        // ---------------- 并发队列（FIFO + 工作池） ----------------

        private void EnqueueDownload(TransferItem it, Action a) { lock (_downQueue) { _downQueue.Enqueue(Counted(it, a)); } PumpDownload(); }
        /// <summary>
        /// Counted runs under the queue lock, so Running is raised before a worker can dequeue the
        /// action; the pump runs after the lock is released.
        /// </summary>
        private void EnqueueUpload(TransferItem it, Action a) { lock (_upQueue) { _upQueue.Enqueue(Counted(it, a)); } PumpUpload(); }

        // 排队中和执行中的都计入 it.Running，直到这一次执行结束
        private static Action Counted(TransferItem it, Action a)
        {
            // Example: one queued run gives 1, it stays 1 while executing, and the finally block
            // brings it back to 0 even if the work throws.
            Interlocked.Increment(ref it.Running);
            // The action passed to the queue is this wrapper, not the bare work delegate.
            return delegate { try { a(); } finally { Interlocked.Decrement(ref it.Running); } };
        }

        /// <summary>
        /// Starts workers until the limit is reached while anything is queued. With one queued
        /// action and a limit of 2, two workers start, and the one that finds the queue empty
        /// lowers the count and exits.
        /// </summary>
        private void PumpDownload()
        {
            lock (_downQueue)
            {
                while (_dlWorkers < _maxDownloads && _downQueue.Count > 0)
                {
                    // Raised under the queue lock before the task starts, so a second pump call
                    // cannot overshoot the limit.
                    _dlWorkers++;
                    Action next = delegate { WorkerLoop(_downQueue, true); };
                    // Each worker is a pool task running WorkerLoop on the download queue.
                    Task.Run(next);
                }
            }
        }

        /// <summary>
        /// Same logic as PumpDownload for the upload queue and _ulWorkers.
        /// </summary>
        private void PumpUpload()
        {
            lock (_upQueue)
            {
                while (_ulWorkers < _maxUploads && _upQueue.Count > 0)
                {
                    _ulWorkers++;
                    Action next = delegate { WorkerLoop(_upQueue, false); };
                    Task.Run(next);
                }
            }
        }

        /// <summary>
        /// Runs queued actions one after another until the queue is empty; isDownload selects which
        /// worker count to lower on exit.
        /// </summary>
        private void WorkerLoop(Queue<Action> queue, bool isDownload)
        {
            while (true)
            {
                // 暂停中：挂起队列（保留队列不动），恢复后继续执行。
                if (_paused) { System.Threading.Thread.Sleep(250); continue; }

                Action act;
                lock (queue)
                {
                    // The empty check and the count decrement share the lock used by the pumps, so
                    // a new action is either taken by this worker or causes the pump to start a
                    // new one.
                    if (queue.Count == 0)
                    {
                        if (isDownload) _dlWorkers--; else _ulWorkers--;
                        return;
                    }
                    act = queue.Dequeue();
                }
                // Failures are logged, and the worker moves on to the next action.
                try { act(); }
                catch (Exception e) { Log.Write("transfer error: " + e); }
            }
        }

        /// <summary>
        /// Runs on a worker; every outcome ends in a status given to Set, which keeps 已暂停 if the
        /// item was paused meanwhile.
        /// </summary>
        private void RunDownload(TransferItem it, string fileId, string dest)
        {
            try
            {
                // Catches work that was cancelled while it was still queued.
                if (it.CancelRequested) { Set(it, "已取消"); return; }
                Set(it, "获取链接...");
                // A new download link is requested on every run, including each retry.
                string url = _api.GetDownloadUrl(fileId);
                // The downloader polls IsCancelled, forwards its own status texts to Set, and
                // reports byte progress to Progress.
                bool ok = SegmentedDownloader.Download(url, dest, new SegmentedDownloader.Options
                {
                    Connections = Cfg.Connections,
                    BytesPerSecond = Cfg.DownloadLimitKB * 1024L,
                    IsCancelled = delegate { return it.CancelRequested; },
                    Status = delegate(string st) { Set(it, st); },
                    Progress = delegate(long done, long total) { Progress(it, done, total); }
                });
                // Checked before ok, because a cancelled download returns false and must not be
                // reported as a failure.
                if (it.CancelRequested) { Set(it, "已取消"); return; }
                if (!ok) throw new Exception("下载未完成");
                // Completed is raised here, before the media probe and the extraction that follow.
                Set(it, "完成");
                ProbeMedia(it, dest);   // 视频才有分辨率/时长，其他格式会被 IsVideo 拦掉
                TryAutoExtract(it, dest);
            }
            catch (Exception ex) { Set(it, "失败：" + ex.Message); Log.Write("download failed: " + ex); }
        }

        /// <summary>下载完成后读取视频的宽高/时长/编码，用于任务列表显示。
        /// 在后台线程里做（ffprobe 要启动外部进程，不能卡住下载收尾）；
        /// 任何失败都静默忽略——读不出媒体信息不影响下载本身。</summary>
        private void ProbeMedia(TransferItem it, string filePath)
        {
            // Any failure is logged, and the download result is left as it was.
            try
            {
                // The three checks run on the calling worker; only the probing itself moves to a
                // new task.
                if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath)) return;
                if (!MediaProbe.IsVideo(filePath)) return;
                if (MediaProbe.FindFfprobe() == null) return;
                Action probe = delegate
                {
                    try
                    {
                        // A null result leaves the media fields as they were.
                        var info = MediaProbe.Probe(filePath);
                        if (info == null) return;
                        it.MediaWidth = info.Width;
                        it.MediaHeight = info.Height;
                        it.MediaDuration = info.Duration;
                        it.MediaCodec = info.VideoCodec;
                        // The UI refresh is queued to the dispatcher, and the save that follows is
                        // forced so the media fields reach the state file.
                        _dispatcher.BeginInvoke((Action)(() => it.Notify()));
                        SaveState(true);
                    }
                    catch (Exception e) { Log.Write("probe media failed: " + e.Message); }
                };
                // Started without being awaited, so the worker goes straight on to extraction.
                Task.Run(probe);
            }
            catch (Exception e) { Log.Write("probe media error: " + e.Message); }
        }

        private void TryAutoExtract(TransferItem it, string filePath)
        {
            // 文件夹下载途中解压其中一个文件：之后回到原来的进度状态，不把整个任务标成完成
            string after = it.IsDone ? null : it.Status;
            try
            {
                // Each guard returns without touching the status.
                if (!Cfg.AutoExtract) return;
                if (string.IsNullOrEmpty(filePath)) return;
                if (!Extractor.IsArchive(filePath)) return;
                if (!System.IO.File.Exists(filePath)) return;
                string src = filePath;
                // For a later volume of a multi-volume archive, extraction starts from the first
                // volume, and the file is skipped if that volume is missing.
                if (Extractor.IsLaterVolume(filePath))
                {
                    string first = Extractor.FirstVolumeOf(filePath);
                    if (first == null || !System.IO.File.Exists(first)) return;
                    src = first;
                }
                // Set counts 解压中… as already done, so the later completion status does not raise
                // Completed a second time.
                Set(it, "解压中…");
                bool needPwd;
                // Tried without a password; the needPwd result is not used, and any non-null error
                // string means the archive was skipped.
                string err = Extractor.Extract(src, null, out needPwd);
                if (err == null)
                {
                    if (Cfg.AutoExtractDelete)
                    {
                        // Only src, the first volume when volumes are involved, is deleted, and a
                        // failed delete is ignored.
                        try { System.IO.File.Delete(src); } catch { }
                    }
                    // Ends with 完成（已解压） for a single file, or the saved in-progress status for a
                    // folder job.
                    Set(it, after ?? "完成（已解压）");
                    Log.Write("auto extract ok: " + src);
                }
                else
                {
                    // 需要密码等情况跳过（不阻塞下载完成状态）
                    Set(it, after ?? "完成");
                    Log.Write("auto extract skipped: " + src + " -> " + err);
                }
            }
            catch (Exception e) { Log.Write("auto extract error: " + e); try { Set(it, after ?? "完成"); } catch { } }
        }

        /// <summary>手动解压（可带密码）。成功返回 null。</summary>
        public string ExtractManually(string filePath, string password, out bool needPassword)
        {
            // Returns an error string, or null on success; needPassword is false unless Extractor
            // sets it.
            needPassword = false;
            if (!System.IO.File.Exists(filePath)) return "文件不存在";
            return Extractor.Extract(filePath, password, out needPassword);
        }

        /// <summary>
        /// Uploads one file in a single _api.Upload call, resuming from a saved session when the
        /// file is larger than the chunk size.
        /// </summary>
        private void RunUpload(TransferItem it, string path, string folderId)
        {
            try
            {
                if (it.CancelRequested) { Set(it, "已取消"); return; }
                var fi = new System.IO.FileInfo(path);
                long chunkSize = (long)Cfg.UploadChunkMB * 1024 * 1024;
                // Example: with UploadChunkMB 8, a 20 MiB file uses 8 MiB chunks, while a file of
                // 8 MiB or less gets 0, meaning no chunking and no session.
                long chunk = fi.Length > chunkSize ? chunkSize : 0;
                long ticks = fi.LastWriteTimeUtc.Ticks;
                long total = fi.Length;
                // A session matches only when path, target folder, length and last-write time are
                // all unchanged, so an edited file starts over.
                UploadSession prev = chunk > 0 ? UploadSessions.Find(path, folderId, fi.Length, ticks) : null;
                // A new session gets a fresh GUID tracker and offset 0; a resumed one reuses the
                // stored tracker and byte count.
                PanApi.UploadTicket tk = chunk > 0
                    ? new PanApi.UploadTicket { Tracker = prev != null ? prev.Tracker : Guid.NewGuid().ToString(), Offset = prev != null ? prev.Done : 0 }
                    : null;
                // Example: 5 MiB stored of a 20 MiB file shows 从 25% 开始; Math.Max keeps a
                // zero-length file from dividing by zero.
                if (prev != null) { Set(it, "续传中（从 " + (int)(prev.Done * 100 / Math.Max(1, fi.Length)) + "% 开始）"); it.Done = prev.Done; it.Total = fi.Length; }
                else Set(it, "上传中");

                // Wrapped in a delegate so the same call can be repeated with a new ticket below.
                Func<PanApi.UploadTicket, ApiResult> run = delegate(PanApi.UploadTicket t)
                {
                    // The last callback stores each confirmed byte count in the session, which is
                    // what makes a later resume possible.
                    return _api.Upload(path, folderId, chunk,
                        delegate(long d, long t2) { Progress(it, d, t2); },
                        delegate { return it.CancelRequested; },
                        t,
                        delegate(long done) { if (chunk > 0 && t != null) UploadSessions.Touch(path, folderId, total, ticks, t.Tracker, done); });
                };

                ApiResult r;
                // The filter catches only failures while resuming from an offset above 0 that were
                // not caused by cancellation; anything else goes to the outer handlers.
                try { r = run(tk); }
                catch (Exception rex) when (tk != null && tk.Offset > 0 && !it.CancelRequested && !(rex is OperationCanceledException))
                {
                    // 续传被服务器拒绝（会话过期等）：清掉会话，从 0 字节重新完整上传
                    Log.Write("resume failed, restart upload: " + rex.Message);
                    // The rejected session is dropped before a fresh tracker is tried.
                    UploadSessions.Remove(path, folderId);
                    tk = new PanApi.UploadTicket { Tracker = Guid.NewGuid().ToString(), Offset = 0 };
                    Set(it, "续传失败，重新上传");
                    // Progress goes back to 0, since the whole file is sent again.
                    it.Done = 0;
                    // Only one restart happens here; an exception from this call goes to the outer
                    // handlers.
                    r = run(tk);
                }
                // A result that reports failure becomes an exception, using the server message or
                // a default text.
                if (!r.Success) throw new Exception(string.IsNullOrEmpty(r.Message) ? "上传失败" : r.Message);
                // A finished upload needs no session, so it is removed to keep a later upload of
                // the same file from resuming.
                if (chunk > 0) UploadSessions.Remove(path, folderId);
                Set(it, "完成");
            }
            catch (OperationCanceledException) { Set(it, "已取消"); Log.Write("upload cancelled: " + it.Name); return; }
            catch (Exception) when (it.CancelRequested) { Set(it, "已取消"); Log.Write("upload cancelled: " + it.Name); return; }
            catch (Exception e) { Set(it, "失败：" + e.Message); Log.Write("upload failed: " + e); }
        }

        // ----- 文件夹上传（递归列表 + 逐文件上传，对标文件夹下载的做法） -----

        public TransferItem AddFolderUpload(string folderName, string sourceDir, string targetFolderId)
        {
            // 同一文件夹不能重复加到传输队列：已有进行中的相同任务则直接复用/跳过
            try
            {
                // Reads Items from the calling thread. If an unfinished upload already exists for
                // the same source folder (compared case-insensitively by LocalPath or Id), that
                // item is returned and nothing is queued; an exception in this scan is swallowed
                // and the folder is added anyway.
                foreach (var ex in Items)
                {
                    if (ex == null) continue;
                    if (ex.Kind != "上传") continue;
                    if (ex.IsFinished) continue;
                    if (string.Equals(ex.LocalPath, sourceDir, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ex.Id, sourceDir, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Write("skip duplicate folder upload: " + sourceDir);
                        return ex;
                    }
                }
            }
            catch { }

            // Id and LocalPath both hold the source folder, so later duplicate checks and
            // RestoreState find it.
            var it = new TransferItem { Id = sourceDir, Name = folderName, Kind = "上传", Status = "等待中", LocalPath = sourceDir, FolderId = targetFolderId, IsFolderUpload = true };

            // 启用时先把整个文件夹用 7-Zip 打包成一个 .zip 再上传。
            bool doZip = Cfg.ZipFolderUpload && Extractor.FindSevenZip() != null;
            if (doZip)
            {
                long sz = FolderSize(sourceDir);
                // ZipLimitBytes is 5 × 1024³ = 5,368,709,120 bytes; a larger folder falls back to
                // uploading its files one by one.
                if (sz > ZipLimitBytes)
                {
                    // 文件夹超过 ZIP 上限 → 退回逐个上传
                    doZip = false;
                    // Info receives a message that the UI shows; it is skipped when no handler is
                    // set.
                    if (Info != null) Info(Lang.T("Up.TooBigToZip", "文件夹超过 5 GB，已改为逐个文件上传"));
                    Log.Write("zip upload skipped (too big): " + sourceDir + " = " + sz);
                }
            }
            // Stored on the item and saved, so a restored item retries as a zip upload.
            it.ZipUpload = doZip;

            if (doZip)
            {
                // The item shows the archive name from the start.
                it.Name = folderName + ".zip";    // 显示 zip 名
                // Retries also make an unforced save, which is skipped when the last write was
                // less than 800 ms ago.
                it.RetryAction = delegate { Reset(it); EnqueueUpload(it, delegate { RunZipUpload(it, sourceDir, targetFolderId); }); SaveState(false); };
                Insert(it);
                SaveState(true);
                EnqueueUpload(it, delegate { RunZipUpload(it, sourceDir, targetFolderId); });
                return it;
            }

            // Per-file folder upload; the retry resumes from DoneFileList.
            it.RetryAction = delegate { Reset(it); EnqueueUpload(it, delegate { RunFolderUpload(it, sourceDir, targetFolderId); }); SaveState(false); };
            Insert(it);
            SaveState(true);
            EnqueueUpload(it, delegate { RunFolderUpload(it, sourceDir, targetFolderId); });
            return it;
        }

        /// <summary>打包文件夹成 .zip 后只上传这一份（7-Zip）。</summary>
        private void RunZipUpload(TransferItem it, string sourceDir, string targetFolderId)
        {
            // Stays null until a path is chosen, so the finally block deletes nothing when the job
            // fails early.
            string zipPath = null;
            try
            {
                if (it.CancelRequested) { Set(it, "已取消"); return; }
                // A missing source folder fails the job with its path in the message.
                if (!System.IO.Directory.Exists(sourceDir))
                    throw new Exception("源文件夹不存在：" + sourceDir);

                // 整个文件夹总大小 > 5 GB 不压缩，直接退回逐个上传（而不是硬发个超限的 ZIP 让上传失败）
                long folderSz = FolderSize(sourceDir);
                // Checked again at run time because the folder may have grown since it was added
                // or since the last attempt.
                if (folderSz > ZipLimitBytes)
                {
                    if (Info != null) Info(Lang.T("Up.TooBigToZip", "文件夹超过 5 GB，已改为逐个文件上传"));
                    Log.Write("zip upload fallback (too big): " + sourceDir + " = " + folderSz);
                    // Cleared so the state file records the per-file mode from now on.
                    it.ZipUpload = false;
                    // Continues in the same worker and returns its result as this job's result.
                    RunFolderUpload(it, sourceDir, targetFolderId);
                    return;
                }

                Set(it, "正在打包…");

                // 临时 zip 放到系统临时目录
                string tmpDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "IxriLioZip");
                System.IO.Directory.CreateDirectory(tmpDir);
                // The trailing backslash is trimmed first so C:\photos\ gives photos; a drive root
                // gives an empty name and falls back to folder.
                string folderName = System.IO.Path.GetFileName(sourceDir.TrimEnd('\\'));
                if (string.IsNullOrEmpty(folderName)) folderName = "folder";
                // Example: photos_142530_3f9a1c.zip, the local time plus six hex characters of a
                // new GUID, so two packs in the same second get different names.
                zipPath = System.IO.Path.Combine(tmpDir,
                    folderName + "_" + DateTime.Now.ToString("HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");

                // Extractor's messages go to the log only.
                bool ok = Extractor.CreateZip(sourceDir, zipPath, delegate(string msg) { Log.Write(msg); });
                // Checked only after packing, since CreateZip is not given the cancel flag.
                if (it.CancelRequested) { TryDelete(zipPath); Set(it, "已取消"); return; }
                // A false result or a missing archive both count as failure.
                if (!ok || !System.IO.File.Exists(zipPath))
                    throw new Exception("打包失败（可能是文件被占用）");

                // Total switches from nothing to the archive size, and a forced save records the
                // new total and name.
                long zipSize = new System.IO.FileInfo(zipPath).Length;
                it.Total = zipSize;
                it.Done = 0;
                it.Name = folderName + ".zip";
                Progress(it, 0, zipSize);
                SaveState(true);

                Set(it, "上传中");
                // Base 0 and grand total equal to the archive size make the bar track this single
                // file.
                bool r = UploadOne(it, zipPath, targetFolderId, 0, zipSize);
                // Cancellation is tested before the result, because a cancelled upload also
                // returns false.
                if (it.CancelRequested) { Set(it, "已取消"); return; }
                if (!r) throw new Exception("上传失败");

                // Sets the bar to full before the final status.
                Progress(it, zipSize, zipSize);
                Set(it, "完成（已打包）");
                Log.Write("zip upload ok: " + sourceDir + " -> " + it.Name + " (" + zipSize + " bytes)");
            }
            catch (Exception ex)
            {
                Set(it, "失败：" + ex.Message);
                Log.Write("zip upload failed: " + ex);
            }
            finally
            {
                // Runs after success, failure, cancellation and fallback alike.
                TryDelete(zipPath);          // 上传完（成功/失败/取消）都清掉临时 zip
            }
        }

        /// <summary>
        /// Ignores null or empty paths, missing files and delete errors.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
        }

        /// <summary>
        /// Uploads each file of a local folder into the matching remote folder, recording finished
        /// paths in DoneFileList so a retry skips them.
        /// </summary>
        private void RunFolderUpload(TransferItem it, string sourceDir, string targetFolderId)
        {
            try
            {
                if (it.CancelRequested) { Set(it, "已取消"); return; }
                Set(it, "扫描文件夹...");
                if (!System.IO.Directory.Exists(sourceDir))
                    throw new Exception("源文件夹不存在：" + sourceDir);

                // BuildTree maps each local file path to the remote folder id it goes into; its
                // progress texts appear as the item status.
                var files = FolderUploader.BuildTree(_api, new[] { sourceDir }, targetFolderId, delegate(string msg) { Set(it, msg); });
                // An empty folder completes at once.
                if (files.Count == 0)
                {
                    Set(it, "完成");
                    return;
                }

                // Total bytes are measured now from local file sizes, not taken from saved state.
                long totalBytes = 0;
                foreach (var kv in files)
                {
                    // Files that cannot be read count as 0 bytes.
                    totalBytes += FileSize(kv.Key);
                }
                it.Total = totalBytes;

                // Paths compare case-insensitively and come from the newline-joined list kept by
                // earlier runs; blank lines are dropped.
                HashSet<string> doneSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(it.DoneFileList))
                    foreach (string s in it.DoneFileList.Split('\n')) { string t = s.Trim(); if (t.Length > 0) doneSet.Add(t); }

                // Only paths that are still in the current tree count toward bytes already done.
                long doneBytes = 0;
                foreach (var kv in files)
                    if (doneSet.Contains(kv.Key)) doneBytes += FileSize(kv.Key);

                int idx = 0;
                // The log and the progress update happen only when resuming.
                if (doneSet.Count > 0)
                {
                    int skip = 0;
                    foreach (var kv in files) if (doneSet.Contains(kv.Key)) skip++;
                    Log.Write("folder upload resume: " + it.Name + " skip " + skip + "/" + files.Count + " files, " + doneBytes + " bytes already done");
                    Progress(it, doneBytes, totalBytes);
                }

                foreach (var kv in files)
                {
                    if (it.CancelRequested) { Set(it, "已取消"); return; }
                    idx++;
                    // A finished file still moves the counter shown in the status, then is
                    // skipped.
                    if (doneSet.Contains(kv.Key))
                    {
                        Set(it, "上传中（" + idx + "/" + files.Count + "）");
                        continue;
                    }
                    long sz = FileSize(kv.Key);
                    // Example: with 30 MiB done of 100 MiB and 4 MiB of the current file sent, the
                    // bar shows 34 MiB.
                    long baseDone = doneBytes;
                    Set(it, "上传中（" + idx + "/" + files.Count + "）");
                    bool ok = UploadOne(it, kv.Key, kv.Value, baseDone, totalBytes);
                    // Tested before ok, since UploadOne returns false after a cancel.
                    if (it.CancelRequested) { Set(it, "已取消"); return; }
                    if (!ok) throw new Exception(System.IO.Path.GetFileName(kv.Key) + " 上传失败");
                    // Uses the size measured before the upload.
                    doneBytes += sz;
                    doneSet.Add(kv.Key);
                    // The path list is written and saved after every file, so a crash from here on
                    // does not upload this file again.
                    it.DoneFileList = string.Join("\n", new List<string>(doneSet).ToArray());
                    SaveState(true);
                    Progress(it, doneBytes, totalBytes);
                }
                // Cleared after success so a later retry uploads the whole folder again.
                it.DoneFileList = "";
                Set(it, "完成");
            }
            catch (Exception e)
            {
                // A failure after the flag was raised is reported as 已取消, which stays 已暂停 when
                // paused.
                if (it.CancelRequested) { Set(it, "已取消"); return; }
                Set(it, "失败：" + e.Message);
                Log.Write("folder upload failed: " + e);
            }
        }

        /// <summary>上传单个文件（支持分片+续传）。进度加 baseDone 作为整体总进度。</summary>
        private bool UploadOne(TransferItem it, string path, string folderId, long baseDone, long grandTotal)
        {
            // Uploads one file of a larger job; unlike RunUpload it returns false for cancel or
            // failure and leaves the item status to the caller.
            var fi = new System.IO.FileInfo(path);
            long chunkSize = (long)Cfg.UploadChunkMB * 1024 * 1024;
            long chunk = fi.Length > chunkSize ? chunkSize : 0;
            long ticks = fi.LastWriteTimeUtc.Ticks;
            long fileTotal = fi.Length;

            // The same session matching rule as RunUpload: path, folder, length and last-write
            // time.
            UploadSession prev = chunk > 0 ? UploadSessions.Find(path, folderId, fi.Length, ticks) : null;
            PanApi.UploadTicket tk = chunk > 0
                ? new PanApi.UploadTicket { Tracker = prev != null ? prev.Tracker : Guid.NewGuid().ToString(), Offset = prev != null ? prev.Done : 0 }
                : null;

            if (tk != null && tk.Offset > 0)
            {
                Log.Write("folder file resume: " + System.IO.Path.GetFileName(path) + " from " + tk.Offset + "/" + fileTotal);
                // The bar starts at the resume point instead of the file's start.
                it.Done = baseDone + tk.Offset;   // 让进度条从断点开始显示，而不是重新归零
            }

            Func<PanApi.UploadTicket, ApiResult> run = delegate(PanApi.UploadTicket t)
            {
                return _api.Upload(path, folderId, chunk,
                    delegate(long d, long all) { Progress(it, baseDone + d, grandTotal); },
                    delegate { return it.CancelRequested; },
                    t,
                    delegate(long done) { if (chunk > 0 && t != null) UploadSessions.Touch(path, folderId, fileTotal, ticks, t.Tracker, done); });
            };

            ApiResult r;
            try { r = run(tk); }
            catch (Exception ex)
            {
                // Cancellation returns false so the caller can report 已取消.
                if (it.CancelRequested || ex is OperationCanceledException) return false;
                // A failure that was not a resume is rethrown for the caller's failure handling.
                if (tk == null || tk.Offset <= 0) throw;
                // 续传失败 → 清会话、从 0 重传
                Log.Write("folder file resume failed, restart: " + System.IO.Path.GetFileName(path) + " -> " + ex.Message);
                UploadSessions.Remove(path, folderId);
                tk = new PanApi.UploadTicket { Tracker = Guid.NewGuid().ToString(), Offset = 0 };
                // One restart from offset 0 with a new tracker; an exception from this call
                // reaches the caller.
                r = run(tk);
            }
            // A null result counts as failure.
            if (r != null && r.Success)
            {
                // The session is removed after success so the next upload of this file does not
                // try to resume.
                if (chunk > 0) UploadSessions.Remove(path, folderId);
                return true;
            }
            // The failure is logged with the path and the server message, or no result.
            Log.Write("upload failed: " + path + " -> " + (r == null ? "no result" : r.Message));
            return false;
        }

        private static long FileSize(string path)
        {
            // Returns 0 for a file that is missing or cannot be read.
            try { return new System.IO.FileInfo(path).Length; } catch { return 0; }
        }

        // ---------------- 文件夹下载（递归） ----------------

        private void RunFolderDownload(TransferItem it, string folderId, string destRoot)
        {
            // Each file is downloaded in turn, and its relative path is recorded in DoneFileList
            // once finished.
            try
            {
                if (it.CancelRequested) { Set(it, "已取消"); return; }
                Set(it, "扫描目录...");
                // Collect fills this list; the third value is the size as text.
                var files = new List<string[]>();   // [rel 相对路径, id, size字符串]
                // A folder that cannot be listed fails the job (as FolderDownloader does), so a
                // retry can pick up the files it would have missed.
                if (!Collect(it, folderId, "", files, 0)) throw new Exception("列目录失败");
                // An empty remote folder completes at once.
                if (files.Count == 0) { Set(it, "完成"); return; }

                long total = 0;
                // A size that does not parse counts as 0.
                foreach (var f in files) { long sz; long.TryParse(f[2], out sz); total += sz; }
                it.Total = total;

                // 加载已完成清单（中断续传）
                HashSet<string> doneSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Relative paths compare case-insensitively, as when the list was written.
                if (!string.IsNullOrEmpty(it.DoneFileList))
                    foreach (string s in it.DoneFileList.Split('\n')) { string t = s.Trim(); if (t.Length > 0) doneSet.Add(t); }

                long done = 0;
                // 统计已完成的字节数、把已完成文件标记为跳过（避免重复下载）
                if (doneSet.Count > 0)
                {
                    // Only entries still present in the listing add their sizes.
                    foreach (var f in files)
                    {
                        if (!doneSet.Contains(f[0])) continue;
                        long sz; long.TryParse(f[2], out sz);
                        done += sz;
                    }
                    // The skip count logged is the size of the saved list, which can differ from
                    // the number of files that matched.
                    Log.Write("folder download resume: " + it.Name + " skip " + doneSet.Count + "/" + files.Count + " files, " + done + " bytes already done");
                    Progress(it, done, total);
                }

                // An empty destRoot means the current directory. The trailing separator stops
                // D:\dl from matching D:\dl2\x as a prefix.
                string rootFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(destRoot) ? "." : destRoot);
                if (!rootFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    rootFull += System.IO.Path.DirectorySeparatorChar;

                int idx = 0;
                foreach (var f in files)
                {
                    if (it.CancelRequested) { Set(it, "已取消"); return; }
                    idx++;
                    Set(it, "下载中（" + idx + "/" + files.Count + "）");
                    // Done files are skipped after the counter and status have moved on.
                    if (doneSet.Contains(f[0])) continue;   // 已完成，跳过
                    string fileId = f[1];
                    // Relative paths use / from Collect and are converted to the local separator.
                    string relPath = f[0].Replace('/', System.IO.Path.DirectorySeparatorChar);
                    string full = System.IO.Path.Combine(destRoot, relPath);
                    // A path that resolves outside the root, for example through .. segments,
                    // fails the whole job.
                    if (!IsUnderRoot(rootFull, full)) throw new Exception("文件路径超出目标文件夹：" + f[0]);
                    string dir = System.IO.Path.GetDirectoryName(full);
                    if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                    // A fresh download link is requested just before each file.
                    string url = _api.GetDownloadUrl(fileId);
                    long baseDone = done;
                    // No Status callback is passed, so the item keeps showing the 下载中（i/n） text.
                    bool ok = SegmentedDownloader.Download(url, full, new SegmentedDownloader.Options
                    {
                        Connections = Cfg.Connections,
                        BytesPerSecond = Cfg.DownloadLimitKB * 1024L,
                        IsCancelled = delegate { return it.CancelRequested; },
                        Background = true,
                        Progress = delegate(long d, long t) { Progress(it, baseDone + d, total); }
                    });
                    if (it.CancelRequested) { Set(it, "已取消"); return; }
                    if (!ok) throw new Exception("下载未完成：" + f[0]);
                    long sz; long.TryParse(f[2], out sz);
                    // Negative sizes add nothing.
                    done += (sz > 0 ? sz : 0);
                    // 每完成一个文件：先记录、再保存状态，防止中断后重复下载
                    doneSet.Add(f[0]);
                    it.DoneFileList = string.Join("\n", new List<string>(doneSet).ToArray());
                    SaveState(true);
                    Progress(it, done, total);
                    ProbeMedia(it, full);   // 视频才有分辨率/时长，其他格式会被 IsVideo 拦掉
                    // Extraction puts the 下载中（i/n） status back because the item is not done yet.
                    TryAutoExtract(it, full);
                }
                // Cleared on success so a later retry downloads everything again.
                it.DoneFileList = "";
                Set(it, "完成");
            }
            catch (Exception ex)
            {
                // Set keeps 已暂停 when the item was paused; otherwise the failure reason is shown.
                Set(it, "失败：" + ex.Message);
                Log.Write("folder download failed: " + ex);
            }
        }

        /// <summary>判断路径是否位于目标根目录之内（rootFull 已带结尾分隔符）。</summary>
        private static bool IsUnderRoot(string rootFull, string path)
        {
            try
            {
                // Resolves .. and relative parts before the case-insensitive prefix test.
                string full = System.IO.Path.GetFullPath(path);
                return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>递归枚举目录下所有文件（rel 为相对路径，如 “子目录/a.mp4”）。</summary>
        private bool Collect(TransferItem it, string folderId, string rel, List<string[]> files, int depth)
        {
            // Folders deeper than 20 levels below the root are not listed, and this is still
            // reported as success.
            if (depth > 20) return true;       // 限制递归深度
            // Returns early with a partial list; the caller then sees the flag in its loop.
            if (it.CancelRequested) return true;
            var r = _api.FolderListing(folderId);
            // Returning false makes the caller fail the job.
            if (!r.Success) return false;
            // A failed subfolder listing marks the result false, but its sibling folders are still
            // collected.
            bool allOk = true;
            if (r.Data != null)
            {
                // Subfolders are walked before this folder's own files are added, so deeper
                // entries come first in the list.
                var folders = PanApi.List(r.Data, "folders");
                if (folders != null)
                {
                    foreach (var o in folders)
                    {
                        var fm = o as Dictionary<string, object>;
                        if (fm == null) continue;
                        // Entries whose status is trash are skipped.
                        if (PanApi.Str(fm, "status") == "trash") continue;   // 跳过回收站
                        // Builds the relative prefix from FolderDownloader.Safe names joined with
                        // /.
                        if (!Collect(it, PanApi.Str(fm, "id"), rel + FolderDownloader.Safe(PanApi.Str(fm, "folderName")) + "/", files, depth + 1)) allOk = false;
                    }
                }
            }
            if (r.Data != null)
            {
                var fs = PanApi.List(r.Data, "files");
                if (fs != null)
                {
                    foreach (var o in fs)
                    {
                        var fm = o as Dictionary<string, object>;
                        if (fm == null) continue;
                        if (PanApi.Str(fm, "status") == "trash") continue;   // 跳过回收站
                        // The predicate compares relative paths already collected
                        // case-insensitively, so FolderDownloader.Unique can make two entries that
                        // map to the same local name distinct. Each entry holds the relative path,
                        // the file id and the size text.
                        files.Add(new string[] { FolderDownloader.Unique(rel + FolderDownloader.Safe(PanApi.Str(fm, "filename")), k => files.Exists(x => string.Equals(x[0], k, StringComparison.OrdinalIgnoreCase))), PanApi.Str(fm, "id"), PanApi.Str(fm, "fileSize") });
                    }
                }
            }
            return allOk;
        }

        // ---------------- UI 回传与完成通知 ----------------

        private bool _allCompletedFired;

        private void Set(TransferItem it, string status)
        {
            // 暂停后旧线程报告的状态（段数、已取消…）不覆盖“已暂停”，真正做完的“完成…”除外
            if (it.CancelRequested && it.Status == "已暂停" && !status.StartsWith("完成")) return;
            // 解压前已经报过一次完成
            bool wasDone = it.IsDone || it.Status == "解压中…";
            it.Status = status;
            // Only transfer statuses keep a speed; all others, such as 获取链接... or 已暂停, show 0.
            bool isActive = status.StartsWith("下载中") || status.StartsWith("上传中") || status.StartsWith("续传中");
            if (!isActive) it.Speed = 0;
            // Completed is raised once, when the item becomes done; a later status such as
            // "完成（已解压）" does not raise it again.
            if (it.IsDone && !wasDone) { var h = Completed; if (h != null) _dispatcher.BeginInvoke((Action)(() => h(it))); }
            // Done, cancelled, failed, interrupted and paused states force a save, so they survive
            // a restart.
            if (it.IsDone || status == "已取消" || status.StartsWith("失败") || status == "已中断" || status == "已暂停") SaveState(true);
            // Notify is queued to the UI thread; Set does not wait for it.
            _dispatcher.BeginInvoke((Action)(() => it.Notify()));
            // Every finished item triggers the all-finished check.
            if (it.IsFinished) CheckAllCompleted();
        }

        private void CheckAllCompleted()
        {
            // Stays set until the next Insert clears it.
            if (_allCompletedFired) return;
            List<TransferItem> snap;
            try
            {
                snap = _dispatcher.CheckAccess()
                    ? new List<TransferItem>(Items)
                    : _dispatcher.Invoke(new Func<List<TransferItem>>(delegate { return new List<TransferItem>(Items); }));
            }
            catch { return; }
            if (snap.Count == 0) return;
            // Any unfinished item means the batch is still running.
            foreach (var t in snap) { if (!t.IsFinished) return; }
            bool anyDone = false;
            foreach (var t in snap) { if (t.IsDone) { anyDone = true; break; } }
            // A batch where every item failed or was cancelled raises nothing.
            if (!anyDone) return;
            _allCompletedFired = true;
            // The handler runs on the dispatcher thread.
            var h = AllCompleted; if (h != null) _dispatcher.BeginInvoke((Action)(() => h()));
        }

        /// <summary>
        /// Raised through the dispatcher, once per item, when it becomes done.
        /// </summary>
        public event Action<TransferItem> Completed;
        /// <summary>
        /// Raised through the dispatcher when every item is finished and at least one is done.
        /// </summary>
        public event Action AllCompleted;
        /// <summary>
        /// Raised synchronously on the thread that inserts the item.
        /// </summary>
        public event Action<TransferItem> Added;

        // ---------------- 任务持久化（重启后还原已中断任务） ----------------

        public void SaveState(bool force = false)
        {
            // Unforced saves within 800 ms of the last successful save are skipped; forced saves
            // always write. The snapshot is taken before the lock: a worker waiting on the UI
            // thread while holding it would deadlock with a save from the UI thread.
            if (!force && (DateTime.Now - _lastSave).TotalMilliseconds < 800) return;
            List<TransferItem> snapshot;
            try
            {
                // A failure to copy the list is logged and skips this save.
                snapshot = _dispatcher.CheckAccess() ? new List<TransferItem>(Items) : _dispatcher.Invoke(new Func<List<TransferItem>>(delegate { return new List<TransferItem>(Items); }));
            }
            catch (Exception ex) { Log.Write("save state snapshot failed: " + ex.Message); return; }
            // The lock serializes writers from worker threads, the timer and the UI.
            lock (_stateGate)
            {
                try
                {
                    var list = new List<object>();
                    foreach (var t in snapshot)
                    {
                        // Example: the simulated item has none of these fields and is never
                        // stored.
                        if (string.IsNullOrEmpty(t.FileId) && string.IsNullOrEmpty(t.FolderId) && string.IsNullOrEmpty(t.LocalPath)) continue;   // 没有恢复信息就别存了
                        // Booleans are stored as the strings 1 and 0; RestoreState compares them
                        // with 1.
                        list.Add(new Dictionary<string, object>
                        {
                            {"kind", t.Kind}, {"name", t.Name}, {"status", t.Status}, {"done", t.Done}, {"total", t.Total},
                            {"file_id", t.FileId ?? ""}, {"folder_id", t.FolderId ?? ""},
                            {"local_path", t.LocalPath ?? ""}, {"dest_path", t.DestPath ?? ""},
                            {"is_folder", t.IsFolderUpload ? "1" : "0"},
                            {"zip", t.ZipUpload ? "1" : "0"},
                            {"done_files", t.DoneFileList ?? ""},
                            {"media_w", t.MediaWidth}, {"media_h", t.MediaHeight},
                            {"media_d", t.MediaDuration}, {"media_c", t.MediaCodec ?? ""}
                        });
                    }
                    // Keeps at most 300 entries. Because Insert puts new items at index 0, the
                    // oldest sit at the end; with 320 entries the last 20 in the list are dropped.
                    if (list.Count > 300) list.RemoveRange(300, list.Count - 300);   // 上限 300
                    // The state folder is created on first use.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StatePath));
                    var obj = new Dictionary<string, object>{{ "items", list.ToArray() }};
                    // JavaScriptSerializer produces the JSON object with a single items array.
                    string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(obj);
                    string tmp = StatePath + ".tmp";
                    // Writing goes to a .tmp file first, so a failure while writing leaves the
                    // previous state file untouched.
                    System.IO.File.WriteAllText(tmp, json);
                    // The old file is deleted before the move, because File.Move does not
                    // overwrite an existing target.
                    if (System.IO.File.Exists(StatePath)) System.IO.File.Delete(StatePath);
                    System.IO.File.Move(tmp, StatePath);
                    // Updated only after a complete write, so a failed save does not hold back the
                    // next unforced one.
                    _lastSave = DateTime.Now;
                    Log.Write("transfers saved: " + list.Count + " (items=" + snapshot.Count + ")");
                }
                catch (Exception ex) { Log.Write("save transfers failed: " + ex); }
            }
        }

        /// <summary>重启后从 transfers.json 还原任务列表，标记为“已中断”，可点「重试」继续上传/下载。</summary>
        public int RestoreState()
        {
            try
            {
                // Logs where the file is looked for and whether it exists.
                Log.Write("transfers restore: file=" + StatePath + " exists=" + System.IO.File.Exists(StatePath));
                // With no file, nothing is restored and 0 is returned.
                if (!System.IO.File.Exists(StatePath)) return 0;
                string json = System.IO.File.ReadAllText(StatePath);
                // A file without an items array restores nothing.
                var obj = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                if (obj == null || !obj.ContainsKey("items")) return 0;
                var items = obj["items"] as object[];
                if (items == null) return 0;
                Log.Write("transfers restore: raw items = " + items.Length);
                int n = 0;
                foreach (var o in items)
                {
                    // reset per-item captured locals so delegates aren't rebound across iterations
                    string fileId = null, folderId = null, localPath = null, destPath = null;
                    string kind, name;
                    var d = o as Dictionary<string, object>;
                    // Entries that are not JSON objects are skipped.
                    if (d == null) continue;
                    kind = Get(d, "kind"); name = Get(d, "name");
                    fileId = Get(d, "file_id"); folderId = Get(d, "folder_id");
                    localPath = Get(d, "local_path"); destPath = Get(d, "dest_path");
                    bool isFolder = Get(d, "is_folder") == "1";
                    long done = ToLong(Get(d, "done"));
                    long total = ToLong(Get(d, "total"));
                    // Id follows the Add methods: the local path for uploads, otherwise the file
                    // id, or the folder id when there is no file id.
                    var it = new TransferItem
                    {
                        Id = kind == "上传" ? localPath : (string.IsNullOrEmpty(fileId) ? folderId : fileId),
                        Name = name, Kind = kind, Status = "已中断",
                        FileId = fileId, FolderId = folderId, LocalPath = localPath, DestPath = destPath,
                        IsFolderUpload = isFolder, ZipUpload = Get(d, "zip") == "1", DoneFileList = Get(d, "done_files")
                    };
                    // Media values that are missing or do not parse become 0.
                    it.MediaWidth = ToInt(Get(d, "media_w"));
                    it.MediaHeight = ToInt(Get(d, "media_h"));
                    it.MediaDuration = ToDouble(Get(d, "media_d"));
                    it.MediaCodec = Get(d, "media_c");
                    it.Done = done;
                    // 已完成的条目保留为“完成”（或“完成（已打包）”之类带后缀的状态），重启后照常显示，不会被清掉
                    string savedStatus = Get(d, "status");
                    // Cancelled, paused, completed and failed statuses are kept; anything else,
                    // such as 等待中 or 下载中（3/10）, stays 已中断.
                    if (savedStatus == "已取消") it.Status = "已取消";
                    else if (savedStatus == "已暂停") it.Status = "已暂停";
                    else if (savedStatus.StartsWith("完成")) it.Status = savedStatus;
                    else if (savedStatus.StartsWith("失败")) it.Status = savedStatus;
                    it.Total = total;
                    // Retry work is chosen in this order: zip folder upload, folder upload, file
                    // upload, file download, folder download. An entry that fits none gets no
                    // RetryAction, so Retry ignores it.
                    if (isFolder && it.ZipUpload && !string.IsNullOrEmpty(localPath))
                        it.RetryAction = delegate { Reset(it); EnqueueUpload(it, delegate { RunZipUpload(it, localPath, folderId); }); SaveState(false); };
                    else if (isFolder && !string.IsNullOrEmpty(localPath))
                        it.RetryAction = delegate { Reset(it); EnqueueUpload(it, delegate { RunFolderUpload(it, localPath, folderId); }); SaveState(false); };
                    else if (kind == "上传" && !string.IsNullOrEmpty(localPath))
                        it.RetryAction = delegate { Reset(it); EnqueueUpload(it, delegate { RunUpload(it, localPath, folderId); }); SaveState(false); };
                    else if (!string.IsNullOrEmpty(fileId) && !string.IsNullOrEmpty(destPath))
                        it.RetryAction = delegate { Reset(it); EnqueueDownload(it, delegate { RunDownload(it, fileId, destPath); }); SaveState(false); };
                    else if (!string.IsNullOrEmpty(folderId) && !string.IsNullOrEmpty(destPath))
                        it.RetryAction = delegate { Reset(it); EnqueueDownload(it, delegate { RunFolderDownload(it, folderId, destPath); }); SaveState(false); };
                    // Appended at the end; the file lists the newest first, so the order on screen
                    // is kept.
                    _dispatcher.Invoke(new Action(delegate { Items.Add(it); }));  // 加到尾部，保持原顺序
                    n++;
                }
                int doneCount = 0;
                // Counts done items across all of Items, including any that were there before the
                // restore.
                foreach (var t in Items) if (t.IsDone) doneCount++;
                Log.Write("restored " + n + " transfers (done=" + doneCount + ")");
                // Returns how many entries became items.
                return n;
            }
            catch (Exception ex) { Log.Write("restore transfers failed: " + ex.Message); return 0; }
        }

        /// <summary>
        /// A missing or null key gives an empty string, so the StartsWith calls in RestoreState
        /// never see null.
        /// </summary>
        private static string Get(Dictionary<string, object> d, string k) { return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : ""; }

        /// <summary>解析 state 里保存的分辨率/时长。</summary>
        private static int ToInt(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
        /// <summary>
        /// Parsed with the invariant culture, so a dot is the decimal separator; failure gives 0.
        /// </summary>
        private static double ToDouble(string s)
        {
            double v;
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        /// <summary>
        /// TryParse leaves 0 in v when parsing fails.
        /// </summary>
        private static long ToLong(string s) { long v; long.TryParse(s, out v); return v; }

        private void Progress(TransferItem it, long done, long total)
        {
            var now = DateTime.UtcNow;
            double sec = (now - it.LastTick).TotalSeconds;
            // Done is updated on every call, but the UI only refreshes at most every 0.25 seconds.
            it.Done = done;
            // A total of 0 or less keeps the previous Total.
            if (total > 0) it.Total = total;
            if (sec >= 0.25)
            {
                double cur = (done - it.LastDone) / sec;
                // The first sample is used as is; after that the speed is smoothed. Example:
                // 1,000,000 B/s before and 2,000,000 bytes in 0.5 s, a sample of 4,000,000, give
                // 0.6 × 1,000,000 + 0.4 × 4,000,000 = 2,200,000 B/s.
                it.Speed = it.Speed <= 0 ? cur : it.Speed * 0.6 + cur * 0.4;   // 平滑速度
                it.LastDone = done;
                it.LastTick = now;
                // Progress refreshes the row only here, on the same 0.25-second cadence as the
                // speed.
                _dispatcher.BeginInvoke((Action)(() => it.Notify()));
            }
        }
    }
}
