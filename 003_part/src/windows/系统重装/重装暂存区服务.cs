/*
 * Defines the staging request, artifact and command types, a service that builds or removes the
 * staging areas, and a validator shared with the boot service. The service turns each step into a
 * 重装系统命令 that copies every request field and hands it to the executor, adding only the command
 * type and the 允许目标不存在 flag. 准备 runs a fixed creation sequence and cleans up on failure. 回滚 runs a
 * fixed removal sequence, collects every failure and gates the later steps on the earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace windows.系统重装
{
    /// <summary>系统重装暂存请求。</summary>
    public sealed class 重装暂存请求
    {
        public int 目标磁盘号 { get; set; }
        public string 目标磁盘唯一Id { get; set; }
        public string 目标磁盘序列号 { get; set; }
        public long 目标磁盘字节数 { get; set; }
        public string 系统卷盘符 { get; set; }
        public long 需要收缩字节数 { get; set; }
        public long 镜像暂存字节数 { get; set; }
        public long 启动暂存字节数 { get; set; }
        public long 镜像暂存起始字节 { get; set; }
        public long 启动暂存起始字节 { get; set; }
        public string 任务目录 { get; set; }
        public IReadOnlyList<重装暂存制品> 制品 { get; set; }
    }

    /// <summary>重装任务目录内的受限制品元数据。</summary>
    public sealed class 重装暂存制品
    {
        public string 相对路径 { get; set; }
        public long 字节数 { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>交给重装命令执行器的单条命令。</summary>
    public sealed class 重装系统命令
    {
        /// <summary>命令类型。</summary>
        public 重装命令类型 类型 { get; internal set; }

        /// <summary>磁盘号。</summary>
        public int 目标磁盘号 { get; internal set; }

        /// <summary>目标磁盘唯一 ID。</summary>
        public string 目标磁盘唯一Id { get; internal set; }

        /// <summary>目标磁盘序列号。</summary>
        public string 目标磁盘序列号 { get; internal set; }

        /// <summary>目标磁盘容量。</summary>
        public long 目标磁盘字节数 { get; internal set; }

        /// <summary>系统卷盘符。</summary>
        public string 系统卷盘符 { get; internal set; }

        /// <summary>需要收缩字节数。</summary>
        public long 需要收缩字节数 { get; internal set; }

        /// <summary>镜像暂存字节数。</summary>
        public long 镜像暂存字节数 { get; internal set; }

        /// <summary>启动暂存字节数。</summary>
        public long 启动暂存字节数 { get; internal set; }

        /// <summary>镜像暂存起始字节。</summary>
        public long 镜像暂存起始字节 { get; internal set; }

        /// <summary>启动暂存起始字节。</summary>
        public long 启动暂存起始字节 { get; internal set; }

        /// <summary>任务目录。</summary>
        public string 任务目录 { get; internal set; }

        /// <summary>允许目标不存在。</summary>
        public bool 允许目标不存在 { get; internal set; }

        /// <summary>制品列表。</summary>
        public IReadOnlyList<重装暂存制品> 制品 { get; internal set; }
    }

    /// <summary>使用受限网关编排目标盘空间、镜像暂存和启动暂存的创建与恢复。</summary>
    public sealed class 重装暂存区服务
    {
        private readonly I重装系统命令执行器 执行器;

        /// <summary>创建暂存服务。</summary>
        public 重装暂存区服务(I重装系统命令执行器 执行器)
        {
            this.执行器 = 执行器 ?? throw new ArgumentNullException(nameof(执行器));
        }

        /// <summary>按固定顺序创建并复核两个暂存区；失败时按已完成步骤尽力反向清理。</summary>
        public void 准备(重装暂存请求 请求)
        {
            验证请求(请求);
            bool 已收缩 = false;
            bool 已创建镜像暂存 = false;
            bool 已创建启动暂存 = false;
            try
            {
                执行(请求, 重装命令类型.复核目标磁盘);
                执行(请求, 重装命令类型.记录原始布局);
                执行(请求, 重装命令类型.收缩系统卷);
                已收缩 = true;
                执行(请求, 重装命令类型.创建镜像暂存区);
                已创建镜像暂存 = true;
                执行(请求, 重装命令类型.格式化镜像暂存区);
                执行(请求, 重装命令类型.创建启动暂存区);
                已创建启动暂存 = true;
                执行(请求, 重装命令类型.格式化启动暂存区);
                执行(请求, 重装命令类型.写入暂存文件);
                执行(请求, 重装命令类型.复核暂存文件);
            }
            catch
            {
                // Cleanup runs in reverse order of creation and tolerates missing targets. Cleanup
                // failures are swallowed, and the original exception is rethrown.
                if (已创建启动暂存) { 尝试执行(请求, 重装命令类型.删除启动暂存区, true); }
                if (已创建镜像暂存) { 尝试执行(请求, 重装命令类型.删除镜像暂存区, true); }
                if (已收缩) { 尝试执行(请求, 重装命令类型.恢复系统卷大小, true); }
                throw;
            }
        }

        /// <summary>逆序撤销启动、删除暂存区并扩展系统分区，尽量收集全部失败。</summary>
        public void 回滚(重装暂存请求 请求)
        {
            验证请求(请求);
            List<Exception> 异常列表 = new List<Exception>();
            bool 启动撤销成功 = true;
            bool 可扩展系统分区 = false;
            try { 执行(请求, 重装命令类型.撤销一次性启动, true); }
            catch (Exception 异常) { 启动撤销成功 = false; 异常列表.Add(异常); }
            if (启动撤销成功)
            {
                try { 执行(请求, 重装命令类型.恢复启动配置, true); 可扩展系统分区 = true; }
                catch (Exception 异常) { 异常列表.Add(异常); }
            }
            try { 执行(请求, 重装命令类型.删除启动暂存区, true); }
            catch (Exception 异常) { 异常列表.Add(异常); }
            if (可扩展系统分区)
            {
                foreach (重装命令类型 类型 in new[] { 重装命令类型.删除镜像暂存区, 重装命令类型.恢复系统卷大小 })
                {
                    try { 执行(请求, 类型, true); }
                    catch (Exception 异常) { 异常列表.Add(异常); }
                }
            }
            // Every failure collected along the way is reported together in one
            // AggregateException.
            if (异常列表.Count > 0)
            {
                throw new AggregateException("系统重装回滚未能全部完成。", 异常列表);
            }
        }

        private void 尝试执行(重装暂存请求 请求, 重装命令类型 类型, bool 允许目标不存在)
        {
            try { 执行(请求, 类型, 允许目标不存在); }
            catch (Exception) { }
        }

        private void 执行(重装暂存请求 请求, 重装命令类型 类型, bool 允许目标不存在 = false)
        {
            执行器.执行(new 重装系统命令
            {
                类型 = 类型,
                目标磁盘号 = 请求.目标磁盘号,
                目标磁盘唯一Id = 请求.目标磁盘唯一Id,
                目标磁盘序列号 = 请求.目标磁盘序列号,
                目标磁盘字节数 = 请求.目标磁盘字节数,
                系统卷盘符 = 请求.系统卷盘符,
                需要收缩字节数 = 请求.需要收缩字节数,
                镜像暂存字节数 = 请求.镜像暂存字节数,
                启动暂存字节数 = 请求.启动暂存字节数,
                镜像暂存起始字节 = 请求.镜像暂存起始字节,
                启动暂存起始字节 = 请求.启动暂存起始字节,
                任务目录 = 请求.任务目录,
                制品 = 请求.制品,
                允许目标不存在 = 允许目标不存在
            });
        }

        /// <summary>
        /// Checks the fields the staging steps depend on; the executor adds checks of its own, such
        /// as the drive format and a rooted task directory.
        /// </summary>
        private static void 验证请求(重装暂存请求 请求)
        {
            if (请求 == null) { throw new ArgumentNullException(nameof(请求)); }
            if (请求.目标磁盘号 < 0) { throw new ArgumentOutOfRangeException(nameof(请求), "目标磁盘号无效。"); }
            重装暂存请求验证器.验证磁盘身份(请求);
            if (string.IsNullOrWhiteSpace(请求.系统卷盘符)) { throw new ArgumentException("系统卷盘符不能为空。", nameof(请求)); }
            if (请求.需要收缩字节数 <= 0 || 请求.镜像暂存字节数 <= 0 || 请求.启动暂存字节数 <= 0)
            {
                throw new ArgumentException("暂存区大小必须大于零。", nameof(请求));
            }
            if (请求.目标磁盘字节数 <= 0 || 请求.镜像暂存起始字节 <= 0 || 请求.启动暂存起始字节 <= 0)
            {
                throw new ArgumentException("目标磁盘容量和暂存区偏移必须大于零。", nameof(请求));
            }
            // Image staging must end exactly where boot staging starts and fit within the disk. On
            // overflow, checked throws OverflowException.
            if (checked(请求.镜像暂存起始字节 + 请求.镜像暂存字节数) != 请求.启动暂存起始字节 ||
                checked(请求.启动暂存起始字节 + 请求.启动暂存字节数) > 请求.目标磁盘字节数)
            {
                throw new ArgumentException("暂存区精确偏移与长度不一致。", nameof(请求));
            }
            if (string.IsNullOrWhiteSpace(请求.任务目录)) { throw new ArgumentException("任务目录不能为空。", nameof(请求)); }
            重装暂存请求验证器.验证制品(请求.制品);
        }
    }

    /// <summary>重装请求和启动服务共用的结构化请求验证。</summary>
    internal static class 重装暂存请求验证器
    {
        /// <summary>
        /// Accepts only exactly 64 lowercase hex digits; uppercase digests fail.
        /// </summary>
        private static readonly Regex Sha256格式 = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        /// <summary>验证开始时保存的目标盘选择证据。</summary>
        public static void 验证磁盘身份(重装暂存请求 请求)
        {
            if (string.IsNullOrWhiteSpace(请求.目标磁盘唯一Id)) { throw new ArgumentException("目标磁盘唯一 ID 不能为空。", nameof(请求)); }
            if (string.IsNullOrWhiteSpace(请求.目标磁盘序列号)) { throw new ArgumentException("目标磁盘序列号不能为空。", nameof(请求)); }
            if (请求.目标磁盘字节数 <= 0) { throw new ArgumentException("目标磁盘容量无效。", nameof(请求)); }
        }

        /// <summary>验证任务目录白名单、六十四位小写摘要和完整性。</summary>
        public static void 验证制品(System.Collections.Generic.IReadOnlyList<重装暂存制品> 制品)
        {
            // At least three entries are required, matching the three fixed names that must all be
            // present.
            if (制品 == null || 制品.Count < 3)
            {
                throw new ArgumentException("重装暂存制品白名单不完整。", nameof(制品));
            }
            var 名称 = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var 项 in 制品)
            {
                // Each path must be a bare file name, so a value like "sub\a.iso" fails the
                // GetFileName comparison. Duplicates are detected case-insensitively through the
                // set.
                if (项 == null || string.IsNullOrWhiteSpace(项.相对路径) || Path.IsPathRooted(项.相对路径) ||
                    !string.Equals(Path.GetFileName(项.相对路径), 项.相对路径, StringComparison.Ordinal) ||
                    !名称.Add(项.相对路径))
                {
                    throw new ArgumentException("重装暂存制品路径无效或重复。", nameof(制品));
                }
                if (项.字节数 <= 0 || !Sha256格式.IsMatch(项.Sha256 ?? string.Empty))
                {
                    throw new ArgumentException("重装暂存制品长度或 SHA256 无效。", nameof(制品));
                }
                // Besides the three fixed names, only driver archives with exactly three digits
                // are allowed, such as "driver-007.zip". The comparisons are case-sensitive.
                if (!string.Equals(项.相对路径, "windows-install.iso", StringComparison.Ordinal) &&
                    !string.Equals(项.相对路径, "ixlavio-winre.wim", StringComparison.Ordinal) &&
                    !string.Equals(项.相对路径, "ixlavio-bootstrap.exe", StringComparison.Ordinal) &&
                    !Regex.IsMatch(项.相对路径, @"^driver-[0-9]{3}\.zip$", RegexOptions.CultureInvariant))
                {
                    throw new ArgumentException("重装暂存制品不在固定文件名白名单中。", nameof(制品));
                }
            }
            // Each of the three fixed names must appear among the checked entries.
            foreach (string 必需名称 in new[] { "windows-install.iso", "ixlavio-winre.wim", "ixlavio-bootstrap.exe" })
            {
                if (!名称.Contains(必需名称))
                {
                    throw new ArgumentException("重装暂存制品缺少 " + 必需名称 + "。", nameof(制品));
                }
            }
        }
    }
}
