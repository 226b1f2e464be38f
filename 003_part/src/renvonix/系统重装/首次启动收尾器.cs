/*
 * Loads a small JSON first-boot config under strict checks and uses it to run or clean up one
 * finishing attempt. The host reads the config, checks an optional attempt override, then builds a
 * production config and a backend through the factory. 首次启动收尾器 checks its own file hash, skips
 * installing when completion evidence already exists, and otherwise schedules the next attempt
 * before installing. Depending on the outcome it reports, cleans up, or leaves the retry in place.
 * The embedded-resource types supply the installer package, which the preparer extracts to a temp
 * file and checks for size and SHA256 before moving it into place.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace renvonix.系统重装
{
    public static class 首次启动配置读取器
    {
        /// <summary>
        /// The 64 KiB cap is used twice: as a byte limit on the file and as the serializer's
        /// MaxJsonLength.
        /// </summary>
        private const int 最大配置字节数 = 64 * 1024;

        /// <summary>
        /// The path must be rooted or ArgumentException is thrown; a missing file gives
        /// FileNotFoundException, and every content problem is raised as InvalidDataException.
        /// </summary>
        public static 首次启动宿主配置 读取(string 配置路径)
        {
            if (string.IsNullOrWhiteSpace(配置路径) || !Path.IsPathRooted(配置路径)) throw new ArgumentException("首次启动配置路径必须是绝对路径。", nameof(配置路径));
            var 完整路径 = Path.GetFullPath(配置路径);
            var 文件 = new FileInfo(完整路径);
            if (!文件.Exists) throw new FileNotFoundException("首次启动配置不存在。", 完整路径);
            // Length is checked before reading, so an empty file or one over 65536 bytes is
            // rejected without loading it.
            if (文件.Length <= 0 || 文件.Length > 最大配置字节数) throw new InvalidDataException("首次启动配置长度无效。");
            byte[] 原始;
            using (var 流 = new FileStream(完整路径, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                原始 = new byte[流.Length];
                var 偏移 = 0;
                // Read may return fewer bytes than asked, so the loop keeps reading until the
                // buffer is full; a zero read before then means the stream ended early.
                while (偏移 < 原始.Length)
                {
                    var 本次 = 流.Read(原始, 偏移, 原始.Length - 偏移);
                    if (本次 == 0) throw new EndOfStreamException("首次启动配置读取不完整。");
                    偏移 += 本次;
                }
            }
            string 文本;
            // The decoder is built with throwOnInvalidBytes set, so malformed bytes fail here
            // instead of becoming replacement characters.
            try { 文本 = new UTF8Encoding(false, true).GetString(原始); }
            catch (DecoderFallbackException ex) { throw new InvalidDataException("首次启动配置不是有效的 UTF-8。", ex); }
            Dictionary<string, object> 根;
            try
            {
                根 = new JavaScriptSerializer { MaxJsonLength = 最大配置字节数 }
                    .Deserialize<Dictionary<string, object>>(文本);
            }
            catch (Exception 异常) when (异常 is ArgumentException || 异常 is InvalidOperationException)
            {
                throw new InvalidDataException("首次启动配置 JSON 无效。", 异常);
            }
            // Requiring an equal count and SetEquals means any missing, extra or differently cased
            // key is rejected; the root is null when the JSON text is the literal null.
            if (根 == null || 根.Count != 必需字段.Count || !必需字段.SetEquals(根.Keys)) throw new InvalidDataException("首次启动配置字段集合无效。");
            // Only schema version 1 is accepted.
            if (读取整数(根, "schemaVersion") != 1) throw new InvalidDataException("首次启动配置版本无效。");
            var 配置 = new 首次启动宿主配置
            {
                任务编号 = 读取字符串(根, "jobId"),
                完成令牌 = 读取字符串(根, "completionToken"),
                收尾器Sha256 = 读取字符串(根, "bootstrapSha256"),
                当前尝试次数 = 读取整数(根, "currentAttempt"),
                最大尝试次数 = 读取整数(根, "maxAttempts")
            };
            // Semantic checks run after every field has been read with the right type.
            验证配置(配置);
            return 配置;
        }

        private static void 验证配置(首次启动宿主配置 配置)
        {
            验证受限字符串(配置.任务编号, "任务编号", 128);
            验证受限字符串(配置.完成令牌, "完成令牌", 4096);
            // Only 64 lowercase hex characters pass; an uppercase digest is rejected.
            if (!Sha256格式.IsMatch(配置.收尾器Sha256 ?? string.Empty)) throw new InvalidDataException("收尾器 SHA256 无效。");
            if (配置.最大尝试次数 < 1 || 配置.最大尝试次数 > 3) throw new InvalidDataException("最大尝试次数必须在 1 到 3 之间。");
            // For example, maxAttempts 3 with currentAttempt 4 or 0 is rejected, while 1 to 3
            // pass.
            if (配置.当前尝试次数 < 1 || 配置.当前尝试次数 > 配置.最大尝试次数) throw new InvalidDataException("当前尝试次数无效。");
        }

        private static void 验证受限字符串(string 值, string 名称, int 最大长度)
        {
            // NUL, CR and LF are refused, so a value can never span more than one line.
            if (string.IsNullOrWhiteSpace(值) || 值.Length > 最大长度 || 值.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
            {
                throw new InvalidDataException(名称 + "无效。");
            }
        }

        private static readonly Regex Sha256格式 = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        private static readonly HashSet<string> 必需字段 = new HashSet<string>(StringComparer.Ordinal)
        {
            "schemaVersion", "jobId", "completionToken", "bootstrapSha256", "currentAttempt", "maxAttempts"
        };

        private static string 读取字符串(IDictionary<string, object> 根, string 名称)
        {
            object 值;
            // Only a JSON string passes; a number in a string field is not converted.
            if (!根.TryGetValue(名称, out 值) || !(值 is string text)) throw new InvalidDataException("首次启动配置字段类型无效：" + 名称);
            return text;
        }

        private static int 读取整数(IDictionary<string, object> 根, string 名称)
        {
            var 值 = 读取长整数(根, 名称);
            // A value such as 3000000000 fits in a long but is rejected here because it exceeds
            // int.MaxValue.
            if (值 < int.MinValue || 值 > int.MaxValue) throw new InvalidDataException("首次启动配置整数超出范围：" + 名称);
            return (int)值;
        }

        private static long 读取长整数(IDictionary<string, object> 根, string 名称)
        {
            // Booleans are refused so true cannot become 1, and fractional types are refused so
            // 1.5 is never rounded. A string such as "3" still reaches Convert and is parsed.
            if (!根.TryGetValue(名称, out var 值) ||
                值 is bool || 值 is decimal || 值 is double || 值 is float)
                throw new InvalidDataException("首次启动配置字段类型无效：" + 名称);
            try { return Convert.ToInt64(值, CultureInfo.InvariantCulture); }
            catch (Exception 异常) when (异常 is InvalidCastException || 异常 is OverflowException || 异常 is FormatException)
            { throw new InvalidDataException("首次启动配置字段类型无效：" + 名称, 异常); }
        }
    }

    public sealed class 首次启动本地后端工厂 : I首次启动收尾后端工厂
    {
        private readonly I首次启动安装包准备器 安装包准备器;
        private readonly I首次启动进程执行器 进程执行器;
        private readonly I首次启动正式程序探测器 正式程序探测器;
        private readonly I首次启动计划任务调度器 调度器;

        public 首次启动本地后端工厂(
            I首次启动安装包准备器 安装包准备器,
            I首次启动进程执行器 进程执行器,
            I首次启动正式程序探测器 正式程序探测器,
            I首次启动计划任务调度器 调度器)
        {
            this.安装包准备器 = 安装包准备器 ?? throw new ArgumentNullException(nameof(安装包准备器));
            this.进程执行器 = 进程执行器 ?? throw new ArgumentNullException(nameof(进程执行器));
            this.正式程序探测器 = 正式程序探测器 ?? throw new ArgumentNullException(nameof(正式程序探测器));
            this.调度器 = 调度器 ?? throw new ArgumentNullException(nameof(调度器));
        }

        /// <summary>
        /// Each call builds a new production backend from the given config and the four
        /// collaborators held since construction.
        /// </summary>
        public I首次启动收尾后端 创建(首次启动生产配置 配置)
        {
            return new 首次启动生产后端(配置, 安装包准备器, 进程执行器, 正式程序探测器, 调度器);
        }
    }

    public sealed class 首次启动宿主
    {
        private readonly I首次启动收尾后端工厂 后端工厂;

        public 首次启动宿主(I首次启动收尾后端工厂 后端工厂)
        {
            this.后端工厂 = 后端工厂 ?? throw new ArgumentNullException(nameof(后端工厂));
        }

        /// <summary>
        /// The method is not async, so config, override and path errors are thrown directly to the
        /// caller before any Task exists.
        /// </summary>
        public Task<首次启动收尾结果> 执行Async(string 配置路径, string 自身路径, int? 尝试次数覆盖, CancellationToken 取消令牌)
        {
            var 宿主配置 = 首次启动配置读取器.读取(配置路径);
            var 实际尝试次数 = 宿主配置.当前尝试次数;
            if (尝试次数覆盖.HasValue)
            {
                // An override may only move the attempt forward within the configured bound: with
                // current 1 and max 3, 2 or 3 is accepted and 0 or 4 throws.
                if (尝试次数覆盖.Value < 实际尝试次数 || 尝试次数覆盖.Value > 宿主配置.最大尝试次数)
                    throw new InvalidDataException("命令行尝试次数不在配置允许范围内。");
                实际尝试次数 = 尝试次数覆盖.Value;
            }
            if (string.IsNullOrWhiteSpace(自身路径) || !Path.IsPathRooted(自身路径)) throw new ArgumentException("收尾器自身路径必须是绝对路径。", nameof(自身路径));
            var 完整配置路径 = Path.GetFullPath(配置路径);
            var 生产配置 = 创建生产配置(宿主配置, 完整配置路径);
            // A factory that returns null is treated as an error, not as a no-op.
            var 后端 = 后端工厂.创建(生产配置) ?? throw new InvalidOperationException("首次启动后端工厂没有返回后端。");
            var 请求 = new 首次启动收尾请求
            {
                任务编号 = 宿主配置.任务编号,
                完成令牌 = 宿主配置.完成令牌,
                自身路径 = Path.GetFullPath(自身路径),
                预期Sha256 = 宿主配置.收尾器Sha256,
                当前尝试次数 = 实际尝试次数,
                最大尝试次数 = 宿主配置.最大尝试次数
            };
            var 收尾器 = new 首次启动收尾器(后端);
            // The task is returned unawaited, so any failure during finishing surfaces through it.
            return 收尾器.执行Async(请求, 取消令牌);
        }

        /// <summary>
        /// Runs only the backend's cleanup step. The config is re-read to rebuild the same
        /// production config, and no self-hash check or install happens.
        /// </summary>
        public void 执行清理(string 配置路径)
        {
            var 完整配置路径 = Path.GetFullPath(配置路径);
            var 宿主配置 = 首次启动配置读取器.读取(完整配置路径);
            var 生产配置 = 创建生产配置(宿主配置, 完整配置路径);
            var 后端 = 后端工厂.创建(生产配置) ?? throw new InvalidOperationException("首次启动后端工厂没有返回后端。");
            后端.清理敏感材料();
        }

        /// <summary>
        /// The working directory is the directory holding the config file, and the main program
        /// path comes from the fixed install location.
        /// </summary>
        private static 首次启动生产配置 创建生产配置(首次启动宿主配置 配置, string 配置路径)
        {
            return new 首次启动生产配置
            {
                任务编号 = 配置.任务编号,
                完成令牌 = 配置.完成令牌,
                配置路径 = 配置路径,
                工作目录 = Path.GetDirectoryName(配置路径),
                正式程序路径 = 首次启动安装路径.正式程序路径
            };
        }
    }

    public sealed class 首次启动收尾请求
    {
        public string 任务编号 { get; set; }
        public string 完成令牌 { get; set; }
        public string 自身路径 { get; set; }
        public string 预期Sha256 { get; set; }
        public int 当前尝试次数 { get; set; }
        /// <summary>
        /// Defaults to 3 when a caller builds a request without setting it.
        /// </summary>
        public int 最大尝试次数 { get; set; } = 3;
    }

    public sealed class 首次启动收尾结果
    {
        public bool 成功 { get; internal set; }
        public bool 已安排重试 { get; internal set; }
        public string 结果摘要 { get; internal set; }
    }

    public sealed class 首次启动收尾器
    {
        private readonly I首次启动收尾后端 后端;
        private static readonly Regex Sha256格式 = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        public 首次启动收尾器(I首次启动收尾后端 后端)
        {
            this.后端 = 后端 ?? throw new ArgumentNullException(nameof(后端));
        }

        /// <summary>
        /// Order matters: the self-hash check runs first, then the evidence check, retry
        /// scheduling, install and writing evidence.
        /// </summary>
        public async Task<首次启动收尾结果> 执行Async(首次启动收尾请求 请求, CancellationToken 取消令牌)
        {
            验证请求(请求);
            取消令牌.ThrowIfCancellationRequested();
            if (!后端.验证文件Sha256(请求.自身路径, 请求.预期Sha256))
            {
                // On a hash mismatch nothing is installed and no retry is left behind. Exceptions
                // from the cleanup or cancel calls are not caught here.
                安全上报(请求.任务编号, "security-failed", "首次启动收尾器自身校验失败，已停止安装。");
                后端.清理敏感材料();
                后端.取消重试();
                return new 首次启动收尾结果 { 成功 = false, 结果摘要 = "首次启动收尾器自身校验失败，已停止安装。" };
            }

            // Records whether the next attempt is already scheduled, so the failure path does not
            // schedule it a second time.
            bool 已安排下一次崩溃恢复 = false;
            try
            {
                // Existing evidence means a previous run finished installing, so this run only
                // reports and cleans up.
                if (后端.完成证据有效(请求.任务编号))
                {
                    return 完成并清理(请求, "");
                }
                // The next attempt is scheduled before installing, so a crash mid-install still
                // gets another run. With current 2 and max 3 it schedules 3; at 3 nothing is
                // scheduled.
                if (请求.当前尝试次数 < 请求.最大尝试次数)
                {
                    后端.安排重试(请求.当前尝试次数 + 1);
                    已安排下一次崩溃恢复 = true;
                }
                后端.开始安装尝试(请求.当前尝试次数);
                await 后端.安装正式版本Async(请求.完成令牌, 取消令牌).ConfigureAwait(false);
                // Evidence is written only after the install call returns without throwing.
                后端.写入完成证据(请求.任务编号);
            }
            catch (OperationCanceledException)
            {
                安全上报(请求.任务编号, "cancelled", "首次启动收尾已取消。");
                throw;
            }
            catch (Exception 异常)
            {
                // The completion token is redacted from the exception message before the summary
                // is cut to 800 characters and reported.
                var 摘要 = "首次启动安装失败：" + 脱敏并截断(异常.Message, 请求.完成令牌, 800);
                安全上报(请求.任务编号, "install-failed", 摘要);
                // While attempts remain, sensitive material is kept for the next run. If a retry
                // was not scheduled before the failure, it is tried now, and a scheduling failure
                // is appended to the summary.
                if (请求.当前尝试次数 < 请求.最大尝试次数)
                {
                    if (!已安排下一次崩溃恢复)
                    {
                        try
                        {
                            后端.安排重试(请求.当前尝试次数 + 1);
                            已安排下一次崩溃恢复 = true;
                        }
                        catch (Exception 调度异常)
                        {
                            摘要 = 摘要 + "；重试任务创建失败：" + 脱敏并截断(调度异常.Message, 请求.完成令牌, 300);
                        }
                    }
                    return new 首次启动收尾结果
                    {
                        成功 = false,
                        已安排重试 = 已安排下一次崩溃恢复,
                        结果摘要 = 摘要
                    };
                }
                // After the final attempt fails, everything is cleaned up and the retry is
                // cancelled; exceptions from these calls escape the catch.
                后端.清理敏感材料();
                后端.取消重试();
                return new 首次启动收尾结果
                {
                    成功 = false,
                    已安排重试 = false,
                    结果摘要 = 摘要
                };
            }
            return 完成并清理(请求, "");
        }

        /// <summary>
        /// Both cleanup steps are attempted even if the first throws; only the first exception is
        /// kept for the summary.
        /// </summary>
        private 首次启动收尾结果 完成并清理(首次启动收尾请求 请求, string 完成摘要)
        {
            安全上报(请求.任务编号, "completed", 完成摘要);
            Exception 清理异常 = null;
            try { 后端.取消重试(); } catch (Exception 异常) { 清理异常 = 异常; }
            try { 后端.清理敏感材料(); } catch (Exception 异常) { if (清理异常 == null) 清理异常 = 异常; }
            if (清理异常 != null)
            {
                var 摘要 = "首次启动安装已完成，但重试任务或敏感材料清理失败：" + 脱敏并截断(清理异常.Message, 请求.完成令牌, 800);
                安全上报(请求.任务编号, "cleanup-failed", 摘要);
                // A cleanup failure still counts as success because the install finished, and a
                // cleanup retry is scheduled instead. An exception from that call is not caught.
                后端.安排清理重试();
                return new 首次启动收尾结果 { 成功 = true, 结果摘要 = 摘要 };
            }
            return new 首次启动收尾结果 { 成功 = true, 结果摘要 = 完成摘要 };
        }

        private void 安全上报(string 任务编号, string 阶段, string 摘要)
        {
            // Reporting errors are swallowed so that a failed report never changes the result or
            // hides the original exception.
            try { 后端.上报(任务编号, 阶段, 摘要); }
            catch (Exception) { }
        }

        /// <summary>
        /// Repeats the config reader's range and hash rules for requests built directly, but throws
        /// Argument exceptions and does not check length or control characters.
        /// </summary>
        private static void 验证请求(首次启动收尾请求 请求)
        {
            if (请求 == null) throw new ArgumentNullException(nameof(请求));
            if (string.IsNullOrWhiteSpace(请求.任务编号)) throw new ArgumentException("任务编号不能为空。", nameof(请求));
            if (string.IsNullOrWhiteSpace(请求.完成令牌)) throw new ArgumentException("完成令牌不能为空。", nameof(请求));
            if (string.IsNullOrWhiteSpace(请求.自身路径)) throw new ArgumentException("收尾器路径不能为空。", nameof(请求));
            if (请求.预期Sha256 == null || !Sha256格式.IsMatch(请求.预期Sha256)) throw new ArgumentException("收尾器 SHA256 格式无效。", nameof(请求));
            if (请求.最大尝试次数 < 1 || 请求.最大尝试次数 > 3) throw new ArgumentOutOfRangeException(nameof(请求), "最大尝试次数必须在 1 到 3 之间。");
            if (请求.当前尝试次数 < 1 || 请求.当前尝试次数 > 请求.最大尝试次数) throw new ArgumentOutOfRangeException(nameof(请求), "当前尝试次数无效。");
        }

        private static string 脱敏并截断(string 文本, string 敏感值, int 最大长度)
        {
            var 结果 = 文本 ?? string.Empty;
            // Every occurrence is replaced before truncation. With the token "tok123", "bad tok123
            // x" becomes "bad [已脱敏] x".
            if (!string.IsNullOrEmpty(敏感值)) 结果 = 结果.Replace(敏感值, "[已脱敏]");
            return 结果.Length <= 最大长度 ? 结果 : 结果.Substring(0, 最大长度);
        }
    }

    public static class 首次启动安装路径
    {
        public const string 安装目录 = @"C:\Program Files\收款播报";
        public static string 正式程序路径 { get { return Path.Combine(安装目录, "renvonix.exe"); } }
    }

    public sealed class 首次启动生产配置
    {
        public string 任务编号 { get; set; }
        public string 完成令牌 { get; set; }
        public string 配置路径 { get; set; }
        public string 工作目录 { get; set; }
        public string 正式程序路径 { get; set; }
    }

    public sealed class 首次启动安装任务V2
    {
        public string 任务编号 { get; set; }
        public Uri 安装包地址 { get; set; }
        public long 安装包字节数 { get; set; }
        public string 安装包Sha256 { get; set; }
        public string 静默安装参数 { get; set; }
    }

    /// <summary>
    /// 从程序集中读取内嵌的安装包资源，并提供编译时预期的字节数与 SHA256。
    /// </summary>
    public sealed class 嵌入资源首次启动安装包资源 : I首次启动安装包资源
    {
        private static readonly Regex Sha256格式 = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        private readonly Assembly 程序集;
        private readonly string 资源名称;

        public 嵌入资源首次启动安装包资源(
            Assembly 程序集,
            string 资源名称,
            long 预期字节数,
            string 预期Sha256)
        {
            this.程序集 = 程序集 ?? throw new ArgumentNullException(nameof(程序集));
            if (string.IsNullOrWhiteSpace(资源名称)) throw new ArgumentException("嵌入安装包资源名称不能为空。", nameof(资源名称));
            if (预期字节数 <= 0) throw new ArgumentOutOfRangeException(nameof(预期字节数));
            if (预期Sha256 == null || !Sha256格式.IsMatch(预期Sha256)) throw new ArgumentException("嵌入安装包 SHA256 无效。", nameof(预期Sha256));
            this.资源名称 = 资源名称;
            this.预期字节数 = 预期字节数;
            this.预期Sha256 = 预期Sha256;
        }

        public long 预期字节数 { get; private set; }
        public string 预期Sha256 { get; private set; }

        public Stream 打开()
        {
            // GetManifestResourceStream returns null for an unknown name, which is turned into an
            // error here; the caller owns and disposes the returned stream.
            var 流 = 程序集.GetManifestResourceStream(资源名称);
            if (流 == null) throw new InvalidDataException("首次启动程序中缺少嵌入安装包资源：" + 资源名称);
            return 流;
        }
    }

    /// <summary>
    /// 将程序集内嵌安装包提取到临时文件、流式计算 SHA256 并校验字节数。只有全部成功后才覆盖/替换目标，
    /// 失败时删除临时文件。
    /// </summary>
    public sealed class 嵌入资源首次启动安装包准备器 : I首次启动安装包准备器
    {
        /// <summary>
        /// The same size serves as the FileStream buffer and the read buffer.
        /// </summary>
        private const int 缓冲区字节数 = 80 * 1024;
        private readonly I首次启动安装包资源 资源;

        public 嵌入资源首次启动安装包准备器(I首次启动安装包资源 资源)
        {
            this.资源 = 资源 ?? throw new ArgumentNullException(nameof(资源));
        }

        public async Task 准备Async(string 目标路径, System.Threading.CancellationToken 取消令牌)
        {
            if (string.IsNullOrWhiteSpace(目标路径) || !Path.IsPathRooted(目标路径)) throw new ArgumentException("安装包目标路径必须是绝对路径。", nameof(目标路径));
            var 完整目标路径 = Path.GetFullPath(目标路径);
            // The temp file sits next to the target, so the final Replace or Move stays within one
            // directory.
            var 临时路径 = 完整目标路径 + ".extracting";
            var 目录 = Path.GetDirectoryName(完整目标路径);
            if (string.IsNullOrWhiteSpace(目录)) throw new ArgumentException("安装包目标目录无效。", nameof(目标路径));
            Directory.CreateDirectory(目录);
            // A leftover temp file from an earlier run is removed first because FileMode.CreateNew
            // fails if the file exists.
            删除文件(临时路径);
            try
            {
                long 已写入字节数 = 0;
                string 实际Sha256;
                using (var 输入 = 资源.打开())
                {
                    if (输入 == null) throw new InvalidDataException("嵌入安装包资源流为空。");
                    using (var 输出 = new FileStream(临时路径, FileMode.CreateNew, FileAccess.Write, FileShare.None, 缓冲区字节数, FileOptions.WriteThrough | FileOptions.Asynchronous | FileOptions.SequentialScan))
                    using (var 算法 = SHA256.Create())
                    {
                        var 缓冲区 = new byte[缓冲区字节数];
                        while (true)
                        {
                            var 本次读取 = await 输入.ReadAsync(缓冲区, 0, 缓冲区.Length, 取消令牌).ConfigureAwait(false);
                            if (本次读取 == 0) break;
                            // The running total is overflow-checked and compared before writing,
                            // so an oversized resource stops at the first block that passes the
                            // expected size.
                            checked { 已写入字节数 += 本次读取; }
                            if (已写入字节数 > 资源.预期字节数) throw new InvalidDataException("嵌入安装包字节数超过编译时预期值。");
                            await 输出.WriteAsync(缓冲区, 0, 本次读取, 取消令牌).ConfigureAwait(false);
                            // Each block is hashed as it is written, so the package is never held
                            // whole in memory; the output buffer is the input buffer, which only
                            // copies in place.
                            算法.TransformBlock(缓冲区, 0, 本次读取, 缓冲区, 0);
                        }
                        算法.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                        // Flush(true) forces the data to disk before the temp file is renamed.
                        输出.Flush(true);
                        实际Sha256 = BitConverter.ToString(算法.Hash).Replace("-", string.Empty).ToLowerInvariant();
                    }
                }
                // Only a resource shorter than expected reaches this check, because a longer one
                // already threw inside the loop.
                if (已写入字节数 != 资源.预期字节数) throw new InvalidDataException("嵌入安装包字节数与编译时预期值不一致。");
                if (!string.Equals(实际Sha256, 资源.预期Sha256, StringComparison.Ordinal)) throw new InvalidDataException("嵌入安装包 SHA256 与编译时预期值不一致。");
                // This is the last cancellation check; a cancel seen here leaves any existing
                // target untouched.
                取消令牌.ThrowIfCancellationRequested();
                // An existing target is swapped with File.Replace, using no backup file and
                // ignoring metadata errors; otherwise the temp file is moved into place.
                if (File.Exists(完整目标路径)) File.Replace(临时路径, 完整目标路径, null, true);
                else File.Move(临时路径, 完整目标路径);
            }
            catch
            {
                // Any failure, including cancellation, removes the temp file. IO and access errors
                // during deletion are ignored so that the original exception is rethrown.
                安全删除文件(临时路径);
                throw;
            }
        }

        private static void 删除文件(string 路径)
        {
            if (File.Exists(路径)) File.Delete(路径);
        }

        private static void 安全删除文件(string 路径)
        {
            try { 删除文件(路径); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
