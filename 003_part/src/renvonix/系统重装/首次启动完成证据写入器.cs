/*
 * Records and checks evidence that a program completed its first run for a given job. 写入 hashes
 * the program and writes reinstall-success.json next to the config file by temp file and rename.
 * It then appends a marker line to bootstrap.log and COM1. 验证 re-reads that JSON and requires
 * exactly its six fields, matching the job, the path and the program's current hash. 写入失败终态 sends
 * a Base64 failure marker to the same log and port. Log and serial errors are swallowed, so among
 * these outputs only the JSON write can make 写入 fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace renvonix.系统重装
{
    /// <summary>首个次态程序的非 UI 证据写入器。</summary>
    public static class 首次启动完成证据写入器
    {
        public const string 成功标记前缀 = "IXLAVIO_REINSTALL_SUCCESS";
        /// <summary>
        /// The exact key set 验证 requires: a missing or extra key is rejected.
        /// </summary>
        private static readonly HashSet<string> 证据字段 = new HashSet<string>(StringComparer.Ordinal)
        {
            "schemaVersion", "status", "jobId", "completedUtc", "appPath", "appSha256"
        };
        private static readonly Regex Sha256格式 = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        /// <summary>先持久化 reinstall-success.json，再写非敏感日志与串口事实标记。</summary>
        public static void 写入(string 配置路径, string 任务编号, string 正式程序路径)
        {
            验证参数(配置路径, 任务编号, 正式程序路径);
            var 摘要 = 计算Sha256(正式程序路径);
            // CR and LF become spaces and double quotes become single quotes, so the marker stays
            // on one line and the quoted appPath cannot end early.
            var 安全路径 = 正式程序路径.Replace('\r', ' ').Replace('\n', ' ').Replace('"', '\'');
            var 标记 = 成功标记前缀 + " job=" + 任务编号 + " appPath=\"" + 安全路径 + "\" appSha256=" + 摘要;
            var 目录 = Path.GetDirectoryName(Path.GetFullPath(配置路径));
            // The evidence file is written first; if it throws, neither log nor serial marker is
            // emitted.
            写证据文件(Path.Combine(目录, "reinstall-success.json"), 任务编号, 正式程序路径, 摘要);
            尝试写日志(目录, 标记);
            写串口(标记);
        }

        public static bool 验证(string 配置路径, string 任务编号, string 正式程序路径)
        {
            验证参数(配置路径, 任务编号, 正式程序路径);
            var 目录 = Path.GetDirectoryName(Path.GetFullPath(配置路径));
            var 路径 = Path.Combine(目录, "reinstall-success.json");
            if (!File.Exists(路径)) return false;
            Dictionary<string, object> 根;
            // The strict UTF-8 decoder throws on invalid bytes, and those errors become
            // InvalidDataException.
            try { 根 = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(路径, new UTF8Encoding(false, true))); }
            catch (Exception 异常) when (异常 is ArgumentException || 异常 is InvalidOperationException || 异常 is DecoderFallbackException)
            { throw new InvalidDataException("首次启动完成证据无效。", 异常); }
            // Returns false only when the file is absent; every mismatch throws. Both paths are
            // compared after GetFullPath, ignoring case.
            if (根 == null || 根.Count != 证据字段.Count || !证据字段.SetEquals(根.Keys)
                || 读取整数(根, "schemaVersion") != 1 || !string.Equals(读取字符串(根, "status"), "completed", StringComparison.Ordinal)
                || !string.Equals(读取字符串(根, "jobId"), 任务编号, StringComparison.Ordinal)
                || !string.Equals(Path.GetFullPath(读取字符串(根, "appPath")), Path.GetFullPath(正式程序路径), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("首次启动完成证据与当前任务不匹配。");
            DateTimeOffset 完成时间;
            // Only the round-trip format of completedUtc is checked; the parsed time is not
            // compared with anything.
            if (!DateTimeOffset.TryParseExact(读取字符串(根, "completedUtc"), "O", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out 完成时间))
                throw new InvalidDataException("首次启动完成证据时间无效。");
            var 摘要 = 读取字符串(根, "appSha256");
            // The hash is recomputed from the current program file, so changing it after 写入 fails
            // verification.
            if (!Sha256格式.IsMatch(摘要) || !string.Equals(摘要, 计算Sha256(正式程序路径), StringComparison.Ordinal))
                throw new InvalidDataException("首次启动完成证据中的程序摘要不匹配。");
            return true;
        }

        public static void 写入失败终态(string 配置路径, string 结果摘要)
        {
            var 安全摘要 = (结果摘要 ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
            // The summary is capped at 800 characters and then Base64 encoded, so the marker has
            // no spaces or line breaks from the message.
            if (安全摘要.Length > 800) 安全摘要 = 安全摘要.Substring(0, 800);
            var 标记 = "IXLAVIO_REINSTALL_FAILED_BASE64 " + Convert.ToBase64String(new UTF8Encoding(false).GetBytes(安全摘要));
            try
            {
                // A blank config path falls back to the application base directory.
                var 目录 = string.IsNullOrWhiteSpace(配置路径) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(Path.GetFullPath(配置路径));
                尝试写日志(目录, 标记);
            }
            catch (Exception) { }
            写串口(标记);
        }

        private static void 尝试写日志(string 目录, string 内容)
        {
            try { 写日志(Path.Combine(目录, "bootstrap.log"), 内容); }
            catch (Exception) { }
        }

        private static string 安全摘要(Exception 异常)
        {
            var 摘要 = (异常 == null ? string.Empty : 异常.GetType().Name + ": " + (异常.Message ?? string.Empty))
                .Replace('\r', ' ').Replace('\n', ' ');
            // Joins type name and message into one line, capped at 400 characters.
            return 摘要.Length <= 400 ? 摘要 : 摘要.Substring(0, 400);
        }

        private static string 计算Sha256(string 路径)
        {
            using (var 输入 = new FileStream(路径, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(输入)).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static void 写证据文件(string 路径, string 任务编号, string 正式程序路径, string 摘要)
        {
            var 临时路径 = 路径 + ".partial";
            var 根 = new Dictionary<string, object>
            {
                { "schemaVersion", 1 },
                { "status", "completed" },
                { "jobId", 任务编号 },
                { "completedUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) },
                { "appPath", 正式程序路径 },
                { "appSha256", 摘要 }
            };
            var json = new JavaScriptSerializer().Serialize(根);
            try
            {
                var 数据 = new UTF8Encoding(false).GetBytes(json);
                // WriteThrough plus Flush(true) push the bytes to disk before the rename makes
                // them visible under the final name.
                using (var 输出 = new FileStream(临时路径, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    输出.Write(数据, 0, 数据.Length);
                    输出.Flush(true);
                }
                // File.Move cannot overwrite, so an existing file is swapped with File.Replace and
                // no backup is kept.
                if (File.Exists(路径)) File.Replace(临时路径, 路径, null, true);
                else File.Move(临时路径, 路径);
            }
            finally
            {
                // Removes the temp file only if the rename did not consume it. Cleanup errors are
                // ignored so they don't hide the original exception.
                try { if (File.Exists(临时路径)) File.Delete(临时路径); }
                catch (Exception) { }
            }
        }

        private static void 验证参数(string 配置路径, string 任务编号, string 正式程序路径)
        {
            if (string.IsNullOrWhiteSpace(配置路径) || !Path.IsPathRooted(配置路径)) throw new ArgumentException("配置路径必须是绝对路径。", nameof(配置路径));
            // CR, LF and NUL are rejected because the job number goes unescaped into the marker
            // line.
            if (string.IsNullOrWhiteSpace(任务编号) || 任务编号.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new ArgumentException("任务编号无效。", nameof(任务编号));
            if (string.IsNullOrWhiteSpace(正式程序路径) || !Path.IsPathRooted(正式程序路径)) throw new ArgumentException("正式程序路径必须是绝对路径。", nameof(正式程序路径));
            if (!File.Exists(正式程序路径)) throw new FileNotFoundException("正式程序不存在。", 正式程序路径);
        }

        private static string 读取字符串(IDictionary<string, object> 根, string 名称)
        {
            object 值;
            if (!根.TryGetValue(名称, out 值) || !(值 is string)) throw new InvalidDataException("首次启动完成证据字段无效：" + 名称);
            return (string)值;
        }

        private static int 读取整数(IDictionary<string, object> 根, string 名称)
        {
            object 值;
            // Booleans are excluded because Convert.ToInt32(true) returns 1 and would pass the
            // schemaVersion check.
            if (!根.TryGetValue(名称, out 值) || 值 is bool) throw new InvalidDataException("首次启动完成证据字段无效：" + 名称);
            try { return Convert.ToInt32(值, CultureInfo.InvariantCulture); }
            catch (Exception 异常) when (异常 is FormatException || 异常 is InvalidCastException || 异常 is OverflowException) { throw new InvalidDataException("首次启动完成证据字段无效：" + 名称, 异常); }
        }

        private static void 写日志(string 路径, string 内容)
        {
            var 目录 = Path.GetDirectoryName(路径);
            if (string.IsNullOrWhiteSpace(目录)) return;
            Directory.CreateDirectory(目录);
            // Each line starts with a UTC round-trip timestamp.
            File.AppendAllText(路径, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " " + 内容 + Environment.NewLine, new UTF8Encoding(false));
        }

        private static void 写串口(string 内容)
        {
            try
            {
                // 115200 baud, 8 data bits, no parity, one stop bit, with a two-second write
                // timeout; any failure is ignored.
                using (var 端口 = new SerialPort("COM1", 115200, Parity.None, 8, StopBits.One))
                {
                    端口.Handshake = Handshake.None;
                    端口.NewLine = "\r\n";
                    端口.WriteTimeout = 2000;
                    端口.Open();
                    端口.WriteLine(内容);
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>首次启动宿主冻结配置。</summary>
    public sealed class 首次启动宿主配置
    {
        /// <summary>
        /// Setters are internal, so only this assembly can fill these values.
        /// </summary>
        public string 任务编号 { get; internal set; }
        public string 完成令牌 { get; internal set; }
        public string 收尾器Sha256 { get; internal set; }
        public int 当前尝试次数 { get; internal set; }
        public int 最大尝试次数 { get; internal set; }
    }
}
