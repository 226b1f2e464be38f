/*
 * Defines disk and partition snapshot types and a service that sets up a one-time WinRE boot. The
 * service sends a fixed sequence of commands to the executor and, on failure, tries to undo
 * whatever had been set up.
 */
using System;

namespace windows.系统重装
{
    /// <summary>目标磁盘快照。</summary>
    public sealed class 重装磁盘快照
    {
        public int 磁盘号 { get; set; }
        public string 唯一Id { get; set; }
        public string 序列号 { get; set; }
        public string 型号 { get; set; }
        public long 字节数 { get; set; }
        public string 总线类型 { get; set; }
        public string 分区样式 { get; set; }
        public bool 是动态盘 { get; set; }
    }

    /// <summary>分区定位快照。</summary>
    public sealed class 重装分区快照
    {
        public int 磁盘号 { get; set; }
        public int 分区号 { get; set; }
        public string 盘符 { get; set; }
        public bool 是当前Windows分区 { get; set; }
    }

    /// <summary>使用重装命令安排下一次 WinRE 启动。</summary>
    public sealed class 重装启动服务
    {
        private readonly I重装系统命令执行器 执行器;
        /// <summary>创建启动服务。</summary>
        public 重装启动服务(I重装系统命令执行器 执行器)
        {
            this.执行器 = 执行器 ?? throw new ArgumentNullException(nameof(执行器));
        }
        /// <summary>安排一次性 WinRE 启动；任一步失败都尽力撤销启动项并恢复原启动配置。</summary>
        public void 安排一次性启动(重装暂存请求 请求)
        {
            // Checks the disk number, disk identity and artifacts before any command is issued.
            if (请求 == null) { throw new ArgumentNullException(nameof(请求)); }
            if (请求.目标磁盘号 < 0) { throw new ArgumentOutOfRangeException(nameof(请求), "目标磁盘号无效。"); }
            重装暂存请求验证器.验证磁盘身份(请求);
            重装暂存请求验证器.验证制品(请求.制品);
            bool 已备份 = false;
            bool 已创建启动项 = false;
            try
            {
                执行(请求, 重装命令类型.复核目标磁盘);
                执行(请求, 重装命令类型.备份启动配置);
                已备份 = true;
                执行(请求, 重装命令类型.写入WinPe启动文件);
                执行(请求, 重装命令类型.创建一次性启动);
                已创建启动项 = true;
                执行(请求, 重装命令类型.验证一次性启动);
            }
            catch
            {
                // Revocation is attempted only if the boot entry was created. The original
                // configuration is restored only if it was backed up and no boot entry is left
                // behind. The original exception is then rethrown.
                bool 启动项已撤销 = !已创建启动项 || 尝试执行(请求, 重装命令类型.撤销一次性启动);
                if (已备份 && 启动项已撤销)
                {
                    尝试执行(请求, 重装命令类型.恢复启动配置);
                }
                throw;
            }
        }
        /// <summary>
        /// Always runs with 允许目标不存在 true and turns any exception into false.
        /// </summary>
        private bool 尝试执行(重装暂存请求 请求, 重装命令类型 类型)
        {
            try { 执行(请求, 类型, true); return true; }
            catch (Exception) { return false; }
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
    }
}
