/*
 * Tracks the on-device lifecycle of remote execution tasks, each kept in a GUID-named folder under
 * a local root, and decides when a task's details can be replaced by a small JSON summary in the
 * sibling ".history" folder. The constructor loads a persisted state file holding a clock
 * high-water mark, a retirement cutoff and a maintenance cursor. It then inventories existing
 * folders and summaries into an in-memory record map and tallies their bytes by category. Callers
 * admit work through CheckNew and Reserve, report progress through Started, Completed, Delivered
 * and Uploaded, and call Maintain periodically to compact and delete in bounded batches. Members
 * that touch records share one lock, and state or inventory failures latch flags that make
 * admission answer "storage_pressure".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace Evtelix.DeviceControl.Execution
{
    // 设备本地生命周期状态：串行维护执行历史。
    // 摘要存放在执行根下、与 `<guid>` 任务文件夹并列的 `.history` 内。
    // 所有文件操作限本地执行根内，拒绝重解析点；个别异常不得中断服务。
    internal sealed class ExecutionLifecycle
    {
        /// <summary>
        /// Space held back per running task in Reserve (1 MiB), charged against both the detail and
        /// pending budgets because the result has not been written yet.
        /// </summary>
        private const long ResultReservationBytes = 1024L * 1024L;
        /// <summary>
        /// Per-task files that count as detail bytes and that compaction removes; the ".tmp" names
        /// cover temporaries left beside each file.
        /// </summary>
        private static readonly string[] DetailFiles = { "task.json", "result.json", "pending-result", "archived.v1", "archived.v1.tmp", "lifecycle.v1.json", "lifecycle.v1.json.tmp", "task.json.tmp", "result.json.tmp", "pending-result.tmp" };
        /// <summary>
        /// Upload artifacts; RefreshUsage counts payload.exe as payload bytes and the upload.json
        /// files as detail bytes.
        /// </summary>
        private static readonly string[] UploadFiles = { "payload.exe", "upload.json", "upload.json.tmp" };
        private readonly object sync = new object();
        /// <summary>
        /// Case-insensitive keys, so task ids that differ only in letter case share one record.
        /// </summary>
        private readonly Dictionary<string, Record> records = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
        private readonly string device, root, historyRoot, statePath;
        private readonly Func<DateTimeOffset> utcNow;
        private readonly ExecutionRetentionPolicy policy;
        private LifecycleState state;
        private bool stateFailed, inventoryFailed;
        /// <summary>
        /// Totals over all records' per-record byte fields; RefreshUsage subtracts a record's old
        /// share before adding its new one, so these stay equal to the sum. lastReport throttles
        /// Report.
        /// </summary>
        private long detailBytes, pendingBytes, payloadBytes, summaryBytes, lastReport;

        internal ExecutionLifecycle(string device, string root, Func<DateTimeOffset> utcNow, ExecutionRetentionPolicy policy)
        {
            // The root is made absolute so every folder, statePath and historyRoot derived from it
            // is absolute too.
            this.device = device; this.root = Path.GetFullPath(root);
            this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
            this.policy = (policy ?? new ExecutionRetentionPolicy()).Snapshot();
            historyRoot = Path.Combine(this.root, ".history");
            statePath = Path.Combine(this.root, "lifecycle.v1.json");
            Directory.CreateDirectory(this.root);
            // LoadState may create the history directory on a fresh root before Inventory reads
            // it; failures in either only set stateFailed or inventoryFailed.
            LoadState(); Inventory();
        }
        internal object SyncRoot { get { return sync; } }
        internal long Now { get { return utcNow().ToUnixTimeMilliseconds(); } }
        /// <summary>
        /// Passes Maintain needs to visit every record at 64 per call, plus one; e.g. 130 records
        /// give 193/64 = 3, +1 = 4, and an empty map gives 1.
        /// </summary>
        internal int MaintenanceBatchCount { get { lock (sync) return Math.Max(1, (records.Count + 63) / 64 + 1); } }

        /// <summary>
        /// Returns null when a new task may be accepted, otherwise a reason code; an accepted task
        /// raises the high-water mark and persists it.
        /// </summary>
        internal string CheckNew(ExecutionRequest request)
        {
            lock (sync)
            {
                if (stateFailed || inventoryFailed) return "storage_pressure";
                var now = Now;
                // A clock more than 30 s behind the highest time seen is treated as wrong, since
                // retirement decisions depend on time moving forward.
                if (now + 30000 < state.HighWater) return "clock_error";
                long creation; if (!ExecutionTaskIdentity.TryGetCreatedAt(request.TaskId, out creation)) return "legacy_task_id";
                // The creation time comes from the task id. A task passes only if it was created
                // after the retirement cutoff, no more than 30 s ahead of now, and less than 5
                // minutes ago, with an expiry in the future but no later than creation + 5
                // minutes. E.g. created at 1,000,000 ms it passes at 1,200,000 and is expired from
                // 1,300,000.
                if (creation <= state.RetiredBefore || creation > now + 30000 || now >= creation + 300000L || request.ExpiresAt <= now || request.ExpiresAt > creation + 300000L) return "expired";
                try { state.HighWater = Math.Max(state.HighWater, now); SaveState(); return null; }
                catch (Exception error) when (RecordError(error)) { Report(error); return "storage_pressure"; }
            }
        }

        /// <summary>
        /// Answers from a compacted summary; returns false when nothing sits at the summary path,
        /// so the caller uses the detail files instead.
        /// </summary>
        internal bool TryReadSummary(ExecutionRequest request, out ExecutionReply reply)
        {
            lock (sync)
            {
                reply = null; var folder = SummaryPath(request.TaskId);
                if (!File.Exists(folder) && !Directory.Exists(folder)) return false;
                // Read errors accepted by RecordError still return true, with
                // failed/history_corrupt, so a damaged summary is not mistaken for an unknown
                // task.
                try
                {
                    var summary = ReadSummary(folder, request.TaskId);
                    // A start whose fingerprint hash differs from the stored one is reported as a
                    // conflict, not as a replay of the finished task.
                    if (request.Operation == "start" && summary.Fingerprint != Hash(request.Fingerprint())) reply = ExecutionReply.For(request, "conflict");
                    else
                    {
                        reply = ExecutionReply.For(request, summary.Code); reply.State = summary.State; reply.ExitCode = summary.ExitCode;
                        reply.DetailsExpired = true; reply.DeliveryState = summary.DeliveryState; reply.CompletedAt = summary.CompletedAt; reply.Error = summary.Error;
                    }
                    return true;
                }
                catch (Exception error) when (RecordError(error)) { reply = ExecutionReply.For(request, "failed"); reply.Error = "history_corrupt"; Report(error); return true; }
            }
        }

        /// <summary>
        /// Quota check returning null or "storage_pressure"; payloadGrowth is the extra payload
        /// bytes the caller is about to write.
        /// </summary>
        internal string Reserve(long payloadGrowth, bool starting)
        {
            lock (sync)
            {
                // Rechecked on every reservation, so a history directory replaced by a reparse
                // point latches inventoryFailed.
                if (Directory.Exists(historyRoot) && !SafeDirectory(historyRoot)) inventoryFailed = true;
                if (stateFailed || inventoryFailed || payloadGrowth < 0) return "storage_pressure";
                // Each running task adds 1 MiB, and a starting task adds 1.25 MiB more. E.g. 3 MiB
                // of details with two running tasks and a start: 3 + 2 + 1.25 = 6.25 MiB is
                // compared with MaxDetailBytes. Summary bytes are checked but not grown.
                var running = records.Values.Count(record => record.Running) * ResultReservationBytes;
                var starter = starting ? 1024L * 1024L + 256L * 1024L : 0L;
                return payloadBytes + payloadGrowth > policy.MaxPayloadBytes || detailBytes + running + starter > policy.MaxDetailBytes || pendingBytes + running + starter > policy.MaxPendingBytes || summaryBytes > policy.MaxSummaryBytes ? "storage_pressure" : null;
            }
        }

        internal string ReserveUpload(string taskId, long payloadGrowth)
        {
            lock (sync)
            {
                Record current;
                // At most 256 uploads may be in progress at once; a task already uploading is
                // exempt from the cap, so continuing an upload never gets history_full.
                if (!(records.TryGetValue(taskId, out current) && current.Uploading) && records.Values.Count(item => item.Uploading) >= 256) return "history_full";
                // Reserve re-enters the same lock, which the monitor allows on the same thread.
                return Reserve(payloadGrowth, false);
            }
        }

        /// <summary>
        /// Replaces any metadata with a new pending record and marks the task running, so Reserve
        /// charges its 1 MiB and IsPending reports true until completion.
        /// </summary>
        internal void Started(ExecutionRequest request)
        {
            lock (sync)
            {
                var record = GetRecord(request.TaskId); record.Meta = new TaskMetadata { SchemaVersion = 1, TaskId = request.TaskId, AcceptedAt = Now, Fingerprint = Hash(request.Fingerprint()), DeliveryState = "pending" };
                // Corrupt is cleared because the record now has freshly written metadata.
                record.Request = request; record.Running = true; record.Pending = true; record.Corrupt = false; SaveMetadata(record); RefreshUsage(record);
            }
        }

        /// <summary>
        /// Records completion; the metadata is created here when the record has none.
        /// </summary>
        internal void Completed(ExecutionRequest request, ExecutionReply reply)
        {
            lock (sync)
            {
                var record = GetRecord(request.TaskId); record.Request = request; record.Running = false;
                if (record.Meta == null) record.Meta = new TaskMetadata { SchemaVersion = 1, TaskId = request.TaskId, AcceptedAt = Now, Fingerprint = Hash(request.Fingerprint()) };
                record.Meta.CompletedAt = Now; record.Meta.DeliveryState = "pending"; record.Reply = reply; record.Pending = true;
                // The reply receives the same completion time and delivery state that are
                // persisted, so the caller and later reads agree.
                reply.CompletedAt = record.Meta.CompletedAt; reply.DeliveryState = "pending";
                SaveMetadata(record); RefreshUsage(record);
            }
        }

        /// <summary>
        /// Only clears the running flag and recounts bytes; unknown ids are ignored.
        /// </summary>
        internal void Stopped(string taskId)
        {
            lock (sync) { Record record; if (records.TryGetValue(taskId, out record)) { record.Running = false; RefreshUsage(record); } }
        }

        /// <summary>
        /// Records that the relay received the result; ignored for unknown or already summarized
        /// tasks.
        /// </summary>
        internal void Delivered(string taskId)
        {
            lock (sync)
            {
                Record record; if (!records.TryGetValue(taskId, out record) || record.Summary != null) return;
                // Metadata is saved before Pending is cleared, so if the write throws the task
                // stays pending.
                if (record.Meta == null) record.Meta = ImportedMetadata(record); record.Meta.DeliveryState = "relay_received"; SaveMetadata(record); record.Pending = false; RefreshUsage(record);
            }
        }

        /// <summary>
        /// Creates the record if needed. LastUploadAt, taken from the newest upload file write
        /// time, drives the idle check in MaintainRecord.
        /// </summary>
        internal void Uploaded(string taskId)
        {
            lock (sync) { var record = GetRecord(taskId); RefreshUsage(record); record.LastUploadAt = LatestUploadWrite(record.Folder); }
        }

        /// <summary>
        /// Fills the reply's delivery fields from the summary when compacted, otherwise from
        /// metadata and the pending flag.
        /// </summary>
        internal void Annotate(ExecutionRequest request, ExecutionReply reply)
        {
            lock (sync)
            {
                Record record; if (!records.TryGetValue(request.TaskId, out record)) return;
                if (record.Summary != null) { reply.DetailsExpired = true; reply.DeliveryState = record.Summary.DeliveryState; reply.CompletedAt = record.Summary.CompletedAt; return; }
                if (record.Meta != null && record.Meta.CompletedAt > 0) reply.CompletedAt = record.Meta.CompletedAt;
                reply.DeliveryState = record.Pending ? "pending" : "relay_received";
            }
        }

        internal bool IsPending(string taskId)
        {
            lock (sync)
            {
                // Untracked ids fall back to the pending-result marker file on disk.
                Record record; if (!records.TryGetValue(taskId, out record)) return File.Exists(Path.Combine(root, taskId, "pending-result"));
                // A running pending task is always pending; a finished one stays pending only
                // until PendingRetention has passed since completion.
                if (!record.Pending || (record.Summary?.DetailsExpired ?? false)) return false;
                if (record.Running) return true;
                return Now - CompletedAt(record) < policy.PendingRetention.TotalMilliseconds;
            }
        }

        internal ExecutionHistoryItem[] ReadSummaries()
        {
            // Only compacted tasks are listed, each flagged archived with expired details and no
            // pending result.
            lock (sync) return records.Values.Where(record => record.Summary != null).Select(record => new ExecutionHistoryItem { TaskId = record.TaskId, State = record.Summary.State, Program = record.Summary.Program, Archived = true, CanArchive = true, PendingResult = false, Issue = "details_expired" }).ToArray();
        }

        /// <summary>
        /// Visits at most 64 records within about 200 ms per call. It starts after the persisted
        /// cursor and wraps around, so repeated calls cycle through every record. Returns the
        /// distinct ids whose storage changed.
        /// </summary>
        internal string[] Maintain(Func<string, bool> running)
        {
            lock (sync)
            {
                // Without valid state, retirement cannot be persisted, so nothing is maintained.
                if (stateFailed) return new string[0];
                var budget = Stopwatch.StartNew(); var changed = new List<string>();
                var ordered = records.Values.OrderBy(record => record.TaskId, StringComparer.OrdinalIgnoreCase).ToArray();
                // Starts at the first id sorting after the cursor; e.g. ids a, b, c with cursor b
                // visit c, then a, then b. With no later id it starts from the beginning.
                var start = Array.FindIndex(ordered, record => string.Compare(record.TaskId, state.Cursor, StringComparison.OrdinalIgnoreCase) > 0);
                if (start < 0) start = 0;
                int visited = 0;
                while (visited < ordered.Length && visited < 64 && budget.ElapsedMilliseconds < 200)
                {
                    // The cursor moves before the running check, so busy tasks do not stall the
                    // rotation.
                    var record = ordered[(start + visited) % ordered.Length]; visited++; state.Cursor = record.TaskId;
                    if (record.Running || running(record.TaskId)) continue;
                    // A failure on one record is reported and the loop goes on to the next.
                    try { if (MaintainRecord(record)) changed.Add(record.TaskId); } catch (Exception error) when (RecordError(error)) { Report(error); }
                }
                try { TrimSummaries(changed, budget); }
                catch (Exception error) when (RecordError(error)) { Report(error); }
                // The cursor is saved even when nothing changed, so the next call resumes after
                // it.
                if (visited > 0) { try { SaveState(); } catch (Exception error) when (RecordError(error)) { Report(error); } }
                return changed.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }

        /// <summary>
        /// Returns true when the record's files or summary changed.
        /// </summary>
        private bool MaintainRecord(Record record)
        {
            bool result = false;
            if (!SafeDirectory(record.Folder)) return false;
            // A folder holding only upload artifacts, with no task file, request or summary.
            if (record.Summary == null && record.Request == null && !File.Exists(Path.Combine(record.Folder, "task.json")))
            {
                // Kept while its last upload write is newer than UploadIdleRetention.
                if (Now - record.LastUploadAt < policy.UploadIdleRetention.TotalMilliseconds) return false;
                if (!File.Exists(Path.Combine(record.Folder, "upload.json")) && !File.Exists(Path.Combine(record.Folder, "payload.exe"))) return false;
                // The retirement cutoff is persisted before deleting, then the folder and, if
                // fully empty, the record are removed.
                PersistRetirement(); DeleteFiles(record.Folder, UploadFiles); DeleteFiles(record.Folder, DetailFiles); TryDeleteEmpty(record.Folder); RefreshUsage(record); DiscardEmptyRecord(record); return true;
            }
            var completedAt = CompletedAt(record);
            // A result nobody claimed within PendingRetention is compacted as "unclaimed".
            if (record.Pending && Now - completedAt >= policy.PendingRetention.TotalMilliseconds) { Compact(record, "unclaimed"); result = true; }
            else if (!record.Pending && !record.Corrupt)
            {
                // Success means state "completed" with exit code 0; anything else, including no
                // reply, uses FailureRetention.
                var retention = record.Reply?.State == "completed" && record.Reply.ExitCode == 0 ? policy.SuccessRetention : policy.FailureRetention;
                // Delivered records are also compacted early when the detail budget is exceeded or
                // when live detail records outnumber MaxSummaries. Corrupt non-pending records are
                // not compacted here.
                if (record.Summary != null || Now - completedAt >= retention.TotalMilliseconds || detailBytes > policy.MaxDetailBytes || records.Values.Count(item => item.Summary == null && item.Request != null) > policy.MaxSummaries) { Compact(record, "relay_received"); result = true; }
            }
            // The payload is removed after PayloadRetention whether or not the task was compacted.
            if (!record.Running && Now - completedAt >= policy.PayloadRetention.TotalMilliseconds && File.Exists(Path.Combine(record.Folder, "payload.exe"))) { DeleteFiles(record.Folder, UploadFiles); RefreshUsage(record); result = true; }
            TryDeleteEmpty(record.Folder);
            return result;
        }

        private void Compact(Record record, string deliveryState)
        {
            // Without a reply, a corrupt record becomes failed/unknown and any other becomes
            // ok/interrupted. Program is "server-query", the request's file name, or
            // "payload.exe".
            var summary = record.Summary ?? new TaskSummary { SchemaVersion = 1, DeviceId = device, TaskId = record.TaskId, Fingerprint = record.Meta?.Fingerprint ?? (record.Request == null ? null : Hash(record.Request.Fingerprint())), Code = record.Reply?.Code ?? (record.Corrupt ? "failed" : "ok"), State = record.Reply?.State ?? (record.Corrupt ? "unknown" : "interrupted"), ExitCode = record.Reply?.ExitCode, CompletedAt = CompletedAt(record), Program = record.Request?.ServerQuery != null ? "server-query" : (record.Request?.FileName == null ? "payload.exe" : Path.GetFileName(record.Request.FileName)), Error = record.Corrupt ? "history_corrupt" : record.Reply?.Error };
            // An existing "unclaimed" state is kept rather than overwritten.
            if (summary.DeliveryState != "unclaimed") summary.DeliveryState = deliveryState; summary.DetailsExpired = true;
            EnsureHistoryDirectory();
            // The summary is written before any detail file is deleted, so an interruption leaves
            // both copies rather than neither.
            WriteAtomic(SummaryPath(record.TaskId), ControlJson.Json(summary));
            // 先持久化退休，再删单子
            PersistRetirement();
            record.Summary = summary; record.Pending = false;
            // Corrupt records lose only their pending marker; their other files stay on disk.
            if (record.Corrupt) DeleteFiles(record.Folder, new[] { "pending-result", "pending-result.tmp" }); else DeleteFiles(record.Folder, DetailFiles);
            record.Request = null; record.Reply = null; record.Meta = null; RefreshUsage(record);
        }

        /// <summary>
        /// Deletes the oldest summaries first until retention, count and size limits are all
        /// satisfied or about 200 ms have passed.
        /// </summary>
        private void TrimSummaries(List<string> changed, Stopwatch budget)
        {
            var summaries = records.Values.Where(record => record.Summary != null).OrderBy(record => record.Summary.CompletedAt).ToArray();
            int count = summaries.Length;
            foreach (var record in summaries)
            {
                if (budget.ElapsedMilliseconds >= 200) break;
                // Summaries are ordered by age, so the first one that is young enough while both
                // limits hold ends the loop.
                if (Now - record.Summary.CompletedAt < policy.SummaryRetention.TotalMilliseconds && count <= policy.MaxSummaries && summaryBytes <= policy.MaxSummaryBytes) break;
                if (record.Running || File.Exists(Path.Combine(record.Folder, "task.json"))) continue;
                // A summary is kept at least until creation + 5 min + 1 h + 30 s (3,930,000 ms).
                long createdAt; if (ExecutionTaskIdentity.TryGetCreatedAt(record.TaskId, out createdAt) && Now < createdAt + 300000L + 3600000 + 30000) continue;
                PersistRetirement();
                // Throwing ends the trim; Maintain catches and reports it.
                if (!SafeDirectory(historyRoot)) { inventoryFailed = true; throw new InvalidDataException("执行历史摘要目录身份已变化。"); }
                SafeDelete(SummaryPath(record.TaskId)); record.Summary = null; count--; changed.Add(record.TaskId); RefreshUsage(record); DiscardEmptyRecord(record);
            }
        }

        /// <summary>
        /// Loads or creates the state file; any accepted error leaves a default state and latches
        /// stateFailed.
        /// </summary>
        private void LoadState()
        {
            try
            {
                if (File.Exists(statePath)) { state = ExecutionWire.Parse<LifecycleState>(ReadSafe(statePath)); if (state == null || state.SchemaVersion != 1 || state.DeviceId != device || state.HighWater < 0 || state.RetiredBefore < 0) throw new InvalidDataException("执行历史生命周期状态无效。"); return; }
                // No state file but signs of earlier use (a directory at the path, a leftover
                // temporary, or a history folder) means the state needs recovery; starting fresh
                // would reset RetiredBefore to zero.
                if (Directory.Exists(statePath) || File.Exists(statePath + ".tmp") || Directory.Exists(historyRoot) || File.Exists(historyRoot)) throw new InvalidDataException("执行历史生命周期状态需恢复。");
                // First run: the high-water mark starts at the current time.
                state = new LifecycleState { SchemaVersion = 1, DeviceId = device, HighWater = Now }; EnsureHistoryDirectory(); SaveState();
            }
            catch (Exception error) when (RecordError(error)) { stateFailed = true; state = new LifecycleState { SchemaVersion = 1, DeviceId = device }; Report(error); }
        }

        /// <summary>
        /// Builds records from task folders and summary files; an accepted error latches
        /// inventoryFailed.
        /// </summary>
        private void Inventory()
        {
            try
            {
                foreach (var folder in Directory.EnumerateDirectories(root))
                { Guid ignored; if (Guid.TryParseExact(Path.GetFileName(folder), "D", out ignored) && SafeDirectory(folder)) { var record = GetRecord(Path.GetFileName(folder)); Import(record); RefreshUsage(record); } }
                if (Directory.Exists(historyRoot))
                {
                    if (!SafeDirectory(historyRoot)) throw new InvalidDataException("执行历史摘要目录无效。");
                    // An unreadable summary marks its record corrupt instead of stopping the scan.
                    foreach (var file in Directory.EnumerateFiles(historyRoot, "*.json"))
                    { var taskId = Path.GetFileNameWithoutExtension(file); Guid ignored; if (Guid.TryParseExact(taskId, "D", out ignored)) { var record = GetRecord(taskId); try { record.Summary = ReadSummary(file, taskId); record.Pending = false; } catch (Exception error) when (RecordError(error)) { record.Corrupt = true; Report(error); } RefreshUsage(record); } }
                }
            }
            catch (Exception error) when (RecordError(error)) { inventoryFailed = true; Report(error); }
        }

        /// <summary>
        /// Reads a task folder's files into the record; any invalid file marks the record corrupt.
        /// </summary>
        private void Import(Record record)
        {
            record.Pending = File.Exists(Path.Combine(record.Folder, "pending-result")); record.LastUploadAt = LatestUploadWrite(record.Folder);
            try
            {
                var metaPath = Path.Combine(record.Folder, "lifecycle.v1.json");
                if (File.Exists(metaPath)) { record.Meta = ExecutionWire.Parse<TaskMetadata>(ReadSafe(metaPath)); if (record.Meta == null || record.Meta.SchemaVersion != 1 || record.Meta.TaskId != record.TaskId) throw new InvalidDataException("执行历史时间记录无效。"); }
                var taskPath = Path.Combine(record.Folder, "task.json");
                if (!File.Exists(taskPath)) return;
                // The stored request must be a valid start for this device and match the folder
                // name.
                record.Request = ExecutionWire.Parse<ExecutionRequest>(ReadSafe(taskPath)); if (record.Request == null || !record.Request.IsValid() || record.Request.Operation != "start" || record.Request.TaskId != record.TaskId || record.Request.DeviceId != device) throw new InvalidDataException("执行历史请求无效。");
                // A stored result must name this task and be in a terminal state.
                var resultPath = Path.Combine(record.Folder, "result.json"); if (File.Exists(resultPath)) { record.Reply = ExecutionWire.Parse<ExecutionReply>(ReadSafe(resultPath)); if (record.Reply == null || record.Reply.TaskId != record.TaskId || !Terminal(record.Reply.State)) throw new InvalidDataException("执行历史终态无效。"); }
                if (record.Meta == null) record.Meta = ImportedMetadata(record);
            }
            catch (Exception error) when (RecordError(error)) { record.Corrupt = true; Report(error); }
        }

        /// <summary>
        /// Rebuilds metadata from file write times: acceptance from task.json, completion from
        /// result.json or else task.json.
        /// </summary>
        private TaskMetadata ImportedMetadata(Record record)
        {
            return new TaskMetadata { SchemaVersion = 1, TaskId = record.TaskId, Fingerprint = record.Request == null ? null : Hash(record.Request.Fingerprint()), AcceptedAt = FileTime(Path.Combine(record.Folder, "task.json")), CompletedAt = File.Exists(Path.Combine(record.Folder, "result.json")) ? FileTime(Path.Combine(record.Folder, "result.json")) : FileTime(Path.Combine(record.Folder, "task.json")), DeliveryState = record.Pending ? "pending" : "relay_received" };
        }

        /// <summary>
        /// Completion time by precedence: summary, metadata, reply, result file time, task file
        /// time, acceptance time, and finally the current time.
        /// </summary>
        private long CompletedAt(Record record)
        {
            if (record.Summary != null) return record.Summary.CompletedAt;
            if (record.Meta != null && record.Meta.CompletedAt > 0) return record.Meta.CompletedAt;
            if (record.Reply != null && record.Reply.CompletedAt > 0) return record.Reply.CompletedAt.Value;
            var result = Path.Combine(record.Folder, "result.json"); var task = Path.Combine(record.Folder, "task.json");
            return File.Exists(result) ? FileTime(result) : (File.Exists(task) ? FileTime(task) : (record.Meta?.AcceptedAt ?? Now));
        }
        /// <summary>
        /// Creates the in-memory record on first use without creating its folder.
        /// </summary>
        private Record GetRecord(string taskId) { Record record; if (!records.TryGetValue(taskId, out record)) records.Add(taskId, record = new Record { TaskId = taskId, Folder = Path.Combine(root, taskId) }); return record; }
        /// <summary>
        /// Recomputes one record's bytes from disk and adjusts the totals by the difference.
        /// </summary>
        private void RefreshUsage(Record record)
        {
            detailBytes -= record.DetailBytes; pendingBytes -= record.PendingBytes; payloadBytes -= record.PayloadBytes; summaryBytes -= record.SummaryBytes;
            record.DetailBytes = record.PendingBytes = record.PayloadBytes = record.SummaryBytes = 0; record.Uploading = false;
            try
            {
                if (Directory.Exists(record.Folder) && SafeDirectory(record.Folder))
                { foreach (var name in DetailFiles) record.DetailBytes += FileSize(Path.Combine(record.Folder, name)); foreach (var name in UploadFiles.Where(name => name != "payload.exe")) record.DetailBytes += FileSize(Path.Combine(record.Folder, name)); record.PayloadBytes = FileSize(Path.Combine(record.Folder, "payload.exe")); record.PendingBytes = record.Pending ? record.DetailBytes : 0; record.Uploading = record.Request == null && record.Summary == null && !File.Exists(Path.Combine(record.Folder, "task.json")) && File.Exists(Path.Combine(record.Folder, "upload.json")); }
                if (Directory.Exists(historyRoot) && !SafeDirectory(historyRoot)) throw new InvalidDataException("执行历史摘要目录身份已变化。");
                record.SummaryBytes = FileSize(SummaryPath(record.TaskId));
            }
            catch (Exception error) when (RecordError(error)) { inventoryFailed = true; Report(error); }
            // Counts gathered before an error are still added, so the totals match the record's
            // fields.
            detailBytes += record.DetailBytes; pendingBytes += record.PendingBytes; payloadBytes += record.PayloadBytes; summaryBytes += record.SummaryBytes;
        }
        /// <summary>
        /// A record is dropped once nothing on disk is left to track and it is not running.
        /// </summary>
        private void DiscardEmptyRecord(Record record) { if (!record.Running && record.DetailBytes == 0 && record.PayloadBytes == 0 && record.SummaryBytes == 0) records.Remove(record.TaskId); }
        /// <summary>
        /// Moves the cutoff to 5 minutes before now, matching CheckNew's acceptance window, so ids
        /// created before that can never start again. Throws when the clock is behind the
        /// high-water mark.
        /// </summary>
        private void PersistRetirement()
        {
            if (stateFailed || Now + 30000 < state.HighWater) throw new InvalidDataException("时钟或生命周期状态无效，暂停回收。");
            state.HighWater = Math.Max(state.HighWater, Now); state.RetiredBefore = Math.Max(state.RetiredBefore, Now - 300000L); SaveState();
        }
        private void SaveState() { WriteAtomic(statePath, ControlJson.Json(state)); }
        private void SaveMetadata(Record record) { WriteAtomic(Path.Combine(record.Folder, "lifecycle.v1.json"), ControlJson.Json(record.Meta)); }
        private string SummaryPath(string taskId) { return Path.Combine(historyRoot, taskId + ".json"); }
        private void EnsureHistoryDirectory()
        {
            if (Directory.Exists(historyRoot) && !SafeDirectory(historyRoot)) throw new InvalidDataException("执行历史摘要目录无效。");
            Directory.CreateDirectory(historyRoot);
        }
        /// <summary>
        /// Accepts a summary only for this device and task, with expired details, a positive
        /// completion time, a code, and a terminal or "unknown" state.
        /// </summary>
        private TaskSummary ReadSummary(string path, string taskId)
        {
            if (!SafeDirectory(historyRoot)) throw new InvalidDataException("执行历史摘要目录无效。"); var summary = ExecutionWire.Parse<TaskSummary>(ReadSafe(path)); if (summary == null || summary.SchemaVersion != 1 || summary.DeviceId != device || summary.TaskId != taskId || !summary.DetailsExpired || summary.CompletedAt <= 0 || string.IsNullOrEmpty(summary.Code) || (summary.State != "unknown" && !Terminal(summary.State))) throw new InvalidDataException("执行历史摘要无效。"); return summary;
        }
        private static bool Terminal(string value) { return value == "completed" || value == "cancelled" || value == "failed" || value == "expired" || value == "timed_out" || value == "interrupted"; }
        /// <summary>
        /// True only for an existing directory that is not a reparse point.
        /// </summary>
        private static bool SafeDirectory(string path) { return Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0; }
        private static long FileTime(string path) { return new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero).ToUnixTimeMilliseconds(); }
        /// <summary>
        /// Missing files count as zero bytes; a reparse point throws.
        /// </summary>
        private static long FileSize(string path) { if (!File.Exists(path)) return 0; if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("执行历史文件不是普通文件。"); return new FileInfo(path).Length; }
        /// <summary>
        /// With no upload files it returns the current time, so a new record counts as just active.
        /// </summary>
        private long LatestUploadWrite(string folder) { var values = UploadFiles.Select(name => Path.Combine(folder, name)).Where(File.Exists).Select(FileTime).ToArray(); return values.Length == 0 ? Now : values.Max(); }
        /// <summary>
        /// Capped at 256 KiB; strict UTF-8 throws DecoderFallbackException on invalid bytes, which
        /// RecordError accepts.
        /// </summary>
        private static string ReadSafe(string path) { if (FileSize(path) > 256L * 1024) throw new InvalidDataException("执行历史文件超限。"); return File.ReadAllText(path, new UTF8Encoding(false, true)); }
        /// <summary>
        /// Lowercase hexadecimal SHA-256 of the UTF-8 text.
        /// </summary>
        private static string Hash(string content) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant(); }
        // 先落临时文件，再替换目标
        private static void WriteAtomic(string path, string text)
        {
            // Refuses to write through a reparse point at either the target or the temporary path.
            var temp = path + ".tmp"; if ((File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) || (File.Exists(temp) && (File.GetAttributes(temp) & FileAttributes.ReparsePoint) != 0)) throw new InvalidDataException("执行历史写入目标不是普通文件。");
            // Flush(true) pushes the bytes to disk before the temporary replaces the target.
            var bytes = new UTF8Encoding(false).GetBytes(text); using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        private static void SafeDelete(string path) { if (!File.Exists(path)) return; if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("执行历史清理目标不是普通文件。"); File.Delete(path); }
        private static void DeleteFiles(string folder, IEnumerable<string> names) { if (!SafeDirectory(folder)) return; foreach (var name in names) SafeDelete(Path.Combine(folder, name)); }
        /// <summary>
        /// Removes the folder only when it is an ordinary directory with no entries left.
        /// </summary>
        private static void TryDeleteEmpty(string folder) { if (SafeDirectory(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); }
        /// <summary>
        /// Exception types treated as per-record problems that are reported rather than rethrown.
        /// </summary>
        private static bool RecordError(Exception error) { return ExecutionHistory.IsRecordError(error) || error is System.Text.DecoderFallbackException || error is InvalidDataException; }
        /// <summary>
        /// Reports at most once per hour and logs only the exception type name.
        /// </summary>
        private void Report(Exception error) { if (lastReport != 0 && Now - lastReport < 3600000) return; lastReport = Now; Trace.WriteLine("远程执行生命周期维护待处理：" + error.GetType().Name); }

        /// <summary>
        /// In-memory view of one task folder and its summary, with its last measured byte counts.
        /// </summary>
        private sealed class Record
        {
            public string TaskId, Folder;
            public ExecutionRequest Request; public ExecutionReply Reply; public TaskMetadata Meta; public TaskSummary Summary;
            public bool Pending, Running, Corrupt, Uploading; public long LastUploadAt, DetailBytes, PendingBytes, PayloadBytes, SummaryBytes;
        }

        /// <summary>
        /// Persisted state: clock high-water mark, retirement cutoff in Unix milliseconds, and the
        /// maintenance cursor.
        /// </summary>
        [DataContract]
        private sealed class LifecycleState
        {
            [DataMember] public int SchemaVersion { get; set; }
            [DataMember] public string DeviceId { get; set; }
            [DataMember] public long HighWater { get; set; }
            [DataMember] public long RetiredBefore { get; set; }
            [DataMember] public string Cursor { get; set; }
        }

        /// <summary>
        /// Per-task timing and delivery record stored as lifecycle.v1.json.
        /// </summary>
        [DataContract]
        private sealed class TaskMetadata
        {
            [DataMember] public int SchemaVersion { get; set; }
            [DataMember] public string TaskId { get; set; }
            [DataMember] public string Fingerprint { get; set; }
            [DataMember] public long AcceptedAt { get; set; }
            [DataMember] public long CompletedAt { get; set; }
            [DataMember] public string DeliveryState { get; set; }
        }

        /// <summary>
        /// Compacted record kept in .history after the task's details are removed.
        /// </summary>
        [DataContract]
        private sealed class TaskSummary
        {
            [DataMember] public int SchemaVersion { get; set; }
            [DataMember] public string DeviceId { get; set; }
            [DataMember] public string TaskId { get; set; }
            [DataMember] public string Fingerprint { get; set; }
            [DataMember] public string State { get; set; }
            [DataMember] public string Code { get; set; }
            [DataMember] public int? ExitCode { get; set; }
            [DataMember] public long CompletedAt { get; set; }
            [DataMember] public string DeliveryState { get; set; }
            [DataMember] public bool DetailsExpired { get; set; }
            [DataMember] public string Program { get; set; }
            [DataMember] public string Error { get; set; }
        }
    }
}
