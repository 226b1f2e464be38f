using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Text;

namespace Evtelix.DeviceControl.Execution
{
    /// <summary>
    /// One remote execution command: start a program (FileName) or a server query, or act on an
    /// existing task; TaskId is a time-ordered GUID (version 7) whose first 48 bits are the
    /// creation time in Unix milliseconds.
    /// </summary>
    [DataContract]
    internal sealed class ExecutionRequest
    {
        [DataMember] public string TaskId { get; set; }
        [DataMember] public string DeviceId { get; set; }
        [DataMember] public string Operation { get; set; }
        [DataMember] public long ExpiresAt { get; set; }
        [DataMember] public string FileName { get; set; }
        [DataMember] public string Arguments { get; set; }
        [DataMember] public string ServerQuery { get; set; }
        [DataMember] public string PayloadSha256 { get; set; }

        internal bool IsValid()
        {
            Guid id;
            return Guid.TryParseExact(TaskId, "D", out id) && !string.IsNullOrWhiteSpace(DeviceId) && DeviceId.Length <= 64
                && (Operation == "start" || Operation == "status" || Operation == "cancel" || Operation == "archive")
                && (Operation != "start" || (FileName == null) != (ServerQuery == null) || PayloadSha256 != null);
        }

        /// <summary>
        /// The fields that define what a start does; two starts of one task id must agree on all of them.
        /// </summary>
        internal string Fingerprint()
        {
            return string.Join("\n", TaskId, DeviceId, Operation, ExpiresAt.ToString(System.Globalization.CultureInfo.InvariantCulture), FileName ?? "", Arguments ?? "", ServerQuery ?? "", PayloadSha256 ?? "");
        }
    }

    [DataContract]
    internal sealed class ExecutionReply
    {
        [DataMember] public string TaskId { get; set; }
        [DataMember] public string Code { get; set; }
        [DataMember] public string State { get; set; }
        [DataMember] public int? ExitCode { get; set; }
        [DataMember] public bool DetailsExpired { get; set; }
        [DataMember] public string DeliveryState { get; set; }
        [DataMember] public long? CompletedAt { get; set; }
        [DataMember] public string Error { get; set; }

        internal static ExecutionReply For(ExecutionRequest request, string code) { return new ExecutionReply { TaskId = request?.TaskId, Code = code }; }
    }

    [DataContract]
    internal sealed class ExecutionHistoryItem
    {
        [DataMember] public string TaskId { get; set; }
        [DataMember] public string State { get; set; }
        [DataMember] public string Program { get; set; }
        [DataMember] public bool Archived { get; set; }
        [DataMember] public bool CanArchive { get; set; }
        [DataMember] public bool PendingResult { get; set; }
        [DataMember] public string Issue { get; set; }
    }

    /// <summary>
    /// Limits of the local execution history. The defaults leave room for a start (1.25 MiB of
    /// detail and pending space) and keep summaries longer than the 65.5-minute retry window.
    /// </summary>
    internal sealed class ExecutionRetentionPolicy
    {
        public long MaxPayloadBytes { get; set; } = 512L * 1024 * 1024;
        public long MaxDetailBytes { get; set; } = 64L * 1024 * 1024;
        public long MaxPendingBytes { get; set; } = 32L * 1024 * 1024;
        public long MaxSummaryBytes { get; set; } = 4L * 1024 * 1024;
        public int MaxSummaries { get; set; } = 1024;
        public TimeSpan PendingRetention { get; set; } = TimeSpan.FromDays(7);
        public TimeSpan UploadIdleRetention { get; set; } = TimeSpan.FromHours(1);
        public TimeSpan SuccessRetention { get; set; } = TimeSpan.FromDays(1);
        public TimeSpan FailureRetention { get; set; } = TimeSpan.FromDays(7);
        public TimeSpan PayloadRetention { get; set; } = TimeSpan.FromDays(1);
        public TimeSpan SummaryRetention { get; set; } = TimeSpan.FromDays(30);

        internal ExecutionRetentionPolicy Snapshot() { return (ExecutionRetentionPolicy)MemberwiseClone(); }
    }

    internal static class ExecutionWire
    {
        /// <summary>Reads DataContract JSON written by ControlJson.Json.</summary>
        internal static T Parse<T>(string json)
        {
            using (var stream = new MemoryStream(new UTF8Encoding(false, true).GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }

    internal static class ExecutionTaskIdentity
    {
        /// <summary>
        /// Only version 7 GUIDs carry their creation time; older (legacy) task ids give false.
        /// </summary>
        internal static bool TryGetCreatedAt(string taskId, out long createdAt)
        {
            createdAt = 0;
            Guid id;
            if (!Guid.TryParseExact(taskId, "D", out id) || taskId[14] != '7' || "89abAB".IndexOf(taskId[19]) < 0) return false;
            createdAt = Convert.ToInt64(taskId.Substring(0, 8) + taskId.Substring(9, 4), 16);
            return createdAt > 0;
        }
    }

    internal static class ExecutionHistory
    {
        /// <summary>Failures of one history record: file access and unreadable content.</summary>
        internal static bool IsRecordError(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException || error is SecurityException || error is SerializationException;
        }
    }
}
