/*
 * Guards a Windows system reinstall with a machine-wide named mutex and a persisted JSON state
 * file, and writes the JSON task file that describes a reinstall job. Windows重装事务门禁.开始 validates a
 * registration, takes the mutex without waiting, refuses if a state file is left over, and returns
 * a lease that holds the mutex and rewrites the state file at each recorded stage until it is
 * cleared and disposed. 恢复未完成事务 takes the same mutex and reads a leftover state file. It checks
 * that the file names the same target disk as the current registration and a task directory under
 * the same root, runs the caller's rollback, and then deletes the file. Json重装任务文件写入器 validates
 * task content and writes 任务.json in a fixed property order. Both writers write to a temporary
 * file first and then replace or move it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using renvonix.系统重装;
using windows.系统重装;

namespace 微信支付宝收款语音播报.系统重装
{
    public sealed class 重装准备请求
    {
        public string 账号 { get; set; }
        public long 机器码 { get; set; }
        public string 下载目录 { get; set; }
    }

    /// <summary>
    /// 任务编号 and 系统名称 are read through 任务.清单 on each access, so reading them before 任务 is set throws
    /// NullReferenceException.
    /// </summary>
    public sealed class 重装准备结果
    {
        internal Guid 协调器标识 { get; set; }
        internal bool 已安排 { get; set; }
        public 已验证重装任务 任务 { get; internal set; }
        public string 任务编号 { get { return 任务.清单.任务编号; } }
        public string 系统名称 { get { return 任务.清单.系统名称; } }
        public 系统盘探测结果 系统盘 { get; internal set; }
        public 重装分区规划 分区规划 { get; internal set; }
        public 重装暂存请求 暂存请求 { get; internal set; }
        public string 确认文本 { get; internal set; }
        public IReadOnlyList<string> 已校验文件 { get; internal set; }
    }

    public sealed class 重装协调进度
    {
        public 重装协调阶段 阶段 { get; internal set; }
        public string 说明 { get; internal set; }
        public long 已完成字节数 { get; internal set; }
        public long 总字节数 { get; internal set; }
    }

    /// <summary>
    /// Identifies a reinstall job by its id and task directory, and its target disk by number,
    /// unique id, serial number and size. 验证登记 requires every field, and the disk fields are stored
    /// in the state file so that recovery can compare them with a later registration.
    /// </summary>
    public sealed class 重装事务登记
    {
        public string 任务编号 { get; set; }
        public string 任务目录 { get; set; }
        public int 目标磁盘号 { get; set; }
        public string 目标磁盘唯一Id { get; set; }
        public string 目标磁盘序列号 { get; set; }
        public long 目标磁盘字节数 { get; set; }
    }

    public sealed class Windows重装事务门禁 : I重装事务门禁
    {
        /// <summary>
        /// The Global\ prefix makes the mutex visible across all sessions on the machine, so two
        /// processes in different sessions still exclude each other.
        /// </summary>
        private const string 生产互斥名 = @"Global\SQBB-SystemReinstall-Transaction";
        /// <summary>
        /// Stored as a full path. Its parent directory is the task root that 读取并验证活动登记 requires
        /// task directories to sit directly under.
        /// </summary>
        private readonly string 状态目录;
        private readonly string 互斥名;
        private readonly I重装受保护路径服务 路径服务;

        /// <summary>
        /// State goes under CommonApplicationData\renvonix\系统重装\事务, which makes
        /// CommonApplicationData\renvonix\系统重装 the task root.
        /// </summary>
        public Windows重装事务门禁() : this(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "renvonix", "系统重装", "事务"),
            生产互斥名,
            new Windows重装受保护路径服务())
        {
        }

        /// <summary>
        /// Throws on a null state directory or path service and on a blank mutex name. The state
        /// directory may be relative; it is resolved against the current directory here.
        /// </summary>
        public Windows重装事务门禁(string 状态目录, string 互斥名, I重装受保护路径服务 路径服务)
        {
            this.状态目录 = Path.GetFullPath(状态目录 ?? throw new ArgumentNullException(nameof(状态目录)));
            this.互斥名 = string.IsNullOrWhiteSpace(互斥名) ? throw new ArgumentException("事务互斥名称不能为空。", nameof(互斥名)) : 互斥名;
            this.路径服务 = 路径服务 ?? throw new ArgumentNullException(nameof(路径服务));
        }

        /// <summary>
        /// On success the returned lease owns the mutex and has already written the state file with
        /// stage 已登记. The caller must dispose the lease to release the mutex, and must call 清除
        /// first if the state file should not survive.
        /// </summary>
        public I重装事务租约 开始(重装事务登记 登记)
        {
            验证登记(登记);
            路径服务.创建并保护目录(状态目录);
            var 互斥 = 创建互斥();
            var 持有 = false;
            try
            {
                // A zero timeout polls without blocking. AbandonedMutexException means the
                // previous owner exited without releasing, and the calling thread still becomes
                // the owner, so it counts as held.
                try { 持有 = 互斥.WaitOne(0, false); }
                catch (AbandonedMutexException) { 持有 = true; }
                if (!持有) throw new InvalidOperationException("另一进程正在安排系统重装，拒绝重复执行。");
                var 状态路径 = Path.Combine(状态目录, "活动事务.json");
                // A state file that exists here was never cleared by an earlier lease, so 恢复未完成事务
                // has to run before a new transaction can start.
                if (File.Exists(状态路径)) throw new InvalidOperationException("检测到未完成的系统重装事务，拒绝覆盖原始布局和恢复证据。");
                // From this point the lease owns the mutex. If 记录阶段 throws, the catch below
                // releases and disposes it, because the lease is never returned.
                var 租约 = new Windows重装事务租约(互斥, 状态路径, 路径服务, 登记);
                租约.记录阶段("已登记");
                return 租约;
            }
            catch
            {
                // Releases only if this call acquired the mutex. ReleaseMutex throws
                // ApplicationException when the thread does not own it, and that is ignored so the
                // original exception is the one rethrown.
                if (持有)
                {
                    try { 互斥.ReleaseMutex(); }
                    catch (ApplicationException) { }
                }
                互斥.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns false when no state file exists and true after a rollback and delete. The
        /// rollback receives the registration rebuilt from the file, not 本次登记. If validation or the
        /// rollback throws, the file stays, so a later call can retry, and the finally block still
        /// releases the mutex.
        /// </summary>
        public bool 恢复未完成事务(重装事务登记 本次登记, Action<重装事务登记> 回滚)
        {
            验证登记(本次登记);
            if (回滚 == null) throw new ArgumentNullException(nameof(回滚));
            路径服务.创建并保护目录(状态目录);
            var 互斥 = 创建互斥();
            var 持有 = false;
            try
            {
                try { 持有 = 互斥.WaitOne(0, false); }
                catch (AbandonedMutexException) { 持有 = true; }
                if (!持有) throw new InvalidOperationException("另一进程正在安排系统重装，拒绝并发恢复。");
                var 状态路径 = Path.Combine(状态目录, "活动事务.json");
                // This return still passes through the finally block, so the mutex taken above is
                // released.
                if (!File.Exists(状态路径)) return false;
                var 状态 = 读取并验证活动登记(状态路径, 本次登记);
                回滚(状态);
                // If the file still exists after deletion, this throws so the caller is not told
                // that recovery finished while the evidence remains.
                File.Delete(状态路径);
                if (File.Exists(状态路径)) throw new IOException("活动事务状态未能删除。");
                return true;
            }
            finally
            {
                if (持有)
                {
                    try { 互斥.ReleaseMutex(); }
                    catch (ApplicationException) { }
                }
                互斥.Dispose();
            }
        }

        /// <summary>
        /// Turns the state file into a registration only when it is complete, lies under the task
        /// root, and targets exactly the disk in 本次登记.
        /// </summary>
        private 重装事务登记 读取并验证活动登记(string 状态路径, 重装事务登记 本次登记)
        {
            状态模型 状态;
            try
            {
                using (var 文件 = new FileStream(状态路径, FileMode.Open, FileAccess.Read, FileShare.Read))
                    状态 = (状态模型)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(状态模型)).ReadObject(文件);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Runtime.Serialization.SerializationException)
            {
                // I/O, access and deserialization failures are all reported as
                // InvalidDataException, so callers handle one type for an unreadable file.
                throw new InvalidDataException("活动事务状态无法安全读取。", ex);
            }
            // Only schema version 1 is accepted, and the same emptiness and range rules as 验证登记
            // apply to the stored fields.
            if (状态 == null || 状态.SchemaVersion != 1 ||
                string.IsNullOrWhiteSpace(状态.JobId) || string.IsNullOrWhiteSpace(状态.TaskDirectory) ||
                string.IsNullOrWhiteSpace(状态.TargetDiskUniqueId) || string.IsNullOrWhiteSpace(状态.TargetDiskSerialNumber) ||
                状态.TargetDiskNumber < 0 || 状态.TargetDiskBytes <= 0)
                throw new InvalidDataException("活动事务状态字段无效。");
            // The task root is the state directory's parent with trailing separators trimmed, so
            // it compares equal to Path.GetDirectoryName output. For example, state directory
            // C:\ProgramData\renvonix\系统重装\事务 gives root C:\ProgramData\renvonix\系统重装.
            var 根 = Path.GetFullPath(Path.Combine(状态目录, "..")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var 旧目录 = 验证任务目录属于根(状态.TaskDirectory, 根, "旧活动事务");
            // The current registration's directory must also be under the root. Its normalized
            // form is not needed, so the result is discarded.
            验证任务目录属于根(本次登记.任务目录, 根, "本次事务");
            if (!Directory.Exists(旧目录)) throw new InvalidDataException("旧活动事务任务目录不存在，无法验证恢复证据。");
            // All four disk identity values must match exactly, with ordinal string comparison. A
            // mismatch is an InvalidOperationException rather than InvalidDataException, because
            // the file itself is well formed.
            if (状态.TargetDiskNumber != 本次登记.目标磁盘号 || 状态.TargetDiskBytes != 本次登记.目标磁盘字节数 ||
                !string.Equals(状态.TargetDiskUniqueId, 本次登记.目标磁盘唯一Id, StringComparison.Ordinal) ||
                !string.Equals(状态.TargetDiskSerialNumber, 本次登记.目标磁盘序列号, StringComparison.Ordinal))
                throw new InvalidOperationException("旧活动事务目标磁盘与本次签名任务不一致，拒绝自动恢复。");
            return new 重装事务登记
            {
                任务编号 = 状态.JobId,
                任务目录 = 旧目录,
                目标磁盘号 = 状态.TargetDiskNumber,
                目标磁盘唯一Id = 状态.TargetDiskUniqueId,
                目标磁盘序列号 = 状态.TargetDiskSerialNumber,
                目标磁盘字节数 = 状态.TargetDiskBytes
            };
        }

        /// <summary>
        /// Requires the task directory to be a direct child of the root, compared
        /// case-insensitively. With root C:\R, C:\R\job1\ trims to C:\R\job1 and its parent C:\R
        /// passes. C:\R\a\job1 has parent C:\R\a and is rejected. Malformed paths become
        /// InvalidDataException.
        /// </summary>
        private static string 验证任务目录属于根(string 任务目录, string 任务根目录, string 名称)
        {
            string 完整;
            try
            {
                完整 = Path.GetFullPath(任务目录).TrimEnd(Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                throw new InvalidDataException(名称 + "任务目录无效。", ex);
            }
            if (!string.Equals(Path.GetDirectoryName(完整), 任务根目录, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(名称 + "任务目录不属于受保护任务根。");
            return 完整;
        }

        /// <summary>
        /// Builds an ACL that grants SYSTEM and Administrators full control and grants the current
        /// user only Modify and Synchronize. On Windows the security argument applies only when the
        /// mutex is newly created; an existing mutex with this name is opened with its existing
        /// ACL.
        /// </summary>
        private Mutex 创建互斥()
        {
            var 安全 = new System.Security.AccessControl.MutexSecurity();
            // Protects the ACL from inherited rules and keeps none of them, so only the rules
            // added below apply.
            安全.SetAccessRuleProtection(true, false);
            var 系统 = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
            var 管理员 = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            foreach (var 主体 in new[] { 系统, 管理员 })
                安全.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(主体,
                    System.Security.AccessControl.MutexRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
            // User can be null for some identities, and in that case no extra rule is added.
            var 当前 = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            if (当前 != null)
                安全.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(当前,
                    System.Security.AccessControl.MutexRights.Modify |
                    System.Security.AccessControl.MutexRights.Synchronize,
                    System.Security.AccessControl.AccessControlType.Allow));
            bool 新建;
            return new Mutex(false, 互斥名, out 新建, 安全);
        }

        /// <summary>
        /// Registration must be non-null, with a non-blank id, an absolute task directory, a
        /// non-negative disk number, a positive size and a non-blank unique id and serial number.
        /// </summary>
        private static void 验证登记(重装事务登记 登记)
        {
            if (登记 == null) throw new ArgumentNullException(nameof(登记));
            if (string.IsNullOrWhiteSpace(登记.任务编号) || string.IsNullOrWhiteSpace(登记.任务目录))
                throw new ArgumentException("重装事务任务编号和目录不能为空。", nameof(登记));
            if (!Path.IsPathRooted(登记.任务目录))
                throw new ArgumentException("重装事务任务目录必须是绝对路径。", nameof(登记));
            if (登记.目标磁盘号 < 0 || 登记.目标磁盘字节数 <= 0 ||
                string.IsNullOrWhiteSpace(登记.目标磁盘唯一Id) ||
                string.IsNullOrWhiteSpace(登记.目标磁盘序列号))
                throw new ArgumentException("重装事务目标磁盘身份无效。", nameof(登记));
        }

        /// <summary>
        /// Holds the mutex taken by 开始 and the path of the state file it maintains.
        /// </summary>
        private sealed class Windows重装事务租约 : I重装事务租约
        {
            private readonly Mutex 互斥;
            private readonly string 状态路径;
            private readonly I重装受保护路径服务 路径服务;
            private readonly 重装事务登记 登记;
            /// <summary>
            /// 已清除 blocks further stage writes after the state file is deleted. 已释放 makes 记录阶段 and
            /// 清除 throw after Dispose and makes Dispose idempotent.
            /// </summary>
            private bool 已清除;
            private bool 已释放;

            public Windows重装事务租约(Mutex 互斥, string 状态路径, I重装受保护路径服务 路径服务, 重装事务登记 登记)
            {
                this.互斥 = 互斥;
                this.状态路径 = 状态路径;
                this.路径服务 = 路径服务;
                this.登记 = 登记;
            }

            /// <summary>
            /// Rewrites the whole state file, including the current stage and the UTC time, on
            /// every call rather than appending. Throws after 清除 or Dispose and on a blank stage.
            /// </summary>
            public void 记录阶段(string 阶段)
            {
                if (已释放) throw new ObjectDisposedException("Windows重装事务租约");
                if (已清除) throw new InvalidOperationException("重装事务已经清除。");
                if (string.IsNullOrWhiteSpace(阶段)) throw new ArgumentException("事务阶段不能为空。", nameof(阶段));
                var 状态 = new 状态模型
                {
                    SchemaVersion = 1,
                    JobId = 登记.任务编号,
                    TaskDirectory = Path.GetFullPath(登记.任务目录),
                    TargetDiskNumber = 登记.目标磁盘号,
                    TargetDiskUniqueId = 登记.目标磁盘唯一Id,
                    TargetDiskSerialNumber = 登记.目标磁盘序列号,
                    TargetDiskBytes = 登记.目标磁盘字节数,
                    Stage = 阶段,
                    UpdatedUtc = DateTime.UtcNow
                };
                写入状态(状态);
            }

            /// <summary>
            /// Deletes the state file so a later 开始 is not blocked. Disposing without calling this
            /// leaves the file, so the next 开始 refuses and 恢复未完成事务 picks the file up.
            /// </summary>
            public void 清除()
            {
                if (已释放) throw new ObjectDisposedException("Windows重装事务租约");
                if (File.Exists(状态路径)) File.Delete(状态路径);
                已清除 = true;
            }

            /// <summary>
            /// 已释放 is set before release, so a second call does nothing. ReleaseMutex throws
            /// ApplicationException when called from a thread that does not own the mutex, and that
            /// is ignored so the handle is still disposed.
            /// </summary>
            public void Dispose()
            {
                if (已释放) return;
                已释放 = true;
                try { 互斥.ReleaseMutex(); }
                catch (ApplicationException) { }
                互斥.Dispose();
            }

            /// <summary>
            /// Serializes to a uniquely named temporary file with write-through and a flush to
            /// disk. It then swaps that file in with File.Replace, or with File.Move when there is
            /// no current file.
            /// </summary>
            private void 写入状态(状态模型 状态)
            {
                // A new GUID per write plus FileMode.CreateNew means concurrent or leftover
                // temporary files are never overwritten.
                var 临时 = 状态路径 + "." + Guid.NewGuid().ToString("N") + ".tmp";
                var 备份 = 状态路径 + ".bak";
                try
                {
                    using (var 文件 = new FileStream(临时, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(状态模型)).WriteObject(文件, 状态);
                        文件.Flush(true);
                    }
                    路径服务.保护文件(临时);
                    if (File.Exists(状态路径))
                    {
                        // Replace keeps the previous content in the .bak file until the swap
                        // succeeds, and the backup is then deleted. The final argument ignores
                        // metadata merge errors.
                        File.Replace(临时, 状态路径, 备份, true);
                        if (File.Exists(备份)) File.Delete(备份);
                    }
                    else File.Move(临时, 状态路径);
                    路径服务.保护文件(状态路径);
                }
                finally
                {
                    // Removes the temporary file when the swap did not consume it. Delete errors
                    // are ignored so they cannot hide an exception from the try block.
                    try { if (File.Exists(临时)) File.Delete(临时); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// JSON layout of the state file. The member names here are the keys that 读取并验证活动登记 reads
        /// back.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class 状态模型
        {
            [System.Runtime.Serialization.DataMember(Name = "schemaVersion", Order = 1)]
            public int SchemaVersion { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "jobId", Order = 2)]
            public string JobId { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "taskDirectory", Order = 3)]
            public string TaskDirectory { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "targetDiskNumber", Order = 4)]
            public int TargetDiskNumber { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "targetDiskUniqueId", Order = 5)]
            public string TargetDiskUniqueId { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "targetDiskSerialNumber", Order = 6)]
            public string TargetDiskSerialNumber { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "targetDiskBytes", Order = 7)]
            public long TargetDiskBytes { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "stage", Order = 8)]
            public string Stage { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "updatedUtc", Order = 9)]
            public DateTime UpdatedUtc { get; set; }
        }
    }

    public sealed class 重装任务文件内容
    {
        public string 任务目录 { get; set; }
        public string 任务编号 { get; set; }
        public string 清单Json { get; set; }
        public string 清单签名Base64 { get; set; }
        public long 机器码 { get; set; }
        public int 目标磁盘号 { get; set; }
        public string 目标磁盘唯一Id { get; set; }
        public string 目标磁盘序列号 { get; set; }
        public long 目标磁盘字节数 { get; set; }
        public long 安装包字节数 { get; set; }
        public string 安装包Sha256 { get; set; }
        public long WinPe字节数 { get; set; }
        public string WinPeSha256 { get; set; }
        public long 首次启动字节数 { get; set; }
        public string 首次启动Sha256 { get; set; }
        public IReadOnlyList<重装任务驱动文件> 驱动包 { get; set; }
    }

    public sealed class 重装任务驱动文件
    {
        public string 路径 { get; set; }
        public long 字节数 { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Writes 任务.json for a validated task. Validation runs before the directory is created, so
    /// rejected content leaves no files behind.
    /// </summary>
    public sealed class Json重装任务文件写入器 : I重装任务文件写入器
    {
        /// <summary>
        /// Accepts exactly 64 lowercase hex digits; uppercase digests are rejected.
        /// </summary>
        private static readonly Regex Sha256格式 =
            new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        public void 写入(重装任务文件内容 内容)
        {
            验证(内容);
            var 目录 = Path.GetFullPath(内容.任务目录);
            Directory.CreateDirectory(目录);
            var 任务路径 = Path.Combine(目录, "任务.json");
            // The temporary name is fixed and opened with FileMode.Create, so a leftover temporary
            // file from an earlier failed write is overwritten.
            var 临时路径 = 任务路径 + ".tmp";
            var 备份路径 = 任务路径 + ".bak";
            try
            {
                using (var 文件 = new FileStream(临时路径, FileMode.Create, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    写入规范Json(文件, 创建模型(内容));
                    文件.Flush(true);
                }
                // Replacing an existing task file goes through the .bak backup, which is then
                // removed. A first write simply moves the temporary file into place.
                if (File.Exists(任务路径))
                {
                    File.Replace(临时路径, 任务路径, 备份路径, true);
                    删除文件(备份路径);
                }
                else
                {
                    File.Move(临时路径, 任务路径);
                }
            }
            finally
            {
                删除文件(临时路径);
            }
        }

        private static void 写入规范Json(Stream 文件, 任务文件模型 任务)
        {
            // UTF-8 without a BOM that throws on invalid characters such as lone surrogates.
            // leaveOpen keeps the FileStream usable for the Flush(true) that follows in 写入.
            using (var 文本 = new StreamWriter(文件, new UTF8Encoding(false, true), 4096, true))
            using (var json = new Newtonsoft.Json.JsonTextWriter(文本))
            {
                // No indentation and invariant culture. Property order comes from the sequence of
                // 写属性 calls below, not from the DataMember Order values.
                json.Formatting = Newtonsoft.Json.Formatting.None;
                json.Culture = System.Globalization.CultureInfo.InvariantCulture;
                json.StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.Default;
                json.WriteStartObject();
                // SchemaVersion is an int and binds to the long overload.
                写属性(json, "schemaVersion", 任务.SchemaVersion);
                写属性(json, "jobId", 任务.JobId);
                写属性(json, "machineCode", 任务.MachineCode);
                写属性(json, "manifestJson", 任务.ManifestJson);
                写属性(json, "manifestSignatureBase64", 任务.ManifestSignatureBase64);
                json.WritePropertyName("targetDisk");
                json.WriteStartObject();
                写属性(json, "diskNumber", 任务.TargetDisk.DiskNumber);
                写属性(json, "diskUniqueId", 任务.TargetDisk.DiskUniqueId);
                写属性(json, "diskSerialNumber", 任务.TargetDisk.DiskSerialNumber);
                写属性(json, "diskBytes", 任务.TargetDisk.DiskBytes);
                // 创建模型 always sets GPT here.
                写属性(json, "partitionStyle", 任务.TargetDisk.PartitionStyle);
                json.WriteEndObject();
                json.WritePropertyName("artifacts");
                json.WriteStartObject();
                写属性(json, "isoPath", 任务.Artifacts.IsoPath);
                写属性(json, "isoBytes", 任务.Artifacts.IsoBytes);
                写属性(json, "isoSha256", 任务.Artifacts.IsoSha256);
                写属性(json, "winPePath", 任务.Artifacts.WinPePath);
                写属性(json, "winPeBytes", 任务.Artifacts.WinPeBytes);
                写属性(json, "winPeSha256", 任务.Artifacts.WinPeSha256);
                写属性(json, "bootstrapPath", 任务.Artifacts.BootstrapPath);
                写属性(json, "bootstrapBytes", 任务.Artifacts.BootstrapBytes);
                写属性(json, "bootstrapSha256", 任务.Artifacts.BootstrapSha256);
                json.WritePropertyName("drivers");
                json.WriteStartArray();
                // Drivers are written in the order 内容.驱动包 lists them, and an empty list produces
                // an empty array.
                foreach (var 驱动 in 任务.Artifacts.Drivers)
                {
                    json.WriteStartObject();
                    写属性(json, "path", 驱动.Path);
                    写属性(json, "bytes", 驱动.Bytes);
                    写属性(json, "sha256", 驱动.Sha256);
                    json.WriteEndObject();
                }
                json.WriteEndArray();
                json.WriteEndObject();
                json.WriteEndObject();
                json.Flush();
            }
        }

        private static void 写属性(Newtonsoft.Json.JsonTextWriter json, string 名称, string 值)
        {
            json.WritePropertyName(名称);
            json.WriteValue(值);
        }

        private static void 写属性(Newtonsoft.Json.JsonTextWriter json, string 名称, long 值)
        {
            json.WritePropertyName(名称);
            json.WriteValue(值);
        }

        /// <summary>
        /// Artifact file names are fixed; only sizes and digests come from the content. The driver
        /// list is copied to an array, so later changes to 驱动包 do not affect the model.
        /// </summary>
        private static 任务文件模型 创建模型(重装任务文件内容 内容)
        {
            return new 任务文件模型
            {
                SchemaVersion = 1,
                JobId = 内容.任务编号,
                MachineCode = 内容.机器码,
                ManifestJson = 内容.清单Json,
                ManifestSignatureBase64 = 内容.清单签名Base64,
                TargetDisk = new 目标磁盘模型
                {
                    DiskNumber = 内容.目标磁盘号,
                    DiskUniqueId = 内容.目标磁盘唯一Id,
                    DiskSerialNumber = 内容.目标磁盘序列号,
                    DiskBytes = 内容.目标磁盘字节数,
                    PartitionStyle = "GPT"
                },
                Artifacts = new 制品模型
                {
                    IsoPath = "windows-install.iso",
                    IsoBytes = 内容.安装包字节数,
                    IsoSha256 = 内容.安装包Sha256,
                    WinPePath = "ixlavio-winre.wim",
                    WinPeBytes = 内容.WinPe字节数,
                    WinPeSha256 = 内容.WinPeSha256,
                    BootstrapPath = "ixlavio-bootstrap.exe",
                    BootstrapBytes = 内容.首次启动字节数,
                    BootstrapSha256 = 内容.首次启动Sha256,
                    Drivers = 内容.驱动包
                        .Select(项 => new 驱动文件模型 { Path = 项.路径, Bytes = 项.字节数, Sha256 = 项.Sha256 })
                        .ToArray()
                }
            };
        }

        /// <summary>
        /// Requires a non-blank task directory, job id, manifest and signature, a positive machine
        /// code, a complete target disk identity, and positive artifact sizes with valid SHA-256
        /// digests. A non-null driver list is also required, though it may be empty.
        /// </summary>
        private static void 验证(重装任务文件内容 内容)
        {
            if (内容 == null) throw new ArgumentNullException(nameof(内容));
            if (string.IsNullOrWhiteSpace(内容.任务目录)) throw new ArgumentException("任务目录不能为空。", nameof(内容));
            if (string.IsNullOrWhiteSpace(内容.任务编号) || string.IsNullOrWhiteSpace(内容.清单Json) || string.IsNullOrWhiteSpace(内容.清单签名Base64))
                throw new ArgumentException("任务编号、清单原文和签名不能为空。", nameof(内容));
            if (内容.机器码 <= 0) throw new ArgumentException("机器码必须大于零。", nameof(内容));
            if (内容.目标磁盘号 < 0 || 内容.目标磁盘字节数 <= 0) throw new ArgumentException("目标磁盘身份无效。", nameof(内容));
            if (string.IsNullOrWhiteSpace(内容.目标磁盘唯一Id)) throw new ArgumentException("目标磁盘唯一 ID 不能为空。", nameof(内容));
            if (string.IsNullOrWhiteSpace(内容.目标磁盘序列号)) throw new ArgumentException("目标磁盘序列号不能为空。", nameof(内容));
            if (内容.安装包字节数 <= 0 || 内容.WinPe字节数 <= 0 || 内容.首次启动字节数 <= 0)
                throw new ArgumentException("任务制品字节数必须大于零。", nameof(内容));
            if (!是Sha256(内容.安装包Sha256) || !是Sha256(内容.WinPeSha256) || !是Sha256(内容.首次启动Sha256))
                throw new ArgumentException("任务制品 SHA256 格式无效。", nameof(内容));
            if (内容.驱动包 == null) throw new ArgumentException("驱动包清单不能为空。", nameof(内容));
            foreach (var 驱动 in 内容.驱动包)
            {
                // Each driver path must be a bare file name. "net.cab" passes, but "sub\net.cab"
                // fails, because GetFileName returns "net.cab", which differs from the input.
                if (驱动 == null || string.IsNullOrWhiteSpace(驱动.路径) || Path.IsPathRooted(驱动.路径) ||
                    !string.Equals(Path.GetFileName(驱动.路径), 驱动.路径, StringComparison.Ordinal) ||
                    驱动.字节数 <= 0)
                    throw new ArgumentException("驱动包本地路径或字节数无效。", nameof(内容));
                if (!是Sha256(驱动.Sha256)) throw new ArgumentException("驱动包 SHA256 格式无效。", nameof(内容));
            }
        }

        private static bool 是Sha256(string 值)
        {
            return 值 != null && Sha256格式.IsMatch(值);
        }

        /// <summary>
        /// Best-effort delete. I/O and access errors are ignored so that cleanup in a finally block
        /// cannot replace the original exception.
        /// </summary>
        private static void 删除文件(string 路径)
        {
            try { if (File.Exists(路径)) File.Delete(路径); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Shape of 任务.json. 写入规范Json writes these members by hand, in its own fixed order.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class 任务文件模型
        {
            [System.Runtime.Serialization.DataMember(Name = "schemaVersion", Order = 1)] public int SchemaVersion { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "jobId", Order = 2)] public string JobId { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "machineCode", Order = 3)] public long MachineCode { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "manifestJson", Order = 4)] public string ManifestJson { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "manifestSignatureBase64", Order = 5)] public string ManifestSignatureBase64 { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "targetDisk", Order = 6)] public 目标磁盘模型 TargetDisk { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "artifacts", Order = 7)] public 制品模型 Artifacts { get; set; }
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class 目标磁盘模型
        {
            [System.Runtime.Serialization.DataMember(Name = "diskNumber", Order = 1)] public int DiskNumber { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "diskUniqueId", Order = 2)] public string DiskUniqueId { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "diskSerialNumber", Order = 3)] public string DiskSerialNumber { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "diskBytes", Order = 4)] public long DiskBytes { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "partitionStyle", Order = 5)] public string PartitionStyle { get; set; }
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class 制品模型
        {
            [System.Runtime.Serialization.DataMember(Name = "isoPath", Order = 1)] public string IsoPath { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "isoBytes", Order = 2)] public long IsoBytes { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "isoSha256", Order = 3)] public string IsoSha256 { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "winPePath", Order = 4)] public string WinPePath { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "winPeBytes", Order = 5)] public long WinPeBytes { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "winPeSha256", Order = 6)] public string WinPeSha256 { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "bootstrapPath", Order = 7)] public string BootstrapPath { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "bootstrapBytes", Order = 8)] public long BootstrapBytes { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "bootstrapSha256", Order = 9)] public string BootstrapSha256 { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "drivers", Order = 10)] public 驱动文件模型[] Drivers { get; set; }
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class 驱动文件模型
        {
            [System.Runtime.Serialization.DataMember(Name = "path", Order = 1)] public string Path { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "bytes", Order = 2)] public long Bytes { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "sha256", Order = 3)] public string Sha256 { get; set; }
        }
    }
}
