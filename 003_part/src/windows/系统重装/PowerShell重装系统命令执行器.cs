/*
 * Checks a reinstall command, writes it to a uniquely named JSON file in the command directory,
 * and runs the fixed PowerShell script through Windows PowerShell with that file as its argument.
 * The command file is deleted afterward, whether the run succeeded or failed. The parameterless
 * constructor builds the production dependencies: a protected-path service, a script copied out of
 * the assembly's embedded resource, and a script verifier. When the path service is present, the
 * script's directory, the command directory, the task directory and the command file are protected
 * before the run. The script and the command file stay open for reading while the script is
 * verified and the process runs. A non-zero exit code becomes an InvalidOperationException that
 * carries the truncated error and output text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace windows.系统重装
{
    /// <summary>以固定参数启动受签名重装命令脚本。</summary>
    public sealed class PowerShell重装系统命令执行器 : I重装系统命令执行器
    {
        /// <summary>
        /// Upper bound passed to the process runner for each script run.
        /// </summary>
        private static readonly TimeSpan 命令超时 = TimeSpan.FromHours(6);
        private readonly I重装外部进程运行器 运行器;
        private readonly string 脚本路径;
        private readonly string 命令目录;
        /// <summary>
        /// Together with 脚本验证器, this is null only when the three-argument constructor was used. In
        /// that case, execution just creates the command directory and skips every protection and
        /// verification step.
        /// </summary>
        private readonly I重装受保护路径服务 路径服务;
        private readonly I重装固定脚本验证器 脚本验证器;
        /// <summary>
        /// 创建生产依赖 deploys the embedded script before this instance exists, so building the executor
        /// already writes files under CommonApplicationData.
        /// </summary>
        public PowerShell重装系统命令执行器() : this(创建生产依赖())
        {
        }

        /// <summary>
        /// Passes false for 允许禁用保护, so a missing path service or verifier in the production holder
        /// is rejected.
        /// </summary>
        private PowerShell重装系统命令执行器(生产依赖 依赖) : this(依赖.运行器, 依赖.脚本路径, 依赖.命令目录, 依赖.路径服务, 依赖.脚本验证器, false)
        {
        }

        /// <summary>
        /// Passes true for 允许禁用保护. Path service and verifier stay null, so commands run without
        /// directory protection or script verification.
        /// </summary>
        public PowerShell重装系统命令执行器(I重装外部进程运行器 运行器, string 脚本路径, string 命令目录) : this(运行器, 脚本路径, 命令目录, null, null, true)
        {
        }

        public PowerShell重装系统命令执行器(I重装外部进程运行器 运行器, string 脚本路径, string 命令目录, I重装受保护路径服务 路径服务, I重装固定脚本验证器 脚本验证器) : this(运行器, 脚本路径, 命令目录, 路径服务, 脚本验证器, false)
        {
        }

        /// <summary>
        /// Both paths are normalized with GetFullPath. A relative path resolves against the
        /// process's current directory at construction time, not when 执行 runs.
        /// </summary>
        private PowerShell重装系统命令执行器(I重装外部进程运行器 运行器, string 脚本路径, string 命令目录, I重装受保护路径服务 路径服务, I重装固定脚本验证器 脚本验证器, bool 允许禁用保护)
        {
            this.运行器 = 运行器 ?? throw new ArgumentNullException(nameof(运行器));
            this.脚本路径 = Path.GetFullPath(脚本路径 ?? throw new ArgumentNullException(nameof(脚本路径)));
            this.命令目录 = Path.GetFullPath(命令目录 ?? throw new ArgumentNullException(nameof(命令目录)));
            if (!允许禁用保护 && 路径服务 == null)
            {
                throw new ArgumentNullException(nameof(路径服务));
            }
            if (!允许禁用保护 && 脚本验证器 == null)
            {
                throw new ArgumentNullException(nameof(脚本验证器));
            }
            this.路径服务 = 路径服务;
            this.脚本验证器 = 脚本验证器;
            // The script must exist when the executor is built. If it is removed later, the
            // FileMode.Open in 执行 throws instead.
            if (!File.Exists(this.脚本路径))
            {
                throw new FileNotFoundException("系统重装固定命令脚本不存在。", this.脚本路径);
            }
        }

        /// <summary>
        /// The order matters: validate, prepare the directories, write and close the command file,
        /// protect it, then reopen the script and command file and hold them while verifying and
        /// running. The command file is always removed in finally.
        /// </summary>
        public void 执行(重装系统命令 命令)
        {
            验证命令(命令);
            if (路径服务 == null)
            {
                Directory.CreateDirectory(命令目录);
            }
            else
            {
                // Protection is applied to the script's parent directory tree, the command
                // directory and the task directory before any command data is written.
                路径服务.保护目录树(Path.GetDirectoryName(脚本路径));
                路径服务.创建并保护目录(命令目录);
                路径服务.保护目录树(命令.任务目录);
            }
            // The GUID in "N" format is 32 hex digits, so each call gets its own file name.
            // FileMode.CreateNew below throws rather than overwrite an existing file.
            string 命令文件 = Path.Combine(命令目录, "command-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                string[] 参数;
                // WriteThrough together with Flush(true) asks the OS to push the JSON to disk
                // before the stream closes and the script reads it.
                using (FileStream 输出 = new FileStream(命令文件, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    DataContractJsonSerializer 序列化器 = new DataContractJsonSerializer(typeof(命令模型));
                    序列化器.WriteObject(输出, 创建模型(命令));
                    输出.Flush(true);
                }
                if (路径服务 != null)
                {
                    // The file is protected only after the writing stream is closed, because the
                    // handle above used FileShare.None.
                    路径服务.保护文件(命令文件);
                }
                // The arguments go to the runner as an array: the script path follows -File and
                // the command file follows -CommandFile.
                参数 = new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", 脚本路径, "-CommandFile", 命令文件 };
                // Both handles use FileShare.Read and stay open until the process returns. Other
                // handles can still read the files, so PowerShell can load them, but no handle can
                // open them for writing in the meantime.
                using (FileStream 打开脚本 = new FileStream(脚本路径, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (new FileStream(命令文件, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (脚本验证器 != null)
                    {
                        // The verifier receives the same open script stream that stays locked
                        // during the run.
                        脚本验证器.验证(打开脚本);
                    }
                    // The interpreter is taken from a fixed path under the system directory, not
                    // looked up through PATH, and it must exist.
                    string 解释器 = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
                    if (!File.Exists(解释器))
                    {
                        throw new FileNotFoundException("Windows PowerShell 5.1 不存在。", 解释器);
                    }
                    重装外部进程结果 结果 = 运行器.运行(解释器, 参数, 命令超时);
                    if (结果 == null)
                    {
                        throw new InvalidOperationException("系统重装命令进程没有返回结果。");
                    }
                    if (结果.退出码 != 0)
                    {
                        // The message holds the exit code in invariant format, then stderr, a
                        // newline and stdout, cut to the first 3072 characters.
                        throw new InvalidOperationException("系统重装命令执行失败，退出码 " + 结果.退出码.ToString(CultureInfo.InvariantCulture) + "：" + 截断(结果.标准错误 + Environment.NewLine + 结果.标准输出, 3072));
                    }
                }
            }
            finally
            {
                // Only IOException and UnauthorizedAccessException from the cleanup are swallowed,
                // so an exception from the try block is not replaced by a delete failure.
                try { if (File.Exists(命令文件)) { File.Delete(命令文件); } } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Repeats the caller-side checks and adds some of its own, so that every command reaching
        /// the script has been checked here.
        /// </summary>
        private static void 验证命令(重装系统命令 命令)
        {
            if (命令 == null)
            {
                throw new ArgumentNullException(nameof(命令));
            }
            if (!Enum.IsDefined(typeof(重装命令类型), 命令.类型))
            {
                throw new ArgumentException("重装命令类型无效。", nameof(命令));
            }
            if (命令.目标磁盘号 < 0 || 命令.目标磁盘字节数 <= 0)
            {
                throw new ArgumentException("目标磁盘号或容量无效。", nameof(命令));
            }
            if (string.IsNullOrWhiteSpace(命令.目标磁盘唯一Id) || string.IsNullOrWhiteSpace(命令.目标磁盘序列号))
            {
                throw new ArgumentException("目标磁盘稳定身份不能为空。", nameof(命令));
            }
            if (命令.目标磁盘唯一Id.Length > 256 || 命令.目标磁盘序列号.Length > 256)
            {
                throw new ArgumentException("目标磁盘稳定身份过长。", nameof(命令));
            }
            // Accepts exactly two characters whose second is a colon, such as "C:"; the first
            // character is not checked.
            if (string.IsNullOrWhiteSpace(命令.系统卷盘符) || 命令.系统卷盘符.Length != 2 || 命令.系统卷盘符[1] != ':')
            {
                throw new ArgumentException("系统卷盘符无效。", nameof(命令));
            }
            if (命令.需要收缩字节数 <= 0 || 命令.镜像暂存字节数 <= 0 || 命令.启动暂存字节数 <= 0)
            {
                throw new ArgumentException("暂存区大小无效。", nameof(命令));
            }
            // Image staging must end exactly where boot staging starts, and boot staging must end
            // within the disk. For example, an image start of 100 GiB with a 20 GiB length
            // requires a boot start of 120 GiB. On overflow, checked throws OverflowException, not
            // ArgumentException.
            if (命令.镜像暂存起始字节 <= 0 || checked(命令.镜像暂存起始字节 + 命令.镜像暂存字节数) != 命令.启动暂存起始字节 || checked(命令.启动暂存起始字节 + 命令.启动暂存字节数) > 命令.目标磁盘字节数)
            {
                throw new ArgumentException("暂存区偏移无效。", nameof(命令));
            }
            if (string.IsNullOrWhiteSpace(命令.任务目录) || !Path.IsPathRooted(命令.任务目录))
            {
                throw new ArgumentException("任务目录必须是绝对路径。", nameof(命令));
            }
            重装暂存请求验证器.验证制品(命令.制品);
        }

        /// <summary>
        /// Maps the command to the JSON contract: the enum is written as its name, the task
        /// directory as a full path, and each artifact as path, bytes and SHA-256. 制品 is non-null
        /// here because 验证命令 has already run.
        /// </summary>
        private static 命令模型 创建模型(重装系统命令 命令)
        {
            return new 命令模型
            {
                CommandType = 命令.类型.ToString(),
                TargetDiskNumber = 命令.目标磁盘号,
                TargetDiskUniqueId = 命令.目标磁盘唯一Id,
                TargetDiskSerialNumber = 命令.目标磁盘序列号,
                TargetDiskBytes = 命令.目标磁盘字节数,
                SystemDrive = 命令.系统卷盘符,
                ShrinkBytes = 命令.需要收缩字节数,
                ImageStagingBytes = 命令.镜像暂存字节数,
                BootStagingBytes = 命令.启动暂存字节数,
                ImageStagingOffsetBytes = 命令.镜像暂存起始字节,
                BootStagingOffsetBytes = 命令.启动暂存起始字节,
                TaskDirectory = Path.GetFullPath(命令.任务目录),
                AllowMissingTarget = 命令.允许目标不存在,
                Artifacts = 命令.制品.Select(项 => new 制品模型 { Path = 项.相对路径, Bytes = 项.字节数, Sha256 = 项.Sha256 }).ToArray()
            };
        }

        /// <summary>
        /// Null or empty input gives an empty string. The length is counted in UTF-16 characters.
        /// </summary>
        private static string 截断(string 值, int 最大长度)
        {
            if (string.IsNullOrEmpty(值))
            {
                return string.Empty;
            }
            return 值.Length <= 最大长度 ? 值 : 值.Substring(0, 最大长度);
        }

        private static 生产依赖 创建生产依赖()
        {
            Windows重装受保护路径服务 路径服务 = new Windows重装受保护路径服务();
            return new 生产依赖
            {
                运行器 = new 重装外部进程运行器(),
                脚本路径 = 重装命令脚本部署器.取得脚本路径(路径服务),
                命令目录 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "renvonix", "系统重装", "命令"),
                路径服务 = 路径服务,
                脚本验证器 = new 嵌入资源重装固定脚本验证器()
            };
        }

        private sealed class 生产依赖
        {
            public I重装外部进程运行器 运行器;
            public string 脚本路径;
            public string 命令目录;
            public I重装受保护路径服务 路径服务;
            public I重装固定脚本验证器 脚本验证器;
        }

        /// <summary>
        /// The DataMember names and Order fix the JSON property names and their order in the
        /// command file.
        /// </summary>
        [DataContract]
        private sealed class 命令模型
        {
            [DataMember(Name = "commandType", Order = 1)] public string CommandType { get; set; }
            [DataMember(Name = "targetDiskNumber", Order = 2)] public int TargetDiskNumber { get; set; }
            [DataMember(Name = "targetDiskUniqueId", Order = 3)] public string TargetDiskUniqueId { get; set; }
            [DataMember(Name = "targetDiskSerialNumber", Order = 4)] public string TargetDiskSerialNumber { get; set; }
            [DataMember(Name = "targetDiskBytes", Order = 5)] public long TargetDiskBytes { get; set; }
            [DataMember(Name = "systemDrive", Order = 6)] public string SystemDrive { get; set; }
            [DataMember(Name = "shrinkBytes", Order = 7)] public long ShrinkBytes { get; set; }
            [DataMember(Name = "imageStagingBytes", Order = 8)] public long ImageStagingBytes { get; set; }
            [DataMember(Name = "bootStagingBytes", Order = 9)] public long BootStagingBytes { get; set; }
            [DataMember(Name = "imageStagingOffsetBytes", Order = 10)] public long ImageStagingOffsetBytes { get; set; }
            [DataMember(Name = "bootStagingOffsetBytes", Order = 11)] public long BootStagingOffsetBytes { get; set; }
            [DataMember(Name = "taskDirectory", Order = 12)] public string TaskDirectory { get; set; }
            [DataMember(Name = "allowMissingTarget", Order = 13)] public bool AllowMissingTarget { get; set; }
            [DataMember(Name = "artifacts", Order = 14)] public 制品模型[] Artifacts { get; set; }
        }

        [DataContract]
        private sealed class 制品模型
        {
            [DataMember(Name = "path", Order = 1)] public string Path { get; set; }
            [DataMember(Name = "bytes", Order = 2)] public long Bytes { get; set; }
            [DataMember(Name = "sha256", Order = 3)] public string Sha256 { get; set; }
        }
    }

    /// <summary>
    /// Copies the embedded script to a protected runtime directory and rewrites it only when the
    /// file is missing or its content differs.
    /// </summary>
    internal static class 重装命令脚本部署器
    {
        private const string 资源名 = "windows.系统重装.Invoke-IxlavioReinstallCommand.ps1";

        public static string 取得脚本路径(I重装受保护路径服务 路径服务)
        {
            if (路径服务 == null) { throw new ArgumentNullException(nameof(路径服务)); }
            string 运行时目录 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "renvonix", "系统重装", "运行时");
            路径服务.创建并保护目录(运行时目录);
            string 脚本路径 = Path.Combine(运行时目录, "Invoke-IxlavioReinstallCommand.ps1");
            byte[] 脚本内容 = 读取嵌入脚本();
            // The SHA-256 of the file on disk is compared with that of the embedded bytes; the
            // file is written again when it is missing or the digests differ.
            if (!File.Exists(脚本路径) || !摘要相同(脚本路径, 脚本内容))
            {
                // The new content goes to a uniquely named temp file in the same directory and is
                // protected before it replaces the target. File.Replace with a null backup path is
                // used when the target exists, and File.Move otherwise.
                string 临时 = 脚本路径 + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(临时, 脚本内容);
                路径服务.保护文件(临时);
                if (File.Exists(脚本路径)) { File.Replace(临时, 脚本路径, null, true); } else { File.Move(临时, 脚本路径); }
            }
            // Protection is applied again after the replace or move.
            路径服务.保护文件(脚本路径);
            return 脚本路径;
        }

        public static byte[] 读取嵌入脚本()
        {
            using (System.IO.Stream 资源 = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(资源名))
            {
                // A missing resource stream is reported as InvalidOperationException.
                if (资源 == null) { throw new InvalidOperationException("系统重装固定命令脚本资源缺失。"); }
                using (MemoryStream 内存 = new MemoryStream()) { 资源.CopyTo(内存); return 内存.ToArray(); }
            }
        }

        private static bool 摘要相同(string 路径, byte[] 内容)
        {
            using (System.Security.Cryptography.SHA256 摘要 = System.Security.Cryptography.SHA256.Create())
            using (FileStream 文件 = File.OpenRead(路径))
            {
                return 摘要.ComputeHash(文件).SequenceEqual(摘要.ComputeHash(内容));
            }
        }
    }
}
