namespace windows.系统重装
{
    /// <summary>系统盘的身份和大小。</summary>
    public sealed class 系统盘探测结果
    {
        public int 磁盘号 { get; set; }
        public long 字节数 { get; set; }
        public string 唯一Id { get; set; }
        public string 规范化序列号 { get; set; }
        public string 分区样式 { get; set; }
    }

    /// <summary>分区规划的输入：磁盘、可收缩空间、各文件大小和物理扇区大小。</summary>
    public sealed class 重装分区规划输入
    {
        public long 磁盘字节数 { get; set; }
        public long 可收缩字节数 { get; set; }
        public long 镜像文件字节数 { get; set; }
        public long WinPe文件字节数 { get; set; }
        public long 驱动文件字节数 { get; set; }
        public long 首次启动文件字节数 { get; set; }
        public long 暂存冗余字节数 { get; set; }
        public long 最小磁盘字节数 { get; set; }
        public int 物理扇区字节数 { get; set; }
    }

    /// <summary>GPT 布局：暂存阶段的镜像区和启动区，以及最终的 EFI、MSR、Windows 和恢复分区。</summary>
    public sealed class 重装分区规划
    {
        public long 对齐字节数 { get; set; }
        public long 暂存所需收缩字节数 { get; set; }
        public 分区字节范围 镜像暂存区 { get; set; }
        public 分区字节范围 启动暂存区 { get; set; }
        public 分区字节范围 正式Efi { get; set; }
        public 分区字节范围 Msr { get; set; }
        public 分区字节范围 中间Windows { get; set; }
        public 分区字节范围 最终Windows { get; set; }
        public 分区字节范围 Recovery { get; set; }
    }

    /// <summary>磁盘上从起始字节开始、长度字节长的一段。</summary>
    public sealed class 分区字节范围
    {
        public 分区字节范围(long 起点, long 长度)
        {
            起始字节 = 起点;
            长度字节 = 长度;
        }

        public long 起始字节 { get; }
        public long 长度字节 { get; }
        /// <summary>
        /// The end is the first byte after the range. For example, 1048576+524288 ends at 1572864,
        /// where the next range can start.
        /// </summary>
        public long 结束字节 => 起始字节 + 长度字节;

        /// <summary>
        /// Formats as "start+length", for example "1048576+104857600". The reinstall window shows
        /// these strings as the partition plan.
        /// </summary>
        public override string ToString() { return 起始字节 + "+" + 长度字节; }
    }

    /// <summary>外部进程的退出码和捕获的输出。</summary>
    public sealed class 重装外部进程结果
    {
        public int 退出码 { get; set; }
        public string 标准输出 { get; set; }
        public string 标准错误 { get; set; }
    }
}
